using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading.Tasks;

using WebDAVSharp.Server.Adapters;
using WebDAVSharp.Server.Exceptions;
using WebDAVSharp.Server.Stores;

namespace WebDAVSharp.Server.MethodHandlers
{
    /// <summary>
    /// Implements WebDAV GET and HEAD: a document's content, or one byte range of it.
    /// </summary>
    internal class WebDavGetMethodHandler : WebDavMethodHandlerBase, IWebDavMethodHandler
    {
        /// <inheritdoc />
        public IEnumerable<string> Names { get { return new[] { "GET", "HEAD" }; } }

        /// <inheritdoc />
        public async Task ProcessRequestAsync(WebDavServer server, IHttpListenerContext context, IWebDavStore store)
        {
            try
            {
                var item = context.Request.Url.GetItem(server, store);
                if (!(item is IWebDavStoreDocument document))
                {
                    throw new WebDavMethodNotAllowedException("Cannot GET a collection");
                }
                bool head = string.Equals(context.Request.HttpMethod, "HEAD", StringComparison.OrdinalIgnoreCase);

                long size = document.Size;
                DateTime modified = document.ModificationDate;
                context.Response.AppendHeader("Last-Modified", modified.ToString("R", CultureInfo.InvariantCulture));
                context.Response.AppendHeader("ETag", ETag(document));
                context.Response.AppendHeader("Accept-Ranges", "bytes");
                HttpListenerResponseExtensions.SetContentType(context.Response, document.MimeType);

                long start = 0, length = size;
                string range = context.Request.Headers["Range"];
                if (!string.IsNullOrEmpty(range))
                {
                    if (!TryParseRange(range, size, out start, out length))
                    {
                        context.Response.AppendHeader("Content-Range", "bytes */" + size);
                        context.SendSimpleResponse(HttpStatusCode.RequestedRangeNotSatisfiable);
                        return;
                    }
                    context.Response.AppendHeader("Content-Range", "bytes " + start + "-" + (start + length - 1) + "/" + size);
                    context.Response.StatusCode = (int)HttpStatusCode.PartialContent;
                }
                else
                {
                    context.Response.StatusCode = (int)HttpStatusCode.OK;
                }

                var compression = server.Options.Compression;
                bool gzip = compression != null && compression.Enabled && string.IsNullOrEmpty(range)
                    && size >= compression.MinimumSize
                    && (context.Request.Headers["Accept-Encoding"] ?? "").Contains("gzip", StringComparison.OrdinalIgnoreCase);
                if (gzip)
                {
                    // The compressed length is not known up front, so the body goes out chunked.
                    context.Response.AppendHeader("Content-Encoding", "gzip");
                    context.Response.AppendHeader("Vary", "Accept-Encoding");
                }
                else
                {
                    context.Response.ContentLength64 = length;
                }
                if (head)
                {
                    return;
                }

                using (var input = document.OpenReadStream())
                {
                    input.Seek(start, SeekOrigin.Begin);
                    if (gzip)
                    {
                        using (var output = new GZipStream(context.Response.OutputStream, Level(compression.Level), true))
                        {
                            await input.CopyToAsync(output).ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        await CopyAsync(input, context.Response.OutputStream, length).ConfigureAwait(false);
                    }
                }
            }
            catch (WebDavException webDavEx)
            {
                await WebDavServer.HandleWebDavExceptionAsync(context, webDavEx).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await WebDavServer.HandleWebDavExceptionAsync(context,
                    new WebDavInternalServerException(cause: ex)).ConfigureAwait(false);
            }
        }

        internal static string ETag(IWebDavStoreDocument document)
        {
            return "\"" + document.ModificationDate.Ticks.ToString("x") + "-" + document.Size.ToString("x") + "\"";
        }

        /// <summary>
        /// One range of "bytes=a-b", "bytes=a-" or "bytes=-n" within <paramref name="size"/>.
        /// </summary>
        private static bool TryParseRange(string header, long size, out long start, out long length)
        {
            start = 0;
            length = 0;
            if (!header.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase) || header.Contains(','))
            {
                return false;
            }
            string[] bounds = header.Substring(6).Split('-');
            if (bounds.Length != 2)
            {
                return false;
            }
            bool hasFirst = long.TryParse(bounds[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out long first);
            bool hasLast = long.TryParse(bounds[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out long last);
            if (hasFirst)
            {
                if (first >= size || hasLast && last < first)
                {
                    return false;
                }
                start = first;
                length = (hasLast ? Math.Min(last, size - 1) : size - 1) - first + 1;
                return true;
            }
            if (!hasLast || last == 0 || size == 0)
            {
                return false;
            }
            length = Math.Min(last, size);
            start = size - length;
            return true;
        }

        private static CompressionLevel Level(int level)
        {
            return level <= 0 ? CompressionLevel.NoCompression
                : level <= 5 ? CompressionLevel.Fastest
                : level < 9 ? CompressionLevel.Optimal
                : CompressionLevel.SmallestSize;
        }

        private static async Task CopyAsync(Stream input, Stream output, long count)
        {
            byte[] buffer = new byte[81920];
            while (count > 0)
            {
                int read = await input.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, count)).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }
                await output.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                count -= read;
            }
        }
    }
}
