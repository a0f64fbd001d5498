using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace SNIAndYarp.WAF;

/// <summary>
/// Text CAPTCHAs drawn as SVG: five characters with per-glyph jitter and noise lines. An answer is
/// checked once (case-insensitive) and the CAPTCHA is then discarded.
/// </summary>
public static class WafCaptchaService
{
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);
    private static readonly ConcurrentDictionary<string, (string Answer, DateTime Created)> _captchas = new();

    public static (string Id, string Svg) CreateCaptcha()
    {
        var answer = new string(Enumerable.Range(0, 5).Select(_ => Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]).ToArray());
        var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        _captchas[id] = (answer, DateTime.UtcNow);

        var svg = new StringBuilder("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"200\" height=\"70\" viewBox=\"0 0 200 70\"><rect width=\"200\" height=\"70\" fill=\"#f4f4f4\"/>");
        for (var i = 0; i < 6; i++)
        {
            svg.Append($"<line x1=\"{RandomNumberGenerator.GetInt32(200)}\" y1=\"{RandomNumberGenerator.GetInt32(70)}\" x2=\"{RandomNumberGenerator.GetInt32(200)}\" y2=\"{RandomNumberGenerator.GetInt32(70)}\" stroke=\"#999\" stroke-width=\"1\"/>");
        }
        for (var i = 0; i < answer.Length; i++)
        {
            var x = 20 + i * 34 + RandomNumberGenerator.GetInt32(-4, 5);
            var y = 45 + RandomNumberGenerator.GetInt32(-6, 7);
            var rotate = RandomNumberGenerator.GetInt32(-25, 26);
            svg.Append($"<text x=\"{x}\" y=\"{y}\" font-family=\"monospace\" font-size=\"32\" fill=\"#333\" transform=\"rotate({rotate} {x} {y})\">{answer[i]}</text>");
        }
        svg.Append("</svg>");
        return (id, svg.ToString());
    }

    public static bool VerifyCaptcha(string id, string answer)
    {
        if (!_captchas.TryRemove(id, out var entry) || DateTime.UtcNow - entry.Created > Lifetime)
            return false;
        return string.Equals(entry.Answer, answer?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public static void Cleanup()
    {
        var cutoff = DateTime.UtcNow - Lifetime;
        foreach (var (id, entry) in _captchas)
            if (entry.Created < cutoff) _captchas.TryRemove(id, out _);
    }
}
