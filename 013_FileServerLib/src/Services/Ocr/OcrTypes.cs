using FileServerLib.Models;

namespace FileServerLib.Services.Ocr;

/// <summary>What an engine probe found.</summary>
public sealed record OcrEngineInfo(bool Found, string? Version, IReadOnlyList<string> Languages, string? Problem = null);

/// <summary>Text recognised in one image.</summary>
public sealed record OcrResult(string Text, double? Confidence = null);

/// <summary>OCR settings taken from the server config.</summary>
public sealed class OcrOptions
{
    public bool Enabled { get; init; }
    /// <summary>The recogniser; null when none is installed, and OCR then stays idle.</summary>
    public IOcrEngine? Engine { get; init; }

    public static OcrOptions From(FileServerConfig config) => new() { Enabled = config.OcrEnabled };
}

/// <summary>OCR part of the index status.</summary>
public sealed class OcrStatus
{
    public static OcrStatus Off { get; } = new();

    public bool Enabled { get; init; }
    public bool Active { get; init; }
    public bool EngineFound { get; init; }
    public string? EngineVersion { get; init; }
    public bool PdfRenderFound { get; init; }
    public IReadOnlyList<string> Languages { get; init; } = [];
    public int Queued { get; init; }
    public bool Running { get; init; }
    public long Done { get; init; }
    public long NoText { get; init; }
    public long Failed { get; init; }
    public int Documents { get; init; }
    public string? LastError { get; init; }
}
