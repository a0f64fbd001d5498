/*
 * Opens an Office Open XML package read-only and walks its relationships to reach the parts
 * inside. OfficePackage.Open finds the package-level officeDocument relationship and resolves it
 * to the main part. MainRoot then parses that part and checks that its root element suits the
 * requested kind. Ooxml matches elements by local name against both the transitional and strict
 * namespace of each vocabulary, and gathers leaf text. OfficeWorkbook reads through an
 * OfficePackage, caching the workbook root and shared-string table, and turns cells into text. The
 * package must stay undisposed while a workbook built on it is used, since every part read goes
 * through it.
 */
using System.IO.Packaging;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace FileServerLib.Services;

internal sealed class OfficePackage : IDisposable
{
    /// <summary>
    /// A relationship type is matched as one of these prefixes plus "/" plus a short type name such
    /// as "worksheet", so both conformance variants are accepted.
    /// </summary>
    private const string RelationshipsNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string StrictRelationshipsNs = "http://purl.oclc.org/ooxml/officeDocument/relationships";

    private readonly Package _package;
    private readonly OfficeDocumentKind _kind;

    private OfficePackage(Package package, OfficeDocumentKind kind, PackagePart? mainPart)
    {
        _package = package;
        _kind = kind;
        MainPart = mainPart;
    }

    public PackagePart? MainPart { get; }

    /// <summary>
    /// Each access re-reads and re-parses the main part. The result is null when there is no main
    /// part.
    /// </summary>
    public XElement? MainRoot
    {
        get
        {
            if (MainPart is null)
            {
                return null;
            }
            var root = Root(MainPart);
            // Word must have a document root and Excel a workbook root; any other kind must have a
            // presentation root. A mismatch throws rather than returning the wrong document type.
            if (root != null && !(_kind switch
                {
                    OfficeDocumentKind.Word => Ooxml.IsWord(root, "document"),
                    OfficeDocumentKind.Excel => Ooxml.IsSheet(root, "workbook"),
                    _ => Ooxml.IsPresentation(root, "presentation")
                }))
            {
                throw new InvalidDataException("Cannot load the root element from the part. The part contains invalid data.");
            }
            return root;
        }
    }

    public PackageProperties Properties => _package.PackageProperties;

    /// <summary>
    /// The file is opened read-only and shared for reading. On success the returned object owns the
    /// package and closes it in Dispose.
    /// </summary>
    public static OfficePackage Open(string path, OfficeDocumentKind kind)
    {
        var package = Package.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            // Only the first internal officeDocument relationship is used. With none, MainPart
            // stays null and callers see empty results.
            var relationship = Relationships(package.GetRelationships(), "officeDocument").FirstOrDefault();
            // Package-level targets are resolved against the package root, because they have no
            // source part.
            var part = relationship is null
                ? null
                : package.GetPart(PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative), relationship.TargetUri));
            return new OfficePackage(package, kind, part);
        }
        catch
        {
            package.Close();
            throw;
        }
    }

    public IEnumerable<PackagePart> MainRelatedParts(string relationshipType) =>
        MainPart is null ? [] : RelatedParts(MainPart, relationshipType);

    /// <summary>
    /// The enumeration is lazy, so each pass looks the parts up again. Targets resolve relative to
    /// the source part; for example, /xl/workbook.xml with target worksheets/sheet1.xml gives
    /// /xl/worksheets/sheet1.xml.
    /// </summary>
    public IEnumerable<PackagePart> RelatedParts(PackagePart source, string relationshipType) =>
        Relationships(source.GetRelationships(), relationshipType)
            .Select(r => _package.GetPart(PackUriHelper.ResolvePartUri(source.Uri, r.TargetUri)));

    /// <summary>
    /// Returns null when the id is unknown, when the target is external, or when the relationship
    /// has a different type. This means an id can only reach a part of the requested type.
    /// </summary>
    public PackagePart? RelatedPartById(PackagePart source, string id, string relationshipType)
    {
        if (!source.RelationshipExists(id))
        {
            return null;
        }
        var relationship = source.GetRelationship(id);
        return relationship.TargetMode == TargetMode.Internal && IsType(relationship, relationshipType)
            ? _package.GetPart(PackUriHelper.ResolvePartUri(source.Uri, relationship.TargetUri))
            : null;
    }

    /// <summary>
    /// DTDs are prohibited and no resolver is set, so a part declaring a DOCTYPE fails to load
    /// instead of expanding entities. Whitespace is preserved so space-only text runs survive for
    /// InnerText.
    /// </summary>
    public static XElement? Root(PackagePart part)
    {
        using var stream = part.GetStream(FileMode.Open, FileAccess.Read);
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        return XDocument.Load(reader, LoadOptions.PreserveWhitespace).Root;
    }

    public void Dispose() => _package.Close();

    private static IEnumerable<PackageRelationship> Relationships(PackageRelationshipCollection relationships, string type) =>
        relationships.Where(r => r.TargetMode == TargetMode.Internal && IsType(r, type));

    /// <summary>
    /// Compares the full type string against both namespace prefixes; anything else, including
    /// other separators, does not match.
    /// </summary>
    private static bool IsType(PackageRelationship relationship, string type) =>
        relationship.RelationshipType == RelationshipsNs + "/" + type ||
        relationship.RelationshipType == StrictRelationshipsNs + "/" + type;
}

internal static class Ooxml
{
    /// <summary>
    /// Each array holds the transitional and the strict namespace for one vocabulary, and Is
    /// accepts membership in either.
    /// </summary>
    private static readonly XNamespace[] Word = [(XNamespace)"http://schemas.openxmlformats.org/wordprocessingml/2006/main", (XNamespace)"http://purl.oclc.org/ooxml/wordprocessingml/main"];
    private static readonly XNamespace[] Sheet = [(XNamespace)"http://schemas.openxmlformats.org/spreadsheetml/2006/main", (XNamespace)"http://purl.oclc.org/ooxml/spreadsheetml/main"];
    private static readonly XNamespace[] Presentation = [(XNamespace)"http://schemas.openxmlformats.org/presentationml/2006/main", (XNamespace)"http://purl.oclc.org/ooxml/presentationml/main"];
    private static readonly XNamespace[] Drawing = [(XNamespace)"http://schemas.openxmlformats.org/drawingml/2006/main", (XNamespace)"http://purl.oclc.org/ooxml/drawingml/main"];
    private static readonly XNamespace[] Relationships = [(XNamespace)"http://schemas.openxmlformats.org/officeDocument/2006/relationships", (XNamespace)"http://purl.oclc.org/ooxml/officeDocument/relationships"];
    /// <summary>
    /// The text of these leaf elements is kept even when it is only whitespace; whitespace-only
    /// text in any other leaf is dropped as formatting.
    /// </summary>
    private static readonly HashSet<string> TextElementNames = new(StringComparer.Ordinal) { "t", "delText", "instrText", "delInstrText", "v", "f" };

    public static bool IsWord(XElement e, string name) => Is(e, Word, name);
    public static bool IsSheet(XElement e, string name) => Is(e, Sheet, name);
    public static bool IsPresentation(XElement e, string name) => Is(e, Presentation, name);
    public static bool IsDrawing(XElement e, string name) => Is(e, Drawing, name);

    public static XElement? WordChild(XElement? e, string name) => e?.Elements().FirstOrDefault(c => IsWord(c, name));
    public static XElement? SheetChild(XElement? e, string name) => e?.Elements().FirstOrDefault(c => IsSheet(c, name));
    public static XElement? PresentationChild(XElement? e, string name) => e?.Elements().FirstOrDefault(c => IsPresentation(c, name));
    public static IEnumerable<XElement> SheetChildren(XElement e, string name) => e.Elements().Where(c => IsSheet(c, name));
    public static IEnumerable<XElement> WordDescendants(XElement e, string name) => e.Descendants().Where(c => IsWord(c, name));
    public static IEnumerable<XElement> SheetDescendants(XElement e, string name) => e.Descendants().Where(c => IsSheet(c, name));
    public static IEnumerable<XElement> PresentationDescendants(XElement e, string name) => e.Descendants().Where(c => IsPresentation(c, name));
    public static IEnumerable<XElement> DrawingDescendants(XElement e, string name) => e.Descendants().Where(c => IsDrawing(c, name));

    /// <summary>
    /// Namespaces are tried in array order and the first attribute present wins. A null element
    /// gives null.
    /// </summary>
    public static string? WordAttribute(XElement? e, string name) => e == null
        ? null
        : Word.Select(ns => e.Attribute(ns + name)?.Value).FirstOrDefault(v => v != null);

    public static string? RelationshipId(XElement e) => Relationships.Select(ns => e.Attribute(ns + "id")?.Value).FirstOrDefault(v => v != null);
    /// <summary>
    /// Joins only the element's direct text nodes, ignoring the text of child elements.
    /// </summary>
    public static string Text(XElement e) => string.Concat(e.Nodes().OfType<XText>().Select(t => t.Value));

    /// <summary>
    /// Walks the element and its descendants in document order and appends text from leaf elements
    /// only. For example, two runs holding "Hi" and " there" give "Hi there", because the
    /// space-only-looking run is a kept t element.
    /// </summary>
    public static string InnerText(XElement element)
    {
        var sb = new StringBuilder();
        foreach (var node in element.DescendantsAndSelf())
        {
            if (node.HasElements)
            {
                continue;
            }
            var text = Text(node);
            if (text.Length > 0 && (TextElementNames.Contains(node.Name.LocalName) || !string.IsNullOrWhiteSpace(text)))
            {
                sb.Append(text);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Both the local name and the namespace must match; a matching name in a foreign namespace is
    /// rejected.
    /// </summary>
    private static bool Is(XElement e, XNamespace[] namespaces, string name) =>
        e.Name.LocalName == name && Array.IndexOf(namespaces, e.Name.Namespace) >= 0;
}

internal sealed class OfficeWorkbook
{
    private readonly OfficePackage _package;
    private readonly PackagePart _workbookPart;
    private readonly Lazy<XElement?> _root;
    /// <summary>
    /// Holds the si entries of the shared-string part, loaded on first use. It is null when the
    /// workbook has no such part.
    /// </summary>
    private readonly Lazy<List<XElement>?> _sharedStrings;

    public static OfficeWorkbook? Open(OfficePackage package) =>
        package.MainPart is null ? null : new OfficeWorkbook(package, package.MainPart);

    private OfficeWorkbook(OfficePackage package, PackagePart workbookPart)
    {
        _package = package;
        _workbookPart = workbookPart;
        // Caches MainRoot, so the root check and parse happen once per workbook object.
        _root = new Lazy<XElement?>(() => package.MainRoot);
        _sharedStrings = new Lazy<List<XElement>?>(() =>
        {
            var part = package.RelatedParts(workbookPart, "sharedStrings").FirstOrDefault();
            var root = part is null ? null : OfficePackage.Root(part);
            return root is null ? null : Ooxml.SheetChildren(root, "si").ToList();
        });
    }

    public XElement? Root => _root.Value;
    /// <summary>
    /// Each worksheet part is parsed only when the sequence reaches it; enumerating twice parses
    /// again.
    /// </summary>
    public IEnumerable<XElement?> WorksheetRoots() => _package.RelatedParts(_workbookPart, "worksheet").Select(OfficePackage.Root);
    public XElement? WorksheetRootById(string id) => _package.RelatedPartById(_workbookPart, id, "worksheet") is { } part ? OfficePackage.Root(part) : null;

    /// <summary>
    /// A missing v child yields an empty string. When t="s" and the value is an index into the
    /// shared-string list, the string's inner text is returned. For example, "2" gives the third si
    /// entry, while an out-of-range or non-numeric value is returned as it stands.
    /// </summary>
    public string CellValue(XElement cell)
    {
        var value = Ooxml.Text(Ooxml.SheetChild(cell, "v") ?? new XElement("v"));
        if (cell.Attribute("t")?.Value == "s" && _sharedStrings.Value is { } strings && int.TryParse(value, out var index) && index >= 0 && index < strings.Count)
        {
            value = Ooxml.InnerText(strings[index]);
        }
        return value;
    }
}
