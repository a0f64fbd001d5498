using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using WebDAVSharp.Server.Adapters;
using WebDAVSharp.Server.Exceptions;

namespace WebDAVSharp.Server.Utilities
{
    /// <summary>
    /// Reads request bodies as XML without DTDs or external entities.
    /// </summary>
    internal static class SafeXml
    {
        /// <summary>
        /// The request body as UTF-8 text; a body longer than
        /// <paramref name="maxBytes"/> is refused with 400.
        /// </summary>
        public static async Task<string> ReadBodyAsync(IHttpListenerRequest request, int maxBytes)
        {
            using (var buffer = new MemoryStream())
            {
                byte[] chunk = new byte[8192];
                int read;
                while ((read = await request.InputStream.ReadAsync(chunk, 0, chunk.Length).ConfigureAwait(false)) > 0)
                {
                    if (buffer.Length + read > maxBytes)
                    {
                        throw new WebDavBadRequestException("Request body too large");
                    }
                    buffer.Write(chunk, 0, read);
                }
                return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
            }
        }

        public static bool ContainsDtd(string xml)
        {
            return xml != null && (xml.Contains("<!DOCTYPE", StringComparison.OrdinalIgnoreCase)
                || xml.Contains("<!ENTITY", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Parses <paramref name="xml"/>; throws <see cref="XmlException"/> when
        /// it is not well-formed or holds a DTD.
        /// </summary>
        public static XDocument LoadXDocument(string xml)
        {
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };
            using (var reader = XmlReader.Create(new StringReader(xml ?? string.Empty), settings))
            {
                return XDocument.Load(reader);
            }
        }
    }
}
