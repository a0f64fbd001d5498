namespace FileServerLib.Services;

/// <summary>
/// Case folding and trigram hashing for the trigram membership bitmaps.
/// </summary>
internal static class TextFold
{
    /// <summary>
    /// One bit per 20-bit trigram term: 2^20 bits in 16384 ulongs.
    /// </summary>
    public const int BitmapWords = (1 << 20) / 64;

    /// <summary>
    /// Every UTF-16 code unit is precomputed, so Fold is a single array index.
    /// </summary>
    private static char[] Build()
    {
        char[] table = new char[65536];
        for (int c = 0; c < table.Length; c++)
        {
            char ch = (char)c;
            // Locale-free: every dotted and dotless i folds to 'i'.
            switch (ch)
            {
                case 'I': case 'i': case '\u0130': case '\u0131':
                    table[c] = 'i';
                    continue;
            }
            // Surrogates pass through verbatim.
            table[c] = char.IsSurrogate(ch)
                ? ch
                : char.ToLowerInvariant(char.ToUpperInvariant(ch));
        }
        return table;
    }

    public static char Fold(char c) => Table[c];

    public static uint Term(char a, char b, char c)
    {
        uint h = a * 2654435761u;
        h = (h ^ b * 2246822519u) * 3266489917u;
        h = (h ^ c * 668265263u) * 374761393u;
        h ^= h >> 15;
        h *= 739982445u;
        // Keeping the top 20 bits bounds t below 2^20, so t >>> 6 stays below BitmapWords.
        return h >> 12;
    }

    /// <summary>Marks every folded trigram of the text in the bitmap.</summary>
    public static void MarkTerms(System.ReadOnlySpan<char> text, ulong[] bitmap)
    {
        // The bitmap must hold at least BitmapWords entries, and any earlier marks are lost.
        System.Array.Clear(bitmap);
        if (text.Length < 3) return;  // shorter than one window folds nothing
        char a = Fold(text[0]), b = Fold(text[1]);
        // Every window of three consecutive chars is hashed, spaces included. "abcd" marks two
        // terms.
        for (int i = 2; i < text.Length; i++)
        {
            char c = Fold(text[i]);
            uint t = Term(a, b, c);
            bitmap[(int)(t >>> 6)] |= 1UL << (int)(t & 63);
            a = b; b = c;
        }
    }

    private static readonly char[] Table = Build();
}
