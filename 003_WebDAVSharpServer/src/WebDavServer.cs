using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WebDAVServer.Models;
using WebDAVSharp.Server.Adapters;
using WebDAVSharp.Server.Configuration;
using WebDAVSharp.Server.Exceptions;
using WebDAVSharp.Server.MethodHandlers;
using WebDAVSharp.Server.Security;
using WebDAVSharp.Server.Stores;

namespace WebDAVSharp.Server
{
    /// <summary>
    /// Serves an <see cref="IWebDavStore"/> over HTTP with <see cref="HttpListener"/>,
    /// to the users and roles of the last <see cref="UpdateSettingFileServer"/>.
    /// </summary>
    public class WebDavServer
    {
        private readonly IWebDavStore _store;
        private readonly CancellationToken _cancellationToken;
        private readonly Dictionary<string, IWebDavMethodHandler> _handlers;
        private readonly Dictionary<string, Access> _policy;
        private readonly SemaphoreSlim _concurrency;
        private readonly ConcurrentDictionary<string, (long Minute, int Count)> _requestsPerClient =
            new ConcurrentDictionary<string, (long Minute, int Count)>(StringComparer.Ordinal);
        private volatile SettingFileServer _setting = new SettingFileServer();
        private HttpListener _listener;
        private CancellationTokenSource _stop;
        private long _pruneMinute;
        private volatile bool _loopbackOnly;

        public WebDavServer(IWebDavStore store, CancellationToken cancellationToken, WebDavServerOptions options)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _cancellationToken = cancellationToken;
            Options = options ?? new WebDavServerOptions();
            _concurrency = new SemaphoreSlim(Math.Max(1, Options.MaxConcurrentRequests));
            _handlers = new Dictionary<string, IWebDavMethodHandler>(StringComparer.OrdinalIgnoreCase);
            IWebDavMethodHandler[] handlers =
            {
                new WebDavOptionsMethodHandler(), new WebDavGetMethodHandler(), new WebDavPutMethodHandler(),
                new WebDavPropfindMethodHandler(), new WebDavProppatchMethodHandler(), new WebDavMkcolMethodHandler(),
                new WebDavLockMethodHandler(), new WebDavUnlockMethodHandler(), new WebDavCopyMethodHandler(),
                new WebDavMoveMethodHandler(), new WebDavDeleteMethodHandler(), new WebDavPatchMethodHandler(),
                new WebDavOrderpatchMethodHandler(), new WebDavMkWorkspaceMethodHandler(),
                new WebDAVCheckinMethodHandler(), new WebDAVCheckoutMethodHandler()
            };
            foreach (var handler in handlers)
            {
                foreach (string name in handler.Names)
                {
                    _handlers[name] = handler;
                }
            }
            // Every handler this server holds is dispatched, the extended methods included.
            _policy = MethodPolicy.Build(true, _handlers.ContainsKey);
        }

        public WebDavServerOptions Options { get; }

        public WebDavLocks Locks { get; } = new WebDavLocks();

        /// <summary>The methods this server acts on: OPTIONS and every method with an access rule.</summary>
        public IEnumerable<string> AllowedMethods => new[] { "OPTIONS" }.Concat(_policy.Keys);

        /// <summary>
        /// Starts listening on <see cref="WebDavServerOptions.HostAddress"/> at <paramref name="port"/>.
        /// </summary>
        public void Start(int port)
        {
            if (_listener != null)
            {
                throw new InvalidOperationException("The server is already running");
            }
            var listener = new HttpListener();
            listener.Prefixes.Add("http://" + PrefixHost(Options.HostAddress, out bool loopbackOnly) + ":" + port + "/");
            _loopbackOnly = loopbackOnly;
            listener.Start();
            _listener = listener;
            _stop = CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken);
            _stop.Token.Register(() => { try { listener.Close(); } catch (Exception) { } });
            _ = Task.Run(() => ListenAsync(listener, _stop.Token));
        }

        public void Stop()
        {
            var stop = Interlocked.Exchange(ref _stop, null);
            if (stop != null)
            {
                stop.Cancel();
                stop.Dispose();
            }
            _listener = null;
        }

        /// <summary>
        /// Replaces the users, their roles and what anonymous callers may do.
        /// </summary>
        public void UpdateSettingFileServer(SettingFileServer setting)
        {
            _setting = setting ?? new SettingFileServer();
        }

        /// <summary>
        /// Throws <see cref="WebDavLockedException"/> when a lock covers
        /// <paramref name="path"/> (or, for a collection, anything below it) and
        /// the request does not present its token as the lock's owner.
        /// </summary>
        public void EnforceLocks(IHttpListenerContext context, string path, bool isCollection)
        {
            var locks = Locks.Covering(path, isCollection).ToList();
            if (locks.Count == 0)
            {
                return;
            }
            string owner = RequestState.For(context).LockOwner;
            string submitted = context.Request.Headers["If"] + " " + context.Request.Headers["Lock-Token"];
            bool Held(WebDavLock l) => l.Owner == owner && submitted.Contains("<" + l.Token + ">", StringComparison.Ordinal);
            // Every exclusive lock must be held; of shared locks, one is enough.
            if (locks.Any(l => l.Exclusive && !Held(l)) || !locks.Any(Held))
            {
                throw new WebDavLockedException("The resource is locked");
            }
        }

        /// <summary>
        /// Answers with the status of <paramref name="exception"/> and an empty body.
        /// </summary>
        public static Task HandleWebDavExceptionAsync(IHttpListenerContext context, WebDavException exception)
        {
            try
            {
                context.Response.StatusCode = exception.StatusCode;
                if (exception.StatusCode == (int)HttpStatusCode.Unauthorized)
                {
                    context.Response.AppendHeader("WWW-Authenticate", "Basic realm=\"WebDAV\", charset=\"UTF-8\"");
                }
                context.Response.ContentLength64 = 0;
            }
            catch (InvalidOperationException)
            {
                // The headers are out already; closing the response is all that is left.
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// The host of the listener prefix.  Off Windows, HttpListener only serves
        /// requests whose Host header names the prefix host, and requests through
        /// the tunnel carry the public name; so a loopback address is bound with the
        /// wildcard host, and <paramref name="loopbackOnly"/> makes the server
        /// refuse peers that are not loopback.
        /// </summary>
        private static string PrefixHost(string hostAddress, out bool loopbackOnly)
        {
            string host = hostAddress?.Trim('[', ']') ?? string.Empty;
            loopbackOnly = !OperatingSystem.IsWindows()
                && (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                    || IPAddress.TryParse(host, out var loopback) && IPAddress.IsLoopback(loopback));
            if (loopbackOnly)
            {
                return "*";
            }
            if (string.IsNullOrWhiteSpace(hostAddress) || hostAddress == "0.0.0.0" || hostAddress == "::" || hostAddress == "*")
            {
                return "+";
            }
            return IPAddress.TryParse(hostAddress, out var address) && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                ? "[" + address + "]"
                : hostAddress;
        }

        private async Task ListenAsync(HttpListener listener, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                HttpListenerContext listenerContext;
                try
                {
                    listenerContext = await listener.GetContextAsync().ConfigureAwait(false);
                    await _concurrency.WaitAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested || !listener.IsListening)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    continue;
                }
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await ProcessRequestAsync(listenerContext).ConfigureAwait(false);
                    }
                    finally
                    {
                        _concurrency.Release();
                    }
                });
            }
        }

        private async Task ProcessRequestAsync(HttpListenerContext listenerContext)
        {
            var context = new HttpListenerContextAdapter(listenerContext);
            var state = RequestState.Create(context);
            try
            {
                var peer = context.Request.RemoteEndPoint?.Address;
                if (_loopbackOnly && (peer == null || !IPAddress.IsLoopback(peer.IsIPv4MappedToIPv6 ? peer.MapToIPv4() : peer)))
                {
                    throw new WebDavForbiddenException("Only loopback peers are served");
                }
                state.ClientAddress = ClientAddress.Resolve(context);
                AddCorsHeaders(context);
                if (IsRateLimited(state.ClientAddress))
                {
                    context.Response.AppendHeader("Retry-After", "60");
                    throw new WebDavException(HttpStatusCode.TooManyRequests);
                }

                string method = context.Request.HttpMethod;
                if (!_handlers.TryGetValue(method, out var handler))
                {
                    context.Response.AppendHeader("Allow", string.Join(", ", AllowedMethods));
                    throw new WebDavMethodNotAllowedException(method);
                }
                if (method.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
                {
                    // Compliance classes 1 and 2: the basic methods and locking.
                    context.Response.AppendHeader("DAV", "1, 2");
                }
                string path = context.Request.Url.AbsolutePath;
                if (Options.EnablePathTraversalProtection
                    && WebDavMethodHandlerBase.PathSegments(path).Any(s => s == "." || s == ".." || s.IndexOfAny(new[] { '\\', '\0' }) >= 0))
                {
                    throw new WebDavBadRequestException("Invalid path");
                }

                // OPTIONS is answered to anyone, so clients and CORS preflights can learn the methods.
                if (_policy.TryGetValue(method, out Access required))
                {
                    Authorize(context, state, required);
                    // LOCK and UNLOCK check locks themselves; COPY only writes its destination,
                    // which the handler checks.
                    if ((required & (Access.Write | Access.Delete)) != 0
                        && !(method.Equals("LOCK", StringComparison.OrdinalIgnoreCase)
                            || method.Equals("UNLOCK", StringComparison.OrdinalIgnoreCase)
                            || method.Equals("COPY", StringComparison.OrdinalIgnoreCase)))
                    {
                        EnforceLocks(context, path, (required & Access.Delete) != 0);
                    }
                }

                await handler.ProcessRequestAsync(this, context, _store)
                    .WaitAsync(Options.RequestTimeout, _cancellationToken).ConfigureAwait(false);
            }
            catch (WebDavException exception)
            {
                await HandleWebDavExceptionAsync(context, exception).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is TimeoutException || exception is OperationCanceledException)
            {
                listenerContext.Response.Abort();
                return;
            }
            catch (Exception exception)
            {
                await HandleWebDavExceptionAsync(context, new WebDavInternalServerException(cause: exception)).ConfigureAwait(false);
            }

            try
            {
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client is gone.
            }
        }

        /// <summary>
        /// Sets what the caller may do from its Basic credentials, or from the
        /// everyone flags without credentials, and refuses a caller who lacks
        /// <paramref name="required"/>: 401 without valid credentials, else 403.
        /// </summary>
        private void Authorize(IHttpListenerContext context, RequestState state, Access required)
        {
            var setting = _setting;
            state.CanRead = setting.CanEveryoneReadAccess;
            state.CanWrite = setting.CanEveryoneWriteAccess;
            state.CanDelete = setting.CanEveryoneDeleteAccess;

            string header = context.Request.Headers["Authorization"];
            if (header != null && header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                string user = null, password = null;
                try
                {
                    string pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
                    int colon = pair.IndexOf(':');
                    if (colon > 0)
                    {
                        user = pair.Substring(0, colon);
                        password = pair.Substring(colon + 1);
                    }
                }
                catch (FormatException)
                {
                }

                if (user == null || setting.UserRoleFileServer == null
                    || !setting.UserRoleFileServer.TryGetValue(user, out var role) || role == null
                    || !PasswordEquals(role.Password, password))
                {
                    state.AuthenticationFailed = true;
                    state.Status = (int)HttpStatusCode.Unauthorized;
                    throw new WebDavUnauthorizedException("Invalid credentials");
                }

                state.Username = user;
                state.Role = role;
                state.CanRead |= role.IsAdmin || role.CanReadAccess;
                state.CanWrite |= role.IsAdmin || role.CanWriteAccess;
                state.CanDelete |= role.IsAdmin || role.CanDeleteAccess;
            }

            if ((required & Access.Read) != 0 && !state.CanRead
                || (required & Access.Write) != 0 && !state.CanWrite
                || (required & Access.Delete) != 0 && !state.CanDelete)
            {
                if (state.Username == null)
                {
                    state.Status = (int)HttpStatusCode.Unauthorized;
                    throw new WebDavUnauthorizedException("Authentication required");
                }
                state.Status = (int)HttpStatusCode.Forbidden;
                throw new WebDavForbiddenException("Access denied");
            }
        }

        private static bool PasswordEquals(string expected, string given)
        {
            return expected != null && given != null
                && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(given));
        }

        private void AddCorsHeaders(IHttpListenerContext context)
        {
            var cors = Options.Cors;
            string origin = context.Request.Headers["Origin"];
            if (cors == null || !cors.Enabled || string.IsNullOrEmpty(origin))
            {
                return;
            }
            bool any = (cors.AllowedOrigins ?? "").Trim() == "*";
            if (!any && !(cors.AllowedOrigins ?? "").Split(',').Any(o => string.Equals(o.Trim(), origin, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            // A credentialed response may not use the "*" wildcard, so the origin is echoed.
            context.Response.AppendHeader("Access-Control-Allow-Origin", any && !cors.AllowCredentials ? "*" : origin);
            context.Response.AppendHeader("Vary", "Origin");
            if (cors.AllowCredentials)
            {
                context.Response.AppendHeader("Access-Control-Allow-Credentials", "true");
            }
            if (context.Request.Headers["Access-Control-Request-Method"] != null)
            {
                context.Response.AppendHeader("Access-Control-Allow-Methods", string.Join(", ", AllowedMethods));
                string headers = context.Request.Headers["Access-Control-Request-Headers"];
                if (!string.IsNullOrEmpty(headers))
                {
                    context.Response.AppendHeader("Access-Control-Allow-Headers", headers);
                }
            }
        }

        /// <summary>
        /// Counts the request against its client's budget for the current minute.
        /// </summary>
        private bool IsRateLimited(string client)
        {
            if (!Options.EnableRateLimiting)
            {
                return false;
            }
            long minute = Environment.TickCount64 / 60000;
            if (Interlocked.Exchange(ref _pruneMinute, minute) != minute)
            {
                foreach (var entry in _requestsPerClient.Where(e => e.Value.Minute != minute).ToList())
                {
                    _requestsPerClient.TryRemove(entry);
                }
            }
            var counted = _requestsPerClient.AddOrUpdate(client, (minute, 1),
                (_, current) => current.Minute == minute ? (minute, current.Count + 1) : (minute, 1));
            return counted.Count > Options.MaxRequestsPerMinutePerIp;
        }
    }
}
