/*
 * Async contract for an OCR backend: one call reports information about the engine, the other
 * recognizes the image at a given file path.
 */
using System.Threading;
using System.Threading.Tasks;

namespace FileServerLib.Services.Ocr;

/// <summary>
/// OCR backend seam.
/// </summary>
public interface IOcrEngine
{
    Task<OcrEngineInfo> ProbeAsync(CancellationToken cancellationToken);

    Task<OcrResult> RecognizeAsync(string imagePath, CancellationToken cancellationToken);
}
