using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;
using FileServerLib.Templates;

namespace FileServerLib.Handlers
{
    /// <summary>
    /// Sign-in page and JSON endpoints for the session: login (with the two-factor step), logout,
    /// the current user, password change and user administration.
    /// </summary>
    public class AuthHandlers
    {
        private readonly UserManager _userManager;
        private readonly FileServerConfig _config;
        private ServerEventHub? _events;
        private Func<bool>? _requireTwoFactor;

        public event EventHandler<string>? LogMessage;

        public AuthHandlers(UserManager userManager, FileServerConfig config)
        {
            _userManager = userManager;
            _config = config;
        }

        /// <summary>Security endpoints (2FA, app passwords, sessions) reached through the route table.</summary>
        public SecurityHandlers Security { get; private set; } = null!;

        public void AttachSecurity(SecurityHandlers security) => Security = security;

        public void AttachEvents(ServerEventHub events)
        {
            _events = events;
            _userManager.AttachEvents(events);
        }

        public void ConfigureTwoFactor(Func<bool> requireTwoFactor)
        {
            _requireTwoFactor = requireTwoFactor;
            _userManager.SetRequireTwoFactorProvider(requireTwoFactor);
        }

        private sealed class LoginRequest
        {
            public string? Username { get; set; }
            public string? Password { get; set; }
            public bool RememberMe { get; set; }
            public string? Challenge { get; set; }
            public string? Code { get; set; }
            public string? RecoveryCode { get; set; }
        }

        private sealed class ChangePasswordRequest
        {
            public string? CurrentPassword { get; set; }
            public string? NewPassword { get; set; }
        }

        private sealed class UserRequest
        {
            public string? Username { get; set; }
            public string? Password { get; set; }
            public FilePermission? Permissions { get; set; }
            public string? RootPath { get; set; }
            public bool? IsActive { get; set; }
        }

        /// <summary>GET serves the sign-in page; POST checks the credentials (or the 2FA code) and sets the session cookie.</summary>
        public async Task HandleLoginAsync(HttpListenerContext context)
        {
            var request = context.Request;
            if (request.HttpMethod == "GET" || request.HttpMethod == "HEAD")
            {
                if (request.Url?.AbsolutePath.StartsWith("/api/", StringComparison.OrdinalIgnoreCase) == true)
                {
                    context.Response.StatusCode = 405;
                    await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Method not allowed"));
                    return;
                }
                await HttpHelpers.SendHtmlAsync(context.Response, HtmlTemplate.GetLoginPage(_config.Title, _config.Theme, _config));
                return;
            }
            if (request.HttpMethod != "POST")
            {
                context.Response.StatusCode = 405;
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Method not allowed"));
                return;
            }

            var body = await ReadLoginAsync(request);
            if (body == null)
            {
                context.Response.StatusCode = 400;
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Invalid request"));
                return;
            }

            var address = ClientIp.Get(request);
            var client = LoginClient.FromRequest(request, "web", address);
            TimeSpan? lifetime = body.RememberMe ? TimeSpan.FromDays(30) : null;

            if (!string.IsNullOrEmpty(body.Challenge))
            {
                var second = _userManager.CompleteTwoFactorLogin(body.Challenge, body.Code ?? string.Empty, body.RecoveryCode ?? string.Empty, client);
                if (second.Status != TwoFactorLoginStatus.Success || second.Auth?.SessionToken == null)
                {
                    context.Response.StatusCode = second.Status == TwoFactorLoginStatus.Locked ? 429 : 401;
                    if (second.RetryAfterSeconds > 0) context.Response.Headers["Retry-After"] = second.RetryAfterSeconds.ToString();
                    await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error(second.Status == TwoFactorLoginStatus.Expired
                        ? "The sign-in expired. Please start again."
                        : "Invalid verification code"));
                    return;
                }
                await CompleteLoginAsync(context, second.Auth);
                return;
            }

            if (string.IsNullOrWhiteSpace(body.Username) || string.IsNullOrEmpty(body.Password))
            {
                context.Response.StatusCode = 400;
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Username and password are required"));
                return;
            }

            var auth = _userManager.BeginWebLogin(body.Username.Trim(), body.Password, client, lifetime);
            if (auth.RequiresTwoFactor)
            {
                await HttpHelpers.SendJsonAsync(context.Response, new
                {
                    success = false,
                    twoFactorRequired = true,
                    challenge = auth.TwoFactorChallenge,
                    message = auth.Message
                });
                return;
            }
            if (!auth.Success || auth.SessionToken == null)
            {
                _userManager.ReportFailedLogin(body.Username.Trim(), address, "web");
                OnLog($"[AUTH] Failed login for '{UserManager.SafeName(body.Username.Trim())}' from {address}");
                context.Response.StatusCode = 401;
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error(auth.Message ?? "Invalid username or password"));
                return;
            }
            await CompleteLoginAsync(context, auth);
        }

        private async Task CompleteLoginAsync(HttpListenerContext context, AuthResult auth)
        {
            HttpHelpers.SetSessionCookie(context, auth.SessionToken!);
            var user = auth.User!;
            OnLog($"[AUTH] {user.Username} signed in");
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(new
            {
                username = user.Username,
                permissions = user.Permissions,
                isAdmin = user.HasPermission(FilePermission.Admin),
                mustChangePassword = user.MustChangePassword,
                rootPath = user.RootPath ?? "/"
            }, "Login successful"));
        }

        private static async Task<LoginRequest?> ReadLoginAsync(HttpListenerRequest request)
        {
            var contentType = request.ContentType ?? string.Empty;
            if (contentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
            {
                var form = System.Web.HttpUtility.ParseQueryString(await HttpHelpers.ReadRequestBody(request));
                return new LoginRequest
                {
                    Username = form["username"],
                    Password = form["password"],
                    RememberMe = form["rememberMe"] is "true" or "on",
                    Challenge = form["challenge"],
                    Code = form["code"],
                    RecoveryCode = form["recoveryCode"]
                };
            }
            return await HttpHelpers.ReadJsonAsync<LoginRequest>(request);
        }

        public async Task HandleLogoutAsync(HttpListenerContext context)
        {
            var token = HttpHelpers.GetSessionToken(context.Request);
            if (!string.IsNullOrEmpty(token)) _userManager.Logout(token);
            HttpHelpers.ClearSessionCookie(context);
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Ok("Logged out"));
        }

        public async Task HandleCurrentUserAsync(HttpListenerContext context, User? user)
        {
            if (user == null)
            {
                context.Response.StatusCode = 401;
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Authentication required"));
                return;
            }
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(new
            {
                username = user.Username,
                permissions = user.Permissions,
                isAdmin = user.HasPermission(FilePermission.Admin),
                canUpload = user.HasPermission(FilePermission.Upload),
                canDelete = user.HasPermission(FilePermission.Delete),
                canShare = user.HasPermission(FilePermission.Share),
                mustChangePassword = user.MustChangePassword,
                twoFactorEnabled = user.TwoFactorEnabled,
                rootPath = user.RootPath ?? "/",
                authEnabled = _config.EnableAuth,
                title = _config.Title
            }));
        }

        public async Task HandleChangePasswordAsync(HttpListenerContext context, User? user)
        {
            if (user == null || !_config.EnableAuth || user.Username.Equals("anonymous", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.StatusCode = 401;
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Authentication required"));
                return;
            }
            if (context.Request.HttpMethod != "POST")
            {
                context.Response.StatusCode = 405;
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Method not allowed"));
                return;
            }
            var body = await HttpHelpers.ReadJsonAsync<ChangePasswordRequest>(context.Request);
            if (body == null || string.IsNullOrEmpty(body.CurrentPassword) || string.IsNullOrEmpty(body.NewPassword))
            {
                context.Response.StatusCode = 400;
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Current and new password are required"));
                return;
            }
            var keep = HttpHelpers.GetSessionToken(context.Request);
            if (!_userManager.ChangePassword(user.Username, body.CurrentPassword, body.NewPassword, out var error, keep))
            {
                context.Response.StatusCode = 400;
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error(error ?? "Password change failed"));
                return;
            }
            OnLog($"[AUTH] {user.Username} changed their password");
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Ok("Password changed"));
        }

        /// <summary>Admin user management: GET lists, POST adds or updates, DELETE removes (?username=).</summary>
        public async Task HandleUsersAsync(HttpListenerContext context, User? user)
        {
            if (user == null || !user.HasPermission(FilePermission.Admin))
            {
                context.Response.StatusCode = 403;
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Admin permission required"));
                return;
            }

            switch (context.Request.HttpMethod)
            {
                case "GET":
                    var users = _userManager.GetAllUsers().Select(u => new
                    {
                        username = u.Username,
                        permissions = u.Permissions,
                        isActive = u.IsActive,
                        isAdmin = u.HasPermission(FilePermission.Admin),
                        mustChangePassword = u.MustChangePassword,
                        twoFactorEnabled = u.TwoFactorEnabled,
                        rootPath = u.RootPath ?? "/",
                        createdAt = u.CreatedAt,
                        lastLoginAt = u.LastLoginAt
                    }).ToList();
                    await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(users));
                    return;

                case "POST":
                case "PUT":
                    var body = await HttpHelpers.ReadJsonAsync<UserRequest>(context.Request);
                    if (body == null || string.IsNullOrWhiteSpace(body.Username) || !PathGuard.IsSafeFileName(body.Username.Trim()))
                    {
                        context.Response.StatusCode = 400;
                        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("A valid username is required"));
                        return;
                    }
                    var name = body.Username.Trim();
                    var exists = _userManager.HasUser(name);
                    if (!exists && string.IsNullOrEmpty(body.Password))
                    {
                        context.Response.StatusCode = 400;
                        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("A password is required for a new user"));
                        return;
                    }
                    if (!string.IsNullOrEmpty(body.Password) && _userManager.PasswordPolicy.Validate(body.Password) is { } policyError)
                    {
                        context.Response.StatusCode = 400;
                        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error(policyError));
                        return;
                    }
                    if (!exists)
                    {
                        _userManager.AddOrUpdateUser(name, body.Password!, body.Permissions ?? FilePermission.ReadOnly, body.RootPath);
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(body.Password)) _userManager.ResetPassword(name, body.Password, true, null, user.Username);
                        if (body.Permissions.HasValue) _userManager.SetUserPermissions(name, body.Permissions.Value);
                    }
                    if (body.IsActive.HasValue) _userManager.SetUserActive(name, body.IsActive.Value, user.Username);
                    OnLog($"[AUTH] {user.Username} {(exists ? "updated" : "created")} user {UserManager.SafeName(name)}");
                    await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Ok(exists ? "User updated" : "User created"));
                    return;

                case "DELETE":
                    var target = context.Request.QueryString["username"];
                    if (string.IsNullOrWhiteSpace(target))
                    {
                        context.Response.StatusCode = 400;
                        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("username is required"));
                        return;
                    }
                    if (target.Equals(user.Username, StringComparison.OrdinalIgnoreCase))
                    {
                        context.Response.StatusCode = 400;
                        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("You cannot delete your own account"));
                        return;
                    }
                    if (!_userManager.RemoveUserKeepingLastAdmin(target, out var wasLastAdmin))
                    {
                        context.Response.StatusCode = wasLastAdmin ? 409 : 404;
                        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error(wasLastAdmin ? "The last administrator cannot be removed" : "User not found"));
                        return;
                    }
                    OnLog($"[AUTH] {user.Username} removed user {UserManager.SafeName(target)}");
                    await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Ok("User deleted"));
                    return;

                default:
                    context.Response.StatusCode = 405;
                    await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Method not allowed"));
                    return;
            }
        }

        private void OnLog(string message) => LogMessage?.Invoke(this, message);
    }
}
