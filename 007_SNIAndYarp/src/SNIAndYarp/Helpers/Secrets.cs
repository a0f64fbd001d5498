namespace SNIAndYarp.Helpers;

/// <summary>
/// Hassas yapılandırma değerleri gizli bilgi yönetiminde tutulur — kaynakta sır yoktur.
///
/// Okuma önceliği: 1) <c>LTN_</c> ile başlayan ortam değişkeni,
/// 2) gömülü değerler (UseEmbedded) ayarlıysa onlar, yoksa exe dizinindeki ya da çalışma dizinindeki
/// <c>secrets.env</c> dosyası ("LTN_" öneki atılır, # ile başlayanlar ve boş satırlar yok sayılır).
/// </summary>
public static class Secrets
{
    /// <summary>Ortam değişkenlerinde ve secrets.env anahtarlarında kullanılan ad öneki.</summary>
    public const string Prefix = "LTN_";

    /// <summary>
    /// These key names carry no prefix; TryGet adds LTN_ only for the environment lookup.
    /// </summary>
    public const string RealityPrivateKey = "REALITY_PRIVATE_KEY";
    public const string RabbitMqUser = "RABBITMQ_USER";
    public const string RabbitMqPassword = "RABBITMQ_PASSWORD";
    public const string RabbitMqLogUser = "RABBITMQ_LOG_USER";
    public const string RabbitMqLogPassword = "RABBITMQ_LOG_PASSWORD";
    public const string JalvolorApiToken = "JALVOLOR_API_TOKEN";
    public const string JalvolorApiSuffix = "JALVOLOR_API_SUFFIX";
    public const string ZeroSslAccessKey = "ZEROSSL_ACCESS_KEY";

    /// <summary>Derleme zamanında gömülü gizli değerler (bkz. EmbeddedSecrets.cs).</summary>
    private static IReadOnlyDictionary<string, string>? _embedded;

    public const string FileName = "secrets.env";

    /// <summary>
    /// Derleme zamanında gömülen (düz anahtar → değer) yapılandırma.
    /// </summary>
    public static IReadOnlyDictionary<string, string>? EmbeddedConfiguration { get; private set; }

    /// <summary>Gömülü yapılandırma/gizli değer tablolarını ayarlar.</summary>
    public static void UseEmbedded(IReadOnlyDictionary<string, string> values, IReadOnlyDictionary<string, string> configuration)
    {
        // Once this is called, secrets.env is never read, so a key missing from the embedded table
        // resolves to null.
        _embedded = values;
        EmbeddedConfiguration = configuration;
    }

    private static Dictionary<string, string> LoadFile()
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The executable's directory is checked before the working directory.
        string[] dirs = [AppContext.BaseDirectory, Directory.GetCurrentDirectory()];
        foreach (var dir in dirs)
        {
            var path = Path.Combine(dir, FileName);
            if (!File.Exists(path)) continue;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                var eq = line.IndexOf('=');
                // Skips lines with no '=' and lines whose key is empty, such as "=value".
                if (eq <= 0) continue;
                var key = line[..eq].Trim();
                // Strips every surrounding double quote, so "\"abc\"" becomes abc.
                var val = line[(eq + 1)..].Trim().Trim('"');
                // Önek varsa atılır.
                if (key.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) key = key[Prefix.Length..];
                // Empty values are dropped, and on duplicate keys the first line wins.
                if (val.Length > 0) d.TryAdd(key, val);
            }
            // Only the first file found is read; a second secrets.env in the working directory is
            // never merged in.
            break; // ilk bulunan dosya kazanır (exe-dizini > cwd)
        }
        return d;
    }

    /// <summary>
    /// The file is read once, on the first lookup; later edits are not seen until restart.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> _file = new(LoadFile);

    /// <summary>
    /// Gerekli bir gizli değeri okur (<c>LTN_</c> önekini TryGet ekler); tanımlı değilse fırlatır.
    /// </summary>
    public static string Get(string name)
        => TryGet(name) ?? throw new InvalidOperationException(
            $"Gerekli gizli değer tanımlı değil: {Prefix}{name} (ortam değişkeni veya {FileName})");

    /// <summary>Gerekli gizli değerlerden biri eksikse fırlatır.</summary>
    public static void ValidateRequired(IEnumerable<string> names)
    {
        // Collects every missing name with its prefix, so one exception reports them all.
        var missing = names.Where(n => TryGet(n) == null).Select(n => Prefix + n).ToList();
        if (missing.Count > 0)
            throw new InvalidOperationException(
                "Gerekli gizli değerler tanımlı değil: " + string.Join(", ", missing)
                + (_embedded == null ? ". Ortam değişkeni olarak ya da exe yanındaki secrets.env dosyasında tanımlayın."
                                     : ". Derlenmiş değerler eksik (JalvolorWebProxy/EmbeddedSecrets.cs)."));
    }

    /// <summary>Proxy'nin çalışması için gerekli gizli değerler.</summary>
    public static readonly string[] RequiredForProxy =
    [RealityPrivateKey, RabbitMqUser, RabbitMqPassword, RabbitMqLogUser, RabbitMqLogPassword,
     JalvolorApiToken, JalvolorApiSuffix, ZeroSslAccessKey];

    /// <summary>
    /// Önce ortam değişkenini, sonra derlenmiş değerleri (UseEmbedded) ya da bunlar yoksa secrets.env dosyasını okur.
    /// </summary>
    public static string? TryGet(string name)
    {
        var env = Environment.GetEnvironmentVariable(Prefix + name);
        // A blank or whitespace-only variable counts as unset and falls through.
        if (!string.IsNullOrWhiteSpace(env)) return env;
        var emb = _embedded;
        // The embedded table replaces the file entirely rather than adding to it.
        return emb != null ? (emb.TryGetValue(name, out var v) ? v : null)
                           : (_file.Value.TryGetValue(name, out var v2) ? v2 : null);
    }
}
