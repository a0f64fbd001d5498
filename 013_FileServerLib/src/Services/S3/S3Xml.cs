using System.Text;
using System.Xml;
using static FileServerLib.Services.S3.S3Xml;

namespace FileServerLib.Services.S3;

/// <summary>
/// Writing and reading the S3 XML documents, hardened against hostile input.
///
/// Parsing uses XmlReader, and never XmlDocument — whose default resolver would
/// follow an external entity, and whose expanding entities invite an XXE file read or
/// a billion-laughs. A request body is parsed with DTD processing prohibited, no
/// external resource resolvable, entity expansion capped at its body, element nesting
/// bounded and every list capped.
///
/// Writing goes the same way: every value is emitted with XmlWriter.WriteString, which
/// escapes markup characters, so a user-chosen bucket, key, ETag or message cannot
/// close its element or inject a sibling one.
/// </summary>
internal static class S3Xml
{
    public const string Namespace = "http://s3.amazonaws.com/doc/2006-03-01/";

    /// <summary>The largest request body the S3 front end reads: a DeleteObjects of up
    /// to a thousand keys is well under 100 KiB, so 1 MiB is comfortable and bounds
    /// the XML work per request.</summary>
    public const int MaxRequestBytes = 1024 * 1024;

    /// <summary>The same ceiling for CompleteMultipartUpload, where the part list comes
    /// from the caller.</summary>
    public const int MaxCompleteBytes = 2 * 1024 * 1024;

    /// <summary>
    /// ParseDelete rejects a body with a 1,001st key outright rather than truncating it.
    /// </summary>
    public const int MaxDeleteKeys = 1000;

    /// <summary>S3's part-number range.</summary>
    public const int MaxParts = 10_000;

    /// <summary>
    /// Builds a whole document: the declaration, whatever the body writes, and the
    /// closing of every element still open.
    /// </summary>
    public static byte[] Build(Action<XmlWriter> writeBody, bool checkCharacters = true)
    {
        using var buffer = new MemoryStream();
        var settings = new XmlWriterSettings
        {
            Encoding = Utf8,
            OmitXmlDeclaration = false,
            Indent = false,
            // A caller may turn the character check off for the values it writes.
            CheckCharacters = checkCharacters,
            // The caller owns the stream; the writer must not close it under the
            // MemoryStream.ToArray() that follows.
            CloseOutput = false,
        };

        // Disposing the writer flushes its buffered output into the stream, so this block must
        // close before ToArray or the document comes out cut short.
        using (var w = XmlWriter.Create(buffer, settings))
        {
            w.WriteStartDocument();
            writeBody(w);
            // WriteEndDocument closes any element the body left open, so the result is well-formed
            // even when a body omits its last end tag.
            w.WriteEndDocument();
        }
        return buffer.ToArray();
    }

    /// <summary>An element with text: WriteString escapes, so a user-chosen value cannot
    /// close the element or inject a sibling.</summary>
    public static void Element(XmlWriter w, string name, string value)
    {
        w.WriteStartElement(name);
        // A null value still writes the element, just empty.
        if (value != null) w.WriteString(value);
        w.WriteEndElement();
    }

    /// <summary>
    /// Invariant culture keeps the digits plain: 1234567 is written "1234567", never with a group
    /// separator or a local minus sign.
    /// </summary>
    public static void Element(XmlWriter w, string name, long value) =>
        Element(w, name, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    /// <summary>
    /// Lowercase on purpose: bool.ToString would give "True".
    /// </summary>
    public static void Element(XmlWriter w, string name, bool value) =>
        Element(w, name, value ? "true" : "false");

    /// <summary>
    /// The character check is off here, so building an error response does not itself throw over an
    /// odd character in a message or resource.
    /// </summary>
    public static byte[] Error(S3Exception error, string requestId, string resource) =>
        Build(w =>
        {
            w.WriteStartElement("Error");
            Element(w, "Code", error.Code);
            Element(w, "Message", error.Message);
            if (error.Extra != null)
                foreach (var kv in error.Extra)
                    Element(w, kv.Key, kv.Value);
            if (resource != null) Element(w, "Resource", resource);
            Element(w, "RequestId", requestId);
            // HostId is derived from the request id alone, so one request id always yields the
            // same HostId.
            Element(w, "HostId", Convert.ToBase64String(Encoding.ASCII.GetBytes(requestId + "jalvolor")));
            w.WriteEndElement();
        }, checkCharacters: false);

    // ------------------------------------------------------------------
    // Reading — XmlReader, never XmlDocument.
    //
    // XmlDocument's default XmlResolver follows an external entity, and its expanding
    // entities are the easy route to a billion-laughs. XmlReader with DTD processing
    // prohibited, no resolver and a size cap does neither.
    // ------------------------------------------------------------------

    /// <summary>A hardened XmlReader over a request body: DTD processing prohibited, no
    /// resolver, no entity expansion beyond the body itself. Closing the reader closes
    /// its MemoryStream too.</summary>
    private static XmlReader CreateReader(byte[] body) =>
        XmlReader.Create(
            new MemoryStream(body, writable: false),
            new XmlReaderSettings
            {
                // Prohibit the declaration: no DTD, so no entity and no resolver.
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                // Nothing may expand beyond the characters the body itself carries, and
                // the document may not exceed twice its own size.
                MaxCharactersFromEntities = 0,
                MaxCharactersInDocument = Math.Max(1024L, body.Length * 2L),
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
                IgnoreWhitespace = true,
                CloseInput = true,
            });

    /// <summary>
    /// S3 request bodies nest two or three levels; any node deeper than this fails the whole parse.
    /// </summary>
    private const int MaxDepth = 16;

    /// <summary>The text of the element the reader is on, advancing the reader into it.
    /// A self-closing element simply has no text.</summary>
    private static string ReadText(XmlReader reader)
    {
        // Without this return, Read would step past a self-closing element onto its next sibling
        // and take that text instead.
        if (reader.IsEmptyElement) return "";
        // Only a text node directly inside counts: a CDATA section or a child element first yields
        // "".
        return reader.Read() && reader.NodeType == XmlNodeType.Text ? reader.Value : "";
    }

    /// <summary>Reads a DeleteObjects body. Throws S3Errors.MalformedXml on anything
    /// that could be an entity attack or is simply not a valid document.</summary>
    public static (bool Quiet, List<string> Keys) ParseDelete(byte[] body)
    {
        var keys = new List<string>();
        var quiet = false;

        try
        {
            // The reader's size cap has a floor: a 300-byte body may still read 1,024 characters,
            // and a 1 MiB body at most 2,097,152.
            using var reader = CreateReader(body);
            // LocalName ignores the namespace, so the root matches with or without the S3
            // namespace.
            if (!reader.Read() || reader.NodeType != XmlNodeType.Element || reader.LocalName != "Delete")
                throw S3Errors.MalformedXml();

            while (reader.Read())
            {
                // Checked on every node before anything is skipped, so deep nesting anywhere is
                // caught.
                if (reader.Depth > MaxDepth) throw S3Errors.MalformedXml();
                // Only direct children of the root are examined; unknown ones are skipped, not
                // rejected.
                if (reader.NodeType != XmlNodeType.Element || reader.Depth != 1) continue;

                switch (reader.LocalName)
                {
                    case "Quiet":
                        // Anything but a trimmed, case-insensitive "true" means false, and a later
                        // Quiet overrides an earlier one.
                        quiet = string.Equals(ReadText(reader).Trim(), "true", StringComparison.OrdinalIgnoreCase);
                        break;
                    case "Object":
                        string? key = null;
                        // The subtree keeps the inner loop inside this Object, and disposing it
                        // lets the outer loop resume after it.
                        using (var sub = reader.ReadSubtree())
                        {
                            sub.Read(); // move onto Object
                            while (sub.Read())
                                if (sub.NodeType == XmlNodeType.Element && sub.Depth == 1 && sub.LocalName == "Key")
                                    key = ReadText(sub);
                        }
                        // An Object with no Key rejects the whole request; an empty Key yields ""
                        // and is kept. With several Keys, the last wins.
                        if (key == null) throw S3Errors.MalformedXml();
                        // Checked before Add: exactly 1,000 keys pass, and the 1,001st throws.
                        if (keys.Count >= MaxDeleteKeys) throw S3Errors.MalformedXml();
                        keys.Add(key);
                        break;
                }
            }
        }
        catch (XmlException)
        {
            // A prohibited DTD, an exceeded size cap and plain bad syntax all surface as the same
            // MalformedXml.
            throw S3Errors.MalformedXml();
        }
        // A Delete naming no objects is itself malformed.
        if (keys.Count == 0) throw S3Errors.MalformedXml();
        return (quiet, keys);
    }

    /// <summary>Reads a CompleteMultipartUpload body into its ordered (number, ETag)
    /// pairs. Throws S3Errors.MalformedXml on anything that is not a valid document.
    /// The part cap is S3's own 10,000.</summary>
    public static List<(int Number, string ETag)> ParseComplete(byte[] body)
    {
        var parts = new List<(int Number, string ETag)>();

        try
        {
            using var reader = CreateReader(body);
            if (!reader.Read() || reader.NodeType != XmlNodeType.Element || reader.LocalName != "CompleteMultipartUpload")
                throw S3Errors.MalformedXml();

            while (reader.Read())
            {
                if (reader.Depth > MaxDepth) throw S3Errors.MalformedXml();
                if (reader.NodeType != XmlNodeType.Element || reader.Depth != 1 || reader.LocalName != "Part")
                    continue;

                int? number = null;
                string? etag = null;
                using (var sub = reader.ReadSubtree())
                {
                    sub.Read(); // move onto Part
                    while (sub.Read())
                    {
                        if (sub.NodeType != XmlNodeType.Element || sub.Depth != 1) continue;
                        switch (sub.LocalName)
                        {
                            case "PartNumber":
                                // NumberStyles.None admits digits only, so "+1", "-1", "1,000" and
                                // values past int.MaxValue fail. Zero parses; range, order and
                                // duplicates are not checked here.
                                if (!int.TryParse(ReadText(sub).Trim(),
                                        System.Globalization.NumberStyles.None,
                                        System.Globalization.CultureInfo.InvariantCulture, out var n))
                                    throw S3Errors.MalformedXml();
                                number = n;
                                break;
                            case "ETag":
                                // The ETag is kept exactly as sent, quotes and surrounding spaces
                                // included.
                                etag = ReadText(sub);
                                break;
                        }
                    }
                }
                // A Part missing either child rejects the request; a repeated child keeps its last
                // value.
                if (number is null || etag is null) throw S3Errors.MalformedXml();
                if (parts.Count >= MaxParts) throw S3Errors.MalformedXml();
                // Parts are returned in document order.
                parts.Add((number.Value, etag));
            }
        }
        catch (XmlException)
        {
            throw S3Errors.MalformedXml();
        }
        if (parts.Count == 0) throw S3Errors.MalformedXml();
        return parts;
    }

    /// <summary>
    /// No byte order mark, so a response body begins directly with the XML declaration.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
}
