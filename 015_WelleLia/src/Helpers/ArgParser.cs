/*
 * Turns a command-line-style string into a case-insensitive map from each --key to the words that
 * follow it. Tokenize splits on whitespace outside double quotes, drops the quote marks and flags
 * tokens that had a quoted part. Parse collects tokens under the latest key, and Flush joins them
 * with single spaces when the next key or the end of input arrives. Tokens before the first key
 * are ignored, keys keep their leading dashes, and a repeated key keeps its last value.
 */
using System.Text;

namespace WelleLia.Helpers;

public static class ArgParser
{
    public static Dictionary<string, string?> Parse(string input)
    {
        var dict = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(input))
            return dict;

        string? currentKey = null;
        var currentValueParts = new List<string>();

        void Flush()
        {
            if (currentKey is null)
                return;

            // A key with no following words maps to null; otherwise --net wlan 0 gives "wlan 0".
            dict[currentKey] = currentValueParts.Count == 0
                ? null
                : StripSingleQuotes(string.Join(" ", currentValueParts));

            currentKey = null;
            currentValueParts.Clear();
        }

        foreach (var (token, isQuotedToken) in Tokenize(input))
        {
            // A quoted token such as "--x" counts as a value, not a key, even though it starts
            // with dashes.
            if (!isQuotedToken && token.StartsWith("--", StringComparison.Ordinal))
            {
                Flush();
                currentKey = token;
            }
            else if (currentKey is not null)
            {
                currentValueParts.Add(token);
            }
        }

        Flush();
        return dict;
    }

    private static IEnumerable<(string Value, bool IsQuotedToken)> Tokenize(string input)
    {
        var current = new StringBuilder();
        var inQuotes = false;
        var hasQuotedPart = false;
        var hasContent = false;

        foreach (var c in input)
        {
            if (c == '"')
            {
                // Quote marks toggle the mode and are never copied, so "" on its own still yields
                // an empty token because hasContent is set.
                inQuotes = !inQuotes;
                hasQuotedPart = true;
                hasContent = true;
                continue;
            }

            if (char.IsWhiteSpace(c) && !inQuotes)
            {
                if (hasContent)
                    yield return (current.ToString(), hasQuotedPart);

                current.Clear();
                hasQuotedPart = false;
                hasContent = false;
                continue;
            }

            current.Append(c);
            hasContent = true;
        }

        if (hasContent)
            yield return (current.ToString(), hasQuotedPart);
    }

    private static string StripSingleQuotes(string value)
    {
        // Removes one pair of surrounding single quotes, so 'a b' becomes a b; a lone ' is kept as
        // it is.
        if (value.Length >= 2 &&
            value[0] == '\'' &&
            value[^1] == '\'')
        {
            return value[1..^1];
        }

        return value;
    }
}
