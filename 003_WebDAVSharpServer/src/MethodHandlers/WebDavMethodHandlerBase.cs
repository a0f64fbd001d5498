using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using WebDAVSharp.Server.Adapters;
using WebDAVSharp.Server.Exceptions;
using WebDAVSharp.Server.Security;
using WebDAVSharp.Server.Stores;

namespace WebDAVSharp.Server.MethodHandlers
{
    /// <summary>
    /// Lookups and header parsing the method handlers share.
    /// </summary>
    internal abstract class WebDavMethodHandlerBase
    {
        internal static readonly XNamespace Dav = "DAV:";

        /// <summary>
        /// The unescaped names along <paramref name="absolutePath"/>, "/a/b%20c/" giving "a" and "b c".
        /// </summary>
        internal static string[] PathSegments(string absolutePath)
        {
            return absolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        }

        /// <summary>
        /// The collection holding the item at <paramref name="uri"/>: 409 when
        /// it is missing or not a collection, 403 for the root, which has none.
        /// </summary>
        internal static IWebDavStoreCollection GetParentCollection(WebDavServer server, IWebDavStore store, Uri uri)
        {
            string[] names = PathSegments(uri.AbsolutePath);
            if (names.Length == 0)
            {
                throw new WebDavForbiddenException("The root has no parent");
            }
            IWebDavStoreCollection collection = store.Root;
            foreach (string name in names.Take(names.Length - 1))
            {
                collection = collection.GetItemByName(name) as IWebDavStoreCollection
                    ?? throw new WebDavConflictException("Parent collection does not exist");
            }
            return collection;
        }

        /// <summary>
        /// The item named by the last segment of <paramref name="uri"/> in
        /// <paramref name="collection"/>; 404 when there is none.
        /// </summary>
        internal static IWebDavStoreItem GetItemFromCollection(IWebDavStoreCollection collection, Uri uri)
        {
            return collection.GetItemByName(LastName(uri.AbsolutePath))
                ?? throw new WebDavNotFoundException("Not found: " + uri.AbsolutePath);
        }

        internal static string LastName(string absolutePath)
        {
            return PathSegments(absolutePath).LastOrDefault() ?? string.Empty;
        }

        /// <summary>
        /// The Depth header: 0 or 1, and -1 for "infinity" or no header.
        /// </summary>
        internal static int GetDepthHeader(IHttpListenerRequest request)
        {
            string depth = request.Headers["Depth"]?.Trim();
            if (depth == "0" || depth == "1")
            {
                return depth[0] - '0';
            }
            if (string.IsNullOrEmpty(depth) || depth.Equals("infinity", StringComparison.OrdinalIgnoreCase))
            {
                return -1;
            }
            throw new WebDavBadRequestException("Invalid Depth header");
        }

        /// <summary>
        /// The Overwrite header: only "F" turns overwriting off.
        /// </summary>
        internal static bool GetOverwriteHeader(IHttpListenerRequest request)
        {
            return !string.Equals(request.Headers["Overwrite"]?.Trim(), "F", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The collection, name and URL path that the Destination header of a
        /// COPY or MOVE names.
        /// </summary>
        internal static (IWebDavStoreCollection Parent, string Name, string UrlPath) ResolveDestination(IWebDavStore store, IHttpListenerContext context)
        {
            string header = context.Request.Headers["Destination"];
            if (string.IsNullOrWhiteSpace(header) || !Uri.TryCreate(context.Request.Url, header.Trim(), out Uri destination))
            {
                throw new WebDavBadRequestException("Missing or invalid Destination header");
            }
            if (PathSegments(destination.AbsolutePath).Any(s => s == "." || s == ".."))
            {
                throw new WebDavForbiddenException("Invalid destination");
            }
            var parent = GetParentCollection(null, store, destination);
            return (parent, LastName(destination.AbsolutePath), destination.AbsolutePath);
        }

        /// <summary>
        /// Whether two URL paths name the same resource, ignoring escaping and a trailing slash.
        /// </summary>
        internal static bool UrlPathsEqual(string a, string b)
        {
            return string.Equals(NormalizePath(a), NormalizePath(b), StringComparison.Ordinal);
        }

        /// <summary>
        /// Whether <paramref name="child"/> lies strictly below <paramref name="ancestor"/>.
        /// </summary>
        internal static bool UrlPathIsBelow(string child, string ancestor)
        {
            return NormalizePath(child).StartsWith(NormalizePath(ancestor) + "/", StringComparison.Ordinal);
        }

        /// <summary>
        /// "/a/b%20c/" becomes "/a/b c", and the root becomes "".
        /// </summary>
        internal static string NormalizePath(string path)
        {
            return string.Concat(PathSegments(path ?? string.Empty).Select(s => "/" + s));
        }

        /// <summary>
        /// The escaped form of a normalised path, "/a/b c" giving "/a/b%20c" and "" giving "/".
        /// </summary>
        internal static string EscapePath(string normalizedPath)
        {
            return normalizedPath.Length == 0 ? "/" : string.Concat(normalizedPath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(s => "/" + Uri.EscapeDataString(s)));
        }

        internal static void RequireDeleteAccess(IHttpListenerContext context, string message)
        {
            if (!RequestState.For(context).CanDelete)
            {
                throw new WebDavForbiddenException(message);
            }
        }

        /// <summary>
        /// Moves <paramref name="item"/> to a hidden name in <paramref name="parent"/>
        /// and returns it there, so it can be put back or deleted later.
        /// </summary>
        internal static IWebDavStoreItem MoveAside(IWebDavStoreCollection parent, IWebDavStoreItem item)
        {
            return parent.MoveItemHere(item, "." + item.Name + "." + Guid.NewGuid().ToString("N") + ".old");
        }

        /// <summary>
        /// Sends <paramref name="document"/> as an XML body with <paramref name="statusCode"/>.
        /// </summary>
        internal static async Task SendXmlAsync(IHttpListenerContext context, int statusCode, XDocument document)
        {
            document.Root.SetAttributeValue(XNamespace.Xmlns + "D", Dav.NamespaceName);
            byte[] body = Encoding.UTF8.GetBytes(document.Declaration + document.ToString(SaveOptions.DisableFormatting));
            context.Response.StatusCode = statusCode;
            context.Response.ContentLength64 = body.Length;
            HttpListenerResponseExtensions.SetContentType(context.Response, "application/xml; charset=utf-8");
            await context.Response.OutputStream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
        }
    }
}
