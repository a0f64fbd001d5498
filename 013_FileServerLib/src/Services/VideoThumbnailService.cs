/*
 * Turns image bytes, and the embedded pictures inside video or container files, into JPEG
 * thumbnails that fit a size bound. For plain images, SkiaSharp decodes the data, applies the EXIF
 * orientation, scales it down and re-encodes it. For other data, ExtractThumbnail tries three
 * sources in turn: MP4 cover art found by walking the box tree, then the first embedded JPEG found
 * by its marker bytes, then a full decode for data without an ftyp header. Every candidate goes
 * through GenerateImageThumbnail, so all output is re-encoded JPEG. Failures return null rather
 * than throwing.
 */
using SkiaSharp;

namespace FileServerLib.Services;

public static class VideoThumbnailService
{
    public static byte[]? GenerateImageThumbnail(Stream imageStream, int maxWidth = 800, int maxHeight = 800, int quality = 85)
    {
        try
        {
            // Rewinds so a stream that was already read still decodes from its start; a
            // non-seekable stream is copied from its current position.
            if (imageStream.CanSeek) imageStream.Position = 0;
            using var ms = new MemoryStream();
            imageStream.CopyTo(ms);
            return GenerateImageThumbnail(ms.ToArray(), maxWidth, maxHeight, quality);
        }
        catch { return null; }
    }

    public static byte[]? GenerateImageThumbnail(byte[] imageData, int maxWidth = 800, int maxHeight = 800, int quality = 85)
    {
        // When SkiaSupport reports Skia unusable, the method returns null without touching the
        // data.
        if (!SkiaSupport.IsUsable) return null;
        try
        {
        using var s = new SKMemoryStream(imageData);
        using SKCodec? codec = SKCodec.Create(s);
        // The origin is read from the codec before decoding; without a codec it stays Default, so
        // no reorientation happens.
        SKEncodedOrigin origin = codec?.EncodedOrigin ?? SKEncodedOrigin.Default;
            if (codec != null)
        {
            // The product is computed in long to avoid int overflow. For example, 20000 × 10000 is
            // 200,000,000, which is over the cap, so the image is refused before a full bitmap is
            // allocated.
            long total = (long)codec.Info.Width * codec.Info.Height;
            if (total > 150_000_000L) return null;
        }

        using SKBitmap? decoded = codec != null
            ? SKBitmap.Decode(codec)
            : SKBitmap.Decode(imageData);
        if (decoded == null || decoded.Width <= 0 || decoded.Height <= 0) return null;

        // Default and TopLeft are both treated as upright, so only the other origins pay for the
        // extra bitmap copy.
        bool needsOrient = origin != SKEncodedOrigin.Default && origin != SKEncodedOrigin.TopLeft;
        SKBitmap? oriented = needsOrient ? ApplyExifOrientation(decoded, origin) : null;
        // decoded is released by its using, and oriented is released in the finally below, so each
        // bitmap is freed exactly once.
        SKBitmap source = oriented ?? decoded;

        try
        {
            // Uses one factor for both axes so the aspect ratio is kept. For example, 4000×3000
            // with bounds of 800 gives min(0.2, 0.2667) = 0.2, which yields 800×600.
            float scale = Math.Min((float)maxWidth / source.Width, (float)maxHeight / source.Height);
            // Small images are never enlarged.
            if (scale > 1f) scale = 1f;

            // Max(1) stops a thin image from rounding to zero. For example, a height of 5 at scale
            // 0.08 is 0.4, which rounds to 0 and is raised to 1.
            int dw = Math.Max(1, (int)Math.Round(source.Width  * scale));
            int dh = Math.Max(1, (int)Math.Round(source.Height * scale));

            using SKBitmap? resized = source.Resize(new SKImageInfo(dw, dh), new SKSamplingOptions(SKCubicResampler.Mitchell));
            if (resized == null) return null;

            using SKImage image = SKImage.FromBitmap(resized);
            using SKData outData = image.Encode(SKEncodedImageFormat.Jpeg, quality);
            // A failed encode yields null rather than an empty array.
            return outData?.ToArray();
        }
        finally
        {
            oriented?.Dispose();
        }
        }
        catch
        {
            // Any decoding, resizing or encoding exception is turned into a null result.
            return null;
        }
    }

    /// <summary>
    /// Returns a new bitmap that the caller must dispose. The source is drawn onto it through a
    /// canvas transform set up around the centre.
    /// </summary>
    private static SKBitmap ApplyExifOrientation(SKBitmap source, SKEncodedOrigin origin)
    {
        // The enum range from LeftTop to LeftBottom holds the four origins that turn the picture a
        // quarter turn, so width and height trade places.
        bool swapDims = origin is >= SKEncodedOrigin.LeftTop and <= SKEncodedOrigin.LeftBottom;
        int outW = swapDims ? source.Height : source.Width;
        int outH = swapDims ? source.Width  : source.Height;

        var result = new SKBitmap(outW, outH, isOpaque: false);
        using var canvas = new SKCanvas(result);

        canvas.Clear(SKColors.Transparent);
        // The canvas moves to the output centre, the rotate or mirror is applied there, and then
        // it moves back by half the source size. This lands the source centre on the output centre
        // even when the dimensions are swapped.
        canvas.Translate(outW / 2f, outH / 2f);

        // Mirrored origins use a negative Scale, and turned ones use RotateDegrees; the transposed
        // cases combine both. Any other origin falls through and draws the source unchanged.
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

    /// <summary>
    /// The order matters: explicit cover art is tried first, then any embedded JPEG, and only then
    /// a full decode. A candidate that fails to resize lets the next source be tried.
    /// </summary>
    public static byte[]? ExtractThumbnail(byte[] data, int maxSize = 600)
    {
        byte[]? covr = TryExtractMp4CoverArt(data);
        if (covr != null)
        {
            byte[]? resized = ResizeJpeg(covr, maxSize);
            if (resized != null) return resized;
        }

        byte[]? embedded = TryExtractFirstJpeg(data);
        if (embedded != null)
        {
            byte[]? resized = ResizeJpeg(embedded, maxSize);
            if (resized != null) return resized;
        }

        // The full decode is skipped for data whose first box is ftyp, so only data without that
        // header reaches it.
        if (!IsMp4OrMov(data))
        {
            byte[]? raw = DecodeWithMagick(data, maxSize);
            if (raw != null) return raw;
        }

        return null;
    }

    private static bool IsMp4OrMov(byte[] data)
    {
        if (data == null || data.Length < 12) return false;
        // In an ISO box file, bytes 0–3 hold the first box's size and bytes 4–7 hold its type.
        return data[4] == 'f' && data[5] == 't' && data[6] == 'y' && data[7] == 'p';
    }

    /// <summary>
    /// Walks the top-level boxes and descends into the metadata containers. Any parsing exception
    /// just means no cover art.
    /// </summary>
    private static byte[]? TryExtractMp4CoverArt(byte[] data)
    {
        try
        {
            int offset = 0;
            while (offset + 8 <= data.Length)
            {
                var (boxSize, boxType) = ReadBox(data, offset);
                // A size under 8 would never advance the offset, and an oversized box would read
                // past the buffer, so the walk stops.
                if (boxSize < 8 || offset + boxSize > data.Length) break;

                if (boxType == "moov" || boxType == "udta" || boxType == "meta" || boxType == "ilst")
                {
                    // meta carries 4 bytes of version and flags before its child boxes, so those
                    // are skipped.
                    int extra = boxType == "meta" ? 4 : 0;
                    byte[]? found = FindCovr(data, offset + 8 + extra, offset + boxSize);
                    if (found != null) return found;
                }

                offset += boxSize;
            }
        }
        catch { }

        return null;
    }

    private static byte[]? FindCovr(byte[] data, int start, int end)
    {
        int offset = start;
        // The search is bounded by both the parent box's end and the buffer, so a child cannot
        // claim bytes beyond either.
        while (offset + 8 <= end && offset + 8 <= data.Length)
        {
            var (boxSize, boxType) = ReadBox(data, offset);
            if (boxSize < 8 || offset + boxSize > data.Length) break;

            // The first covr met wins, and its data child supplies the image bytes.
            if (boxType == "covr")
                return ExtractDataAtom(data, offset + 8, offset + boxSize);

            if (boxType == "udta" || boxType == "meta" || boxType == "ilst")
            {
                int extra = boxType == "meta" ? 4 : 0;
                byte[]? found = FindCovr(data, offset + 8 + extra, offset + boxSize);
                if (found != null) return found;
            }

            offset += boxSize;
        }

        return null;
    }

    private static byte[]? ExtractDataAtom(byte[] data, int start, int end)
    {
        int offset = start;
        while (offset + 8 <= end && offset + 8 <= data.Length)
        {
            var (boxSize, boxType) = ReadBox(data, offset);
            // A data box needs its 8-byte header plus 8 more bytes before any payload, so anything
            // under 16 ends the search.
            if (boxSize < 16 || offset + boxSize > data.Length) break;

            if (boxType == "data")
            {
                int dataStart = offset + 8 + 8;
                // For example, a 40-byte data box at offset 100 yields the 24 bytes starting at
                // 116.
                int dataLen   = boxSize - 16;
                if (dataLen > 0 && dataStart + dataLen <= data.Length)
                    return data[dataStart..(dataStart + dataLen)];
            }

            offset += boxSize;
        }

        return null;
    }

    private static (int size, string type) ReadBox(byte[] data, int pos)
    {
        // This reads a big-endian 32-bit size. A leading byte of 0x80 or more gives a negative
        // value, which callers reject through their size check.
        int size = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
        string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4).TrimEnd('\0');

        // A size of 1 means a 64-bit size follows the type. Values past int.MaxValue are clamped,
        // and callers then reject them as longer than the buffer.
        if (size == 1 && pos + 16 <= data.Length)
        {
            long ext = ((long)data[pos + 8] << 56) | ((long)data[pos + 9] << 48) |
                       ((long)data[pos + 10] << 40) | ((long)data[pos + 11] << 32) |
                       ((long)data[pos + 12] << 24) | ((long)data[pos + 13] << 16) |
                       ((long)data[pos + 14] << 8) | data[pos + 15];
            size = ext > int.MaxValue ? int.MaxValue : (int)ext;
        }

        // A size of 0 means the box runs to the end of the data.
        if (size == 0) size = data.Length - pos;

        return (size, type);
    }

    /// <summary>
    /// Looks for the SOI bytes FF D8 FF and pairs them with the first FF D9 after them.
    /// </summary>
    private static byte[]? TryExtractFirstJpeg(byte[] data)
    {
        int total = data.Length;
        for (int i = 0; i < total - 3; i++)
        {
            if (data[i] == 0xFF && data[i + 1] == 0xD8 && data[i + 2] == 0xFF)
            {
                for (int j = i + 2; j < data.Length - 1; j++)
                {
                    if (data[j] == 0xFF && data[j + 1] == 0xD9)
                    {
                        int len = j + 2 - i;
                        // Pieces of 1024 bytes or fewer are dropped, and the outer loop tries the
                        // next start byte.
                        if (len > 1024)
                        {
                            return data[i..(i + len)];
                        }

                        break;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the largest JPEG piece of at least 8192 bytes found anywhere in the buffer, or null.
    /// </summary>
    public static byte[]? TryExtractExifThumbnail(byte[] imgData)
    {
        try
        {
            byte[]? bestThumb = null;
            int pos = 0;
            int totalLen = imgData.Length;

            while (pos < totalLen - 3)
            {
                if (imgData[pos] != 0xFF || imgData[pos + 1] != 0xD8 || imgData[pos + 2] != 0xFF)
                {
                    pos++;
                    continue;
                }

                // The search for the end marker is capped at 30,000,000 bytes past the start,
                // which bounds the work for one start marker.
                int scanLimit = Math.Min(totalLen - 1, pos + 30000000);
                int endOfJpg = -1;

                for (int scan = pos + 2; scan < scanLimit; scan++)
                {
                    if (imgData[scan] == 0xFF && imgData[scan + 1] == 0xD9)
                    {
                        endOfJpg = scan + 2;
                        break;
                    }
                }

                if (endOfJpg > 0)
                {
                    int thumbLen = endOfJpg - pos;
                    if (thumbLen >= 8192)
                    {
                        if (bestThumb == null || thumbLen > bestThumb.Length)
                            bestThumb = imgData[pos..endOfJpg];
                    }

                    // Scanning resumes after the accepted end, so markers inside that piece are
                    // not tried again as new starts.
                    pos = endOfJpg;
                }
                else
                {
                    // With no end marker in reach, only this start is abandoned and the scan moves
                    // on one byte.
                    pos++;
                }
            }

            return bestThumb;
        }
        catch
        {
            return null;
        }
    }

    public static byte[]? DecodeWithMagick(byte[] imgData, int maxSize = 800)
    {
        try
        {
            using MemoryStream ms = new(imgData, writable: false);
            // The same maxSize is used for both bounds, so the result fits a square.
            return GenerateImageThumbnail(ms, maxSize, maxSize);
        }
        catch
        {
            return null;
        }
    }

    public static byte[]? DecodeWithMagickFile(string filePath, int maxSize = 800)
    {
        try
        {
            using FileStream fs = File.OpenRead(filePath);
            // The whole file is streamed into memory by the stream overload.
            return GenerateImageThumbnail(fs, maxSize, maxSize);
        }
        catch
        {
            return null;
        }
    }

    public static async Task<byte[]?> ExtractThumbnailFromFileAsync(string filePath, int maxSize = 600, int maxScanBytes = 32_000_000)
    {
        try
        {
            var info = new FileInfo(filePath);
            // The cast is in range because the minimum never exceeds maxScanBytes, which is an
            // int. An empty file skips the scan.
            int bytesToRead = (int)Math.Min(info.Length, (long)maxScanBytes);
            if (bytesToRead > 0)
            {
                byte[] buffer = new byte[bytesToRead];
                await using var fs = File.OpenRead(filePath);
                int read = 0;
                // ReadAsync can return fewer bytes than asked, so reading loops until the buffer
                // is full or the file ends.
                while (read < bytesToRead)
                {
                    int n = await fs.ReadAsync(buffer.AsMemory(read, bytesToRead - read));
                    if (n == 0) break;
                    read += n;
                }

                if (read > 0)
                {
                    // The buffer is trimmed if the file turned out shorter than its reported
                    // length, so scanners do not see trailing zeros.
                    if (read != buffer.Length) Array.Resize(ref buffer, read);
                    byte[]? thumb = ExtractThumbnail(buffer, maxSize);
                    if (thumb != null) return thumb;
                }
            }
        }
        catch { }

        // Reached when the scan found nothing or threw; the whole file is then decoded as an
        // image.
        return DecodeWithMagickFile(filePath, maxSize);
    }

    public static byte[]? ResizeJpegPublic(byte[] imgData, int maxSize) => ResizeJpeg(imgData, maxSize);

    private static byte[]? ResizeJpeg(byte[] imgData, int maxSize)
    {
        try
        {
            using MemoryStream ms = new(imgData, writable: false);
            // Resized embedded pictures use quality 82 instead of the default 85.
            return GenerateImageThumbnail(ms, maxSize, maxSize, quality: 82);
        }
        catch
        {
            return null;
        }
    }
}
