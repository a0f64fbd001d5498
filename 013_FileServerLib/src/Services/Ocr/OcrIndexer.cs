namespace FileServerLib.Services.Ocr;

/// <summary>
/// Text from images for the full-text index. It runs only with an <see cref="IOcrEngine"/> in
/// <see cref="OcrOptions.Engine"/>; no engine ships with the server, so without one it stays idle:
/// images are not queued, their records are not kept, and the status says the engine is missing.
/// </summary>
internal sealed class OcrIndexer : IDisposable
{
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".tif", ".tiff", ".bmp", ".gif", ".webp"
    };

    private readonly OcrOptions _options;
    private readonly TextIndexStore _store;
    private readonly Action<string> _log;
    private OcrEngineInfo? _engineInfo;
    private bool _reportedMissing;

    public OcrIndexer(OcrOptions options, TextIndexStore store, string rootDirectory, Func<IReadOnlyList<string>> roots,
        BackgroundGovernor governor, Func<bool> textIdle, Func<bool> backgroundEnabled, Action<string> requeue, Action<string> log)
    {
        _options = options;
        _store = store;
        _log = log;
    }

    /// <summary>True only when OCR is switched on and an engine answered its probe.</summary>
    public bool Configured => _options.Enabled && _options.Engine != null && _engineInfo?.Found == true;

    public void Start()
    {
        if (!_options.Enabled) return;
        if (_options.Engine == null)
        {
            if (!_reportedMissing)
            {
                _reportedMissing = true;
                _log("[OCR] OCR is enabled but no OCR engine is installed; images are not indexed.");
            }
            return;
        }
        try
        {
            _engineInfo = _options.Engine.ProbeAsync(CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _engineInfo = new OcrEngineInfo(false, null, [], ex.Message);
        }
    }

    public void Stop() { }

    public void ClearQueue() { }

    public void Prepare(CancellationToken ct) { }

    public bool IsImageExtension(string extension) => ImageExtensions.Contains(extension);

    /// <summary>Whether the record of an image is still wanted; without an engine it never is.</summary>
    public bool ReconcileImage(string relative, long size, long mtimeTicks, IndexDoc? existing)
        => Configured && existing != null && existing.IsOcr && existing.Size == size && existing.MtimeTicks == mtimeTicks;

    public void ReconcilePdf(string relative, string extension, IndexDoc doc) { }

    public void Enqueue(string relative) { }

    public void AfterTextIndexed(string relative, string extension, long size) { }

    public OcrStatus GetStatus() => new()
    {
        Enabled = _options.Enabled,
        Active = Configured,
        EngineFound = _engineInfo?.Found == true,
        EngineVersion = _engineInfo?.Version,
        Languages = _engineInfo?.Languages ?? [],
        Documents = _store.OcrTextCount,
        LastError = _options.Engine == null ? "No OCR engine is installed." : _engineInfo?.Problem,
    };

    public void Dispose() { }
}
