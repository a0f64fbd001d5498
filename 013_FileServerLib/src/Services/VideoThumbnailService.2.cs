using SkiaSharp;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

namespace FileServerLib.Services;

/// <summary>
/// Generates thumbnails for video files by extracting embedded images.
/// Three strategies, in priority order:
/// 1. MP4/MOV: scan the `covr` atom inside `moov/udta/meta/ilst` for a JPEG/PNG.
/// 2. Any container: scan for the first JPEG block (FF D8 FF ... FF D9) larger
///    than 1 KB, since many files embed poster frames as JPEG data.
/// 3. Non-MP4/MOV data only: decode the data directly as an image.
/// </summary>
public static class VideoThumbnailService
{
    /// <summary>
    /// Generates a high-quality thumbnail from an image stream.
    /// Decodes EXIF, honours orientation, and resamples with Mitchell cubic filter.
    /// </summary>
    public static byte[]? GenerateImageThumbnail(Stream imageStream, int maxWidth = 800, int maxHeight = 800, int quality = 85)
    {
        try
        {
            // The stream is rewound when it can seek, because callers may have read from it
            // already. A stream that cannot seek is read from its current position.
            if (imageStream.CanSeek)
                imageStream.Position = 0;
            using var ms = new MemoryStream();
            imageStream.CopyTo(ms);
            return GenerateImageThumbnail(ms.ToArray(), maxWidth, maxHeight, quality);
        }
        catch { return null; }
    }

    /// <summary>
    /// Generates a high-quality thumbnail from image bytes.
    /// Decodes EXIF, honours orientation, and resamples with Mitchell cubic filter.
    /// </summary>
    public static byte[]? GenerateImageThumbnail(byte[] imageData, int maxWidth = 800, int maxHeight = 800, int quality = 85)
    {
        try
        {
            using var ms = new SKMemoryStream(imageData);
            using var codec = SKCodec.Create(ms);
            // Only the encoded origin is read from EXIF; a missing codec means no rotation.
            var origin = codec?.EncodedOrigin ?? SKEncodedOrigin.Default;

            using var originalBitmap = codec != null
                ? SKBitmap.Decode(codec)
                : SKBitmap.Decode(imageData);

            if (originalBitmap == null || originalBitmap.Width <= 0 || originalBitmap.Height <= 0)
                return null;

            // Both Default and TopLeft mean the pixels are already upright.
            bool needsOrientation = origin != SKEncodedOrigin.Default && origin != SKEncodedOrigin.TopLeft;
            using var rotated = needsOrientation ? ApplyExifOrientation(originalBitmap, origin) : null;
            var working = rotated ?? originalBitmap;

            var scale = Math.Min((float)maxWidth / working.Width, (float)maxHeight / working.Height);
            // The scale is capped at 1 so images are never enlarged. A 4000x3000 image with an 800
            // limit scales by 0.2 to 800x600.
            scale = Math.Min(scale, 1f);
            // The size is clamped to at least 1 pixel, so extreme aspect ratios still give a valid
            // size.
            var width = Math.Max(1, (int)Math.Round(working.Width * scale));
            var height = Math.Max(1, (int)Math.Round(working.Height * scale));

            using var resized = working.Resize(new SKImageInfo(width, height), new SKSamplingOptions(SKCubicResampler.Mitchell));
            if (resized == null)
                return null;

            using var image = SKImage.FromBitmap(resized);
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, quality);
            return data?.ToArray();
        }
        catch { return null; }
    }

    /// <summary>
    /// Applies EXIF orientation (0x112) so that portrait photos are not squished.
    /// </summary>
    private static SKBitmap ApplyExifOrientation(SKBitmap source, SKEncodedOrigin origin)
    {
        var transpose = origin == SKEncodedOrigin.LeftTop || origin == SKEncodedOrigin.RightTop
                     || origin == SKEncodedOrigin.RightBottom || origin == SKEncodedOrigin.LeftBottom;
        // The four 90-degree origins swap width and height, so a 4000x3000 portrait becomes
        // 3000x4000.
        var width = transpose ? source.Height : source.Width;
        var height = transpose ? source.Width : source.Height;

        var result = new SKBitmap(width, height, false);
        using var canvas = new SKCanvas(result);
        canvas.Clear(SKColors.Transparent);
        // Transforms are applied around the centre: first move to the centre of the result, then
        // rotate or flip, then move back by half the source size.
        canvas.Translate(width / 2f, height / 2f);
        switch (origin)
        {
            case SKEncodedOrigin.TopRight:
                canvas.Scale(-1, 1);
                break;
            case SKEncodedOrigin.BottomRight:
                canvas.RotateDegrees(180);
                break;
            case SKEncodedOrigin.BottomLeft:
                canvas.Scale(1, -1);
                break;
            case SKEncodedOrigin.LeftTop:
                canvas.RotateDegrees(90);
                canvas.Scale(-1, 1);
                break;
            case SKEncodedOrigin.RightTop:
                canvas.RotateDegrees(90);
                break;
            case SKEncodedOrigin.RightBottom:
                canvas.RotateDegrees(270);
                canvas.Scale(-1, 1);
                break;
            case SKEncodedOrigin.LeftBottom:
                canvas.RotateDegrees(270);
                break;
        }
        canvas.Translate(-source.Width / 2f, -source.Height / 2f);
        canvas.DrawBitmap(source, 0, 0);
        return result;
    }

    public static byte[]? ExtractThumbnail(byte[] data, int maxSize = 600)
    {
        // Tier 1: try MP4/MOV cover atom first
        var cover = TryExtractMp4CoverArt(data);
        if (cover != null)
        {
            var resized = ResizeJpeg(cover, maxSize);
            // If a cover is found but cannot be decoded, the next strategy is tried instead of
            // failing.
            if (resized != null) return resized;
        }

        // Tier 2: generic JPEG scan (catches files with embedded poster frames)
        var jfif = TryExtractFirstJpeg(data);
        if (jfif != null)
        {
            var resized = ResizeJpeg(jfif, maxSize);
            if (resized != null) return resized;
        }

        // Tier 3: decode directly as an image (only for non-MP4/MOV)
        if (!IsMp4OrMov(data))
        {
            // MP4/MOV data is kept out of this step because decoding the container as an image
            // would fail.
            var thumb = DecodeWithMagick(data, maxSize);
            if (thumb != null) return thumb;
        }

        return null;
    }

    private static bool IsMp4OrMov(byte[] data)
    {
        if (data == null || data.Length < 12) return false;
        // This checks that bytes 4 to 7 are "ftyp", the first box type in ISO base media files.
        // Files without it count as not MP4.
        return data[4] == (byte)'f' && data[5] == (byte)'t' && data[6] == (byte)'y' && data[7] == (byte)'p';
    }

    // Walk MP4 top-level boxes looking for `moov`, then within
    // moov > udta > meta > ilst > covr extract the first image data atom.
    private static byte[]? TryExtractMp4CoverArt(byte[] data)
    {
        try
        {
            int pos = 0;
            while (pos + 8 <= data.Length)
            {
                var (size, type) = ReadBox(data, pos);
                // A size below 8 or a box that runs past the buffer ends the walk. This protects
                // against loops and against files cut short by a read limit.
                if (size < 8 || pos + size > data.Length)
                    break;

                if (type == "moov" || type == "udta" || type == "meta" || type == "ilst")
                {
                    // For meta there are 4 extra version/flags bytes before the children.
                    int extra = type == "meta" ? 4 : 0;
                    var result = FindCovr(data, pos + 8 + extra, pos + size);
                    if (result != null) return result;
                }

                pos += size;
            }
        }
        catch { }
        return null;
    }

    private static byte[]? FindCovr(byte[] data, int start, int end)
    {
        int pos = start;
        while (pos + 8 <= end && pos + 8 <= data.Length)
        {
            var (size, type) = ReadBox(data, pos);
            if (size < 8 || pos + size > data.Length) break;

            if (type == "covr")
            {
                return ExtractDataAtom(data, pos + 8, pos + size);
            }

            if (type == "udta" || type == "meta" || type == "ilst")
            {
                int extra = type == "meta" ? 4 : 0;
                var res = FindCovr(data, pos + 8 + extra, pos + size);
                if (res != null) return res;
            }

            pos += size;
        }
        return null;
    }

    private static byte[]? ExtractDataAtom(byte[] data, int start, int end)
    {
        int pos = start;
        while (pos + 8 <= end && pos + 8 <= data.Length)
        {
            var (size, type) = ReadBox(data, pos);
            // A data atom needs at least 16 bytes: 8 for the header plus 8 for type and locale. A
            // smaller box stops the scan.
            if (size < 16 || pos + size > data.Length) break;

            if (type == "data")
            {
                int dataPos = pos + 8 + 8; // skip box header, then type indicator and locale
                int len = size - 16;
                if (len > 0 && dataPos + len <= data.Length)
                    return data[dataPos..(dataPos + len)];
            }

            pos += size;
        }
        return null;
    }

    private static (int size, string type) ReadBox(byte[] data, int pos)
    {
        int size = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
        string type = Encoding.ASCII.GetString(data, pos + 4, 4).TrimEnd('\0');
        if (size == 1 && pos + 16 <= data.Length)
        {
            long fullSize = ((long)data[pos + 8] << 56) | ((long)data[pos + 9] << 48) |
                            ((long)data[pos + 10] << 40) | ((long)data[pos + 11] << 32) |
                            ((long)data[pos + 12] << 24) | ((long)data[pos + 13] << 16) |
                            ((long)data[pos + 14] << 8) | data[pos + 15];
            // 64-bit sizes are clamped to int.MaxValue, and the caller then stops at the bounds
            // check.
            size = fullSize > int.MaxValue ? int.MaxValue : (int)fullSize;
        }
        // Size 0 means the box runs to the end of the buffer.
        if (size == 0) size = data.Length - pos;
        return (size, type);
    }

    // Find the first JPEG block in the data (FF D8 FF ... FF D9)
    // that is larger than 1 KB.
    private static byte[]? TryExtractFirstJpeg(byte[] data)
    {
        int searchLimit = data.Length;
        for (int i = 0; i < searchLimit - 3; i++)
        {
            if (data[i] == 0xFF && data[i + 1] == 0xD8 && data[i + 2] == 0xFF)
            {
                // Found JPEG SOI. Find JPEG EOI (FF D9).
                int end = 0;
                // EOI is the first FF D9 after SOI, so a JPEG with an embedded thumbnail is cut at
                // the end of that inner thumbnail.
                for (int j = i + 2; j < data.Length - 1; j++)
                {
                    if (data[j] == 0xFF && data[j + 1] == 0xD9)
                    {
                        end = j + 2;
                        break;
                    }
                }
                // With no EOI anywhere further on, no later SOI can end either, so the scan stops.
                if (end <= 0) break;

                int length = end - i;
                if (length > 1024) // Reject tiny icons
                {
                    return data[i..(i + length)];
                }
                // Scanning resumes after a block that is too small; the loop's i++ moves past its
                // EOI.
                i = end - 1;
            }
        }
        return null;
    }

    /// <summary>
    /// Scans camera RAW (CR2/NEF/ARW/DNG), iPhone HEIC/MOV and Android DNG for a
    /// preview JPEG by looking for JPEG SOI+EOI blocks of at least 8 KB.
    /// Picks the largest block found (usually the camera-generated preview).
    /// </summary>
    public static byte[]? TryExtractExifThumbnail(byte[] imgData)
    {
        try
        {
            byte[]? best = null;
            int pos = 0;
            int end = imgData.Length;

            while (pos < end - 3)
            {
                if (imgData[pos] == 0xFF && imgData[pos + 1] == 0xD8 && imgData[pos + 2] == 0xFF)
                {
                    // The EOI search covers at most 30,000,000 bytes from each SOI, which limits
                    // the cost of an SOI that never ends.
                    var searchEnd = Math.Min(end - 1, pos + 30000000);
                    int eoiIndex = -1;
                    for (int j = pos + 2; j < searchEnd; j++)
                    {
                        if (imgData[j] == 0xFF && imgData[j + 1] == 0xD9)
                        {
                            eoiIndex = j + 2;
                            break;
                        }
                    }
                    if (eoiIndex > 0)
                    {
                        var size = eoiIndex - pos;
                        if (size >= 8192)
                        {
                            if (best == null || size > best.Length)
                                best = imgData[pos..eoiIndex];
                        }
                        pos = eoiIndex;
                    }
                    else
                    {
                        // With no EOI found, the scan moves forward one byte and tries the next
                        // SOI.
                        pos++;
                    }
                }
                else
                {
                    pos++;
                }
            }

            return best;
        }
        catch { return null; }
    }

    /// <summary>
    /// Decodes image bytes into a JPEG thumbnail.
    /// </summary>
    public static byte[]? DecodeWithMagick(byte[] imgData, int maxSize = 800)
    {
        try
        {
            using var ms = new MemoryStream(imgData, false);
            return GenerateImageThumbnail(ms, maxSize, maxSize, quality: 85);
        }
        catch { return null; }
    }

    /// <summary>
    /// File path version of DecodeWithMagick.
    /// </summary>
    public static byte[]? DecodeWithMagickFile(string filePath, int maxSize = 800)
    {
        try
        {
            using var fs = File.OpenRead(filePath);
            return GenerateImageThumbnail(fs, maxSize, maxSize, quality: 85);
        }
        catch { return null; }
    }

    /// <summary>
    /// Extracts a thumbnail from a video file via its path, falling back to
    /// decoding the file as an image.
    /// </summary>
    public static async Task<byte[]?> ExtractThumbnailFromFileAsync(string filePath, int maxSize = 600, int maxScanBytes = 32_000_000)
    {
        try
        {
            var fileSize = new FileInfo(filePath).Length;
            // The read is capped at maxScanBytes, so cover or preview data past 32 MB is not seen
            // and box sizes may run past the buffer.
            var bytesToRead = (int)Math.Min(fileSize, maxScanBytes);
            if (bytesToRead > 0)
            {
                var buffer = new byte[bytesToRead];
                await using var fs = File.OpenRead(filePath);
                int read = 0;
                while (read < bytesToRead)
                {
                    var n = await fs.ReadAsync(buffer.AsMemory(read, bytesToRead - read));
                    if (n == 0) break;
                    read += n;
                }
                if (read > 0)
                {
                    if (read != buffer.Length) Array.Resize(ref buffer, read);
                    var thumb = ExtractThumbnail(buffer, maxSize);
                    if (thumb != null) return thumb;
                }
            }
        }
        catch { }

        // This is reached when extraction finds nothing or reading fails, and it decodes the whole
        // file as an image.
        return DecodeWithMagickFile(filePath, maxSize);
    }

    /// <summary>
    /// Resizes an image so that it fits within maxSize on both dimensions.
    /// </summary>
    public static byte[]? ResizeJpegPublic(byte[] imgData, int maxSize) => ResizeJpeg(imgData, maxSize);

    private static byte[]? ResizeJpeg(byte[] imgData, int maxSize)
    {
        try
        {
            using var ms = new MemoryStream(imgData, false);
            // Quality here is 82, lower than the 85 used when decoding directly.
            return GenerateImageThumbnail(ms, maxSize, maxSize, 82);
        }
        catch { return null; }
    }
}
