using System.IO.Compression;
using System.Text;
using SkiaSharp;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace FileServerLib.Tests.Services;

[Collection("svc")]
public class IndexAndPreviewTests
{
    private readonly SvcServer _s;
    public IndexAndPreviewTests(SvcServer s) => _s = s;

    internal static byte[] Pdf(string text)
    {
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4);
        page.AddText(text, 14, new UglyToad.PdfPig.Core.PdfPoint(50, 700), builder.AddStandard14Font(Standard14Font.Helvetica));
        return builder.Build();
    }

    internal static byte[] Docx(string text)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            void Add(string name, string xml)
            {
                using var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                w.Write(xml);
            }
            Add("[Content_Types].xml", "<?xml version=\"1.0\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
            Add("_rels/.rels", "<?xml version=\"1.0\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
            Add("word/document.xml", $"<?xml version=\"1.0\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>{text}</w:t></w:r></w:p></w:body></w:document>");
        }
        return ms.ToArray();
    }

    /// <summary>A plain square, or with <paramref name="gradient"/> a diagonal gradient from the colour to black.</summary>
    internal static byte[] Png(SKColor color, int size = 64, bool gradient = false)
    {
        using var bmp = new SKBitmap(size, size);
        using (var canvas = new SKCanvas(bmp))
        {
            canvas.Clear(color);
            if (gradient)
                using (var paint = new SKPaint { Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(size, size * 0.3f), [color, SKColors.Black], SKShaderTileMode.Clamp) })
                    canvas.DrawRect(0, 0, size, size, paint);
        }
        using var data = bmp.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    private async Task<string> Search(string term)
        => (await _s.PostJson("/api/fulltext/search", new { searchTerm = term, path = "/fts" }))["data"]!.ToJsonString();

    [Fact]
    public async Task FullTextIndexFindsTextPdfAndWord()
    {
        await _s.PostJson("/api/createfolder?path=/&name=fts", new { });
        await _s.UploadAsync("/fts", "notes.txt", Encoding.UTF8.GetBytes("the marmalade recipe"));
        await _s.UploadAsync("/fts", "paper.pdf", Pdf("zeppelin flight plan"));
        await _s.UploadAsync("/fts", "letter.docx", Docx("quokka sightings report"));

        foreach (var (term, file) in new[] { ("marmalade", "notes.txt"), ("zeppelin", "paper.pdf"), ("quokka", "letter.docx") })
        {
            var hits = await SvcServer.Until(() => Search(term), h => h.Contains(file));
            Assert.Contains(file, hits);
        }
        Assert.DoesNotContain("notes.txt", await Search("zeppelin"));
    }

    [Fact]
    public async Task PreviewsForImagesPdfsAndVideos()
    {
        _s.Put("/thumbs/red.png", Png(SKColors.Red, 400));
        var res = await _s.Admin.GetAsync("/api/preview/thumbnail?path=" + Uri.EscapeDataString("/thumbs/red.png"));
        using (var thumb = SKBitmap.Decode(await res.Content.ReadAsByteArrayAsync()))
            Assert.True(thumb.Width is > 0 and < 400, "thumbnail width " + thumb.Width);

        _s.Put("/thumbs/doc.pdf", Pdf("thumbnail page"));
        var pdf = (await _s.Get("/api/document/preview?path=" + Uri.EscapeDataString("/thumbs/doc.pdf")))["preview"]!;
        Assert.Equal(1, pdf["pageCount"]!.GetValue<int>());
        Assert.Contains("thumbnail page", pdf["previewText"]!.GetValue<string>());

        var ffmpeg = new[] { "/usr/bin/ffmpeg", "/usr/local/bin/ffmpeg" }.FirstOrDefault(System.IO.File.Exists);
        if (ffmpeg == null) return; // .ci/run installs Debian's ffmpeg; without it the video case is not reachable
        var video = Path.Combine(_s.Root, "thumbs", "clip.mp4");
        using (var p = System.Diagnostics.Process.Start(ffmpeg, $"-y -loglevel error -f lavfi -i testsrc=size=160x120:rate=5 -t 2 -pix_fmt yuv420p \"{video}\""))
            p!.WaitForExit(30000);
        var v = await _s.Admin.GetAsync("/api/preview/thumbnail?path=" + Uri.EscapeDataString("/thumbs/clip.mp4"));
        Assert.Equal("image/jpeg", v.Content.Headers.ContentType?.MediaType);
        Assert.NotNull(SKBitmap.Decode(await v.Content.ReadAsByteArrayAsync()));
    }

    [Fact]
    public async Task TextPreviewOfBareNamedFile()
    {
        _s.Put("/bare/README", "first line\nsecond line");
        var preview = await _s.Get("/api/preview/text?path=" + Uri.EscapeDataString("/bare/README"));
        Assert.Contains("second line", preview.ToJsonString());
    }
}
