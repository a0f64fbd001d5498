/*
 * Scores files and renames for signs of ransomware encryption. Entropy measures how random a byte
 * sample is, and HasCompressedMagic recognises leading signatures of formats whose content is
 * naturally dense. Classify combines that signature test with the file's extension to produce a
 * ContentClass. AppendedExtension and SwappedExtension inspect a rename and return the suspicious
 * new extension, or null when the rename looks ordinary. IsKnownRansomwareExtension matches a
 * dotted extension against a fixed list. Every set compares case-insensitively, and the class
 * keeps no mutable state.
 */
namespace FileServerLib.Services;

internal static class RansomwareHeuristics
{
    /// <summary>
    /// Extensions whose real content starts with a signature that HasCompressedMagic recognises.
    /// Classify reports ExpectedMagicMissing when a file with one of these names lacks such a
    /// signature.
    /// </summary>
    private static readonly HashSet<string> MagicCheckedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "zip","docx","xlsx","pptx","docm","xlsm","pptm","odt","ods","odp","epub",
        "jar","apk","whl","nupkg","xpi","vsix","aab",
        "jpg","jpeg","jpe","png","gif","webp","heic","heif","avif",
        "gz","tgz","7z","rar","bz2","xz","zst","pdf",
        "mp4","m4v","m4a","mov","3gp","mkv","webm","avi",
        "wav","mp3","ogg","oga","ogv","opus","flac"
    };

    /// <summary>
    /// Compressed or encrypted formats that HasCompressedMagic has no signature check for. Classify
    /// can therefore only report CompressedNoMagicCheck for them, judging by the name alone.
    /// </summary>
    private static readonly HashSet<string> NoSignatureCompressedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "aac","wma","wmv","asf","flv","mpg","mpeg","m2ts","mts","ts",
        "woff","woff2","cab","lz4","lzma",
        "jp2","jxl","dng","cr2","cr3","nef","nrw","arw","orf","rw2","raf","pef","srw",
        "gpg","pgp","age","kdbx","kdb"
    };

    /// <summary>
    /// Unlike the other sets, these entries include the leading dot, so callers must pass the
    /// extension with its dot.
    /// </summary>
    private static readonly HashSet<string> KnownRansomwareExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".locked",".lockedfile",".encrypted",".encrypt",".encr",".crypt",".crypted",
        ".cryptolocker",".cryptowall",".cryptxxx",".crypz",".cryp1",".enc",
        ".lockbit",".ryk",".ryuk",".wncry",".wcry",".wnry",".wanacry",".wncryt",
        ".cerber",".cerber2",".cerber3",".locky",".zepto",".aesir",".zzzzz",".dharma",
        ".phobos",".gandcrab",".sodinokibi",".revil",".conti",".blackcat",".akira",
        ".basta",".clop",".cl0p",".rhysida",".darkside",".avaddon",".mallox",".makop",
        ".djvu",".djvuu",".uiwix",".xtbl",".ecc",".ezz",".exx",
        ".crysis",".petya",".mamba",".teslacrypt",".hermes",".odcodc",".fantom",
        ".kimcilware",".maktub",".nemucod",".shade",".troldesh",".xorist",
        ".cryptoshield",".pay2key",".hacked",".ransom",".ransomware",".rnsmwr"
    };

    /// <summary>
    /// Suffixes that rename detection ignores: when the new extension is in this set,
    /// AppendedExtension and SwappedExtension return null. Entries have no dot.
    /// </summary>
    private static readonly HashSet<string> BenignAppendedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "bak","old","orig","tmp","temp","part","partial","crdownload","download",
        "swp","swo","backup","copy","save","new","dup",
        "sha1","sha256","sha512","md5","sig","asc","xmp","aae","sfv","torrent",
        "lnk","url","meta","json","xml","txt","log","gz","zip","bz2","xz","zst",
        "conflict","sync","syncthing","tmpl","lock","pdf","jpg","png","bkp","bk","sav","~"
    };

    /// <summary>
    /// A file must already carry one of these extensions before SwappedExtension treats a change of
    /// extension as suspicious. A new extension that is also in this set is not reported.
    /// </summary>
    private static readonly HashSet<string> CommonExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "txt","doc","docx","xls","xlsx","ppt","pptx","odt","ods","odp","pdf","rtf","csv","json","xml","html","htm","md","yml","yaml",
        "jpg","jpeg","png","gif","bmp","tif","tiff","webp","heic","svg","psd","ai","raw","cr2","nef","dng",
        "mp3","wav","flac","aac","ogg","m4a","wma",
        "mp4","mkv","avi","mov","wmv","flv","webm","m4v",
        "zip","rar","7z","gz","tar","bz2","xz","iso","exe","dll","msi",
        "cs","js","ts","py","java","c","cpp","h","hpp","go","rs","php","rb","sql","sh","ps1","bat","css",
        "vb","kt","swift","db","sqlite","mdb","accdb","pst","ost","bak","log","ini","cfg","conf",
        "key","pem","pfx","kdbx","eml","msg","ics","vcf"
    };

    /// <summary>
    /// Shannon entropy in bits per byte, from 0 for a single repeated value up to 8 when all 256
    /// values are equally frequent. Example: the bytes 1,2,3,4 each have p = 0.25, so entropy = 4 ×
    /// 0.25 × 2 = 2. An empty span returns 0 rather than dividing by zero.
    /// </summary>
    public static double Entropy(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty)
        {
            return 0;
        }

        // One counter for each possible byte value, allocated on the stack so a call makes no heap
        // allocation.
        Span<int> counts = stackalloc int[256];
        foreach (byte b in data)
        {
            counts[b]++;
        }

        double total = data.Length;
        double entropy = 0;
        for (int i = 0; i < 256; i++)
        {
            // Skipping zero counts avoids 0 × log2(0), which would produce NaN.
            if (counts[i] == 0)
            {
                continue;
            }

            double p = counts[i] / total;
            entropy -= p * Math.Log2(p);
        }

        return entropy;
    }

    /// <summary>
    /// Returns true when the header begins with one of the listed signatures. Headers shorter than
    /// 4 bytes never match, so short files fall through to the extension rules in Classify.
    /// </summary>
    public static bool HasCompressedMagic(ReadOnlySpan<byte> h)
    {
        if (h.Length < 4)
        {
            return false;
        }

        // ZIP + the many container formats that are ZIP at their core
        if (h[0] == 0x50 && h[1] == 0x4B && ((h[2] == 0x03 && h[3] == 0x04)
            || (h[2] == 0x05 && h[3] == 0x06)
            || (h[2] == 0x07 && h[3] == 0x08)))
        {
            return true;
        }

        if (h[0] == 0xFF && h[1] == 0xD8 && h[2] == 0xFF) // JPEG
        {
            return true;
        }

        if (h[0] == 0x89 && h[1] == (byte)'P' && h[2] == (byte)'N' && h[3] == (byte)'G') // PNG
        {
            return true;
        }

        if (h[0] == (byte)'G' && h[1] == (byte)'I' && h[2] == (byte)'F' && h[3] == (byte)'8') // GIF
        {
            return true;
        }

        if (h[0] == 0x1F && h[1] == 0x8B) // GZIP
        {
            return true;
        }

        if (h[0] == 0x37 && h[1] == 0x7A && h[2] == 0xBC && h[3] == 0xAF) // 7z
        {
            return true;
        }

        if (h[0] == 0x52 && h[1] == 0x61 && h[2] == 0x72 && h[3] == 0x21) // Rar!
        {
            return true;
        }

        if (h[0] == 0x25 && h[1] == 0x50 && h[2] == 0x44 && h[3] == 0x46) // %PDF
        {
            return true;
        }

        if (h[0] == 0x42 && h[1] == 0x5A && h[2] == 0x68) // bzip2 (BZh)
        {
            return true;
        }

        if (h[0] == 0xFD && h[1] == 0x37 && h[2] == 0x7A && h[3] == 0x58) // xz
        {
            return true;
        }

        // The first four bytes are compared as a single little-endian 32-bit word rather than byte
        // by byte.
        uint head = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(h);
        if (head == 0xFD2FB528) // zstandard
        {
            return true;
        }

        if (h[0] == 0x1A && h[1] == 0x45 && h[2] == 0xDF && h[3] == 0xA3) // EBML: webm / matroska
        {
            return true;
        }

        if (h[0] == 0x4F && h[1] == 0x67 && h[2] == 0x67 && h[3] == 0x53) // OggS
        {
            return true;
        }

        if (h[0] == 0x66 && h[1] == 0x4C && h[2] == 0x61 && h[3] == 0x43) // fLaC
        {
            return true;
        }

        if (h[0] == 0x49 && h[1] == 0x44 && h[2] == 0x33) // ID3
        {
            return true;
        }

        if (h[0] == 0x52 && h[1] == 0x49 && h[2] == 0x46 && h[3] == 0x46) // RIFF: wav / avi / webp
        {
            return true;
        }

        if (h[0] == 0x77 && h[1] == 0x4F && h[2] == 0x46) // wOF: woff / woff2
        {
            return true;
        }

        // This signature sits at offsets 4 to 7, so it needs its own length check; the guard at
        // the top only guarantees 4 bytes.
        if (h.Length >= 8 && h[4] == 0x66 && h[5] == 0x74 && h[6] == 0x79 && h[7] == 0x70)
        {
            return true; // ISO base media: mp4 / mov / 3gp / heic / m4a
        }

        if (h[0] == 0xFF && (h[1] & 0xE0) == 0xE0 && (h[1] & 0x06) != 0)
        {
            return true; // MPEG audio frame sync
        }

        return false;
    }

    /// <summary>
    /// A recognised signature wins over the name, so a zip renamed to .txt still counts as
    /// GenuineCompressed. Otherwise the extension decides: no extension gives Plain, and one from
    /// MagicCheckedExtensions gives ExpectedMagicMissing (for example, photo.jpg with a non-JPEG
    /// header). One from NoSignatureCompressedExtensions gives CompressedNoMagicCheck, and anything
    /// else gives Plain.
    /// </summary>
    public static ContentClass Classify(string path, ReadOnlySpan<byte> head)
    {
        if (HasCompressedMagic(head))
        {
            return ContentClass.GenuineCompressed;
        }

        string ext = ExtensionOf(path);
        if (ext.Length == 0)
        {
            return ContentClass.Plain;
        }

        if (MagicCheckedExtensions.Contains(ext))
        {
            return ContentClass.ExpectedMagicMissing;
        }

        if (NoSignatureCompressedExtensions.Contains(ext))
        {
            return ContentClass.CompressedNoMagicCheck;
        }

        return ContentClass.Plain;
    }

    /// <summary>
    /// Expects the extension with its dot, such as ".locked"; null or empty input returns false.
    /// </summary>
    public static bool IsKnownRansomwareExtension(string extensionWithDot)
    {
        return !string.IsNullOrEmpty(extensionWithDot) && KnownRansomwareExtensions.Contains(extensionWithDot);
    }

    /// <summary>
    /// Returns the appended extension (lowercase, without dot) when newName is oldName plus one
    /// extra dotted suffix, e.g. report.pdf -> report.pdf.locked. Returns null otherwise, and for
    /// suffixes that look like ordinary user files (which happens in any busy sync folder).
    /// </summary>
    public static string AppendedExtension(string oldName, string newName)
    {
        if (string.IsNullOrEmpty(oldName) || string.IsNullOrEmpty(newName))
        {
            return null;
        }

        // The suffix must be at least a dot plus two characters, which matches
        // IsPlausibleExtension's two-character minimum.
        if (newName.Length < oldName.Length + 3) // needs at least ".xy"
        {
            return null;
        }

        if (!newName.StartsWith(oldName, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        string suffix = newName.Substring(oldName.Length);
        if (suffix[0] != '.')
        {
            return null;
        }

        // With several dots, only the last segment is judged: report.pdf -> report.pdf.id.enc
        // yields "enc". For report.pdf.locked, the suffix ".locked" has its dot at 0, so ext is
        // "locked"; that is plausible and not benign, so it is returned.
        int dot = suffix.LastIndexOf('.');
        string ext = suffix.Substring(dot + 1).ToLowerInvariant();
        if (!IsPlausibleExtension(ext))
        {
            return null;
        }

        // Ordinary renames such as a.doc -> a.doc.bak stop here and return null.
        if (BenignAppendedExtensions.Contains(ext))
        {
            return null;
        }

        return ext;
    }

    /// <summary>
    /// Returns the new extension (lowercase, without dot) when a file in the same folder keeps its stem
    /// but swaps a common extension for an unfamiliar one, e.g. finance.csv -> finance.x7k.
    /// </summary>
    public static string SwappedExtension(string oldPath, string newPath)
    {
        // Both paths must be non-null and use '/' separators; a path without a '/' returns null.
        int oldSlash = oldPath.LastIndexOf('/');
        int newSlash = newPath.LastIndexOf('/');
        if (oldSlash < 0 || newSlash < 0)
        {
            return null;
        }

        // Only renames within one folder count; a move to another folder returns null.
        if (!string.Equals(oldPath.Substring(0, oldSlash), newPath.Substring(0, newSlash), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        string oldName = oldPath.Substring(oldSlash + 1);
        string newName = newPath.Substring(newSlash + 1);

        int oldDot = oldName.LastIndexOf('.');
        int newDot = newName.LastIndexOf('.');
        // A dot at index 0 means a dotfile such as .env, which has no stem to compare.
        if (oldDot <= 0 || newDot <= 0) // old name must already carry an extension
        {
            return null;
        }

        // Stems are compared ignoring case, so /docs/finance.csv and /docs/Finance.x7k share the
        // stem finance.
        if (!string.Equals(oldName.Substring(0, oldDot), newName.Substring(0, newDot), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        string oldExt = oldName.Substring(oldDot + 1).ToLowerInvariant();
        string newExt = newName.Substring(newDot + 1).ToLowerInvariant();
        // Worked case: csv is in CommonExtensions and x7k is plausible, so this passes. Since x7k
        // is neither common nor benign, "x7k" is returned. A swap such as .csv -> .txt returns
        // null at the next check.
        if (!CommonExtensions.Contains(oldExt) || !IsPlausibleExtension(newExt))
        {
            return null;
        }

        if (CommonExtensions.Contains(newExt) || BenignAppendedExtensions.Contains(newExt))
        {
            return null;
        }

        return newExt;
    }

    /// <summary>
    /// Accepts 2 to 12 characters made of ASCII letters, digits, '-' or '_'. For example, "x7k"
    /// passes, while "a" and "tar gz" fail.
    /// </summary>
    private static bool IsPlausibleExtension(string ext)
    {
        if (ext.Length < 2 || ext.Length > 12)
        {
            return false;
        }

        foreach (char c in ext)
        {
            if (!(char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the lowercase extension of the last '/'-separated segment. It is empty when there is
    /// no dot, a leading dot (.env) or a trailing dot (name.).
    /// </summary>
    private static string ExtensionOf(string path)
    {
        int slash = path.LastIndexOf('/');
        string name = slash < 0 ? path : path.Substring(slash + 1);
        int dot = name.LastIndexOf('.');
        return dot <= 0 || dot == name.Length - 1
            ? string.Empty
            : name.Substring(dot + 1).ToLowerInvariant();
    }
}
