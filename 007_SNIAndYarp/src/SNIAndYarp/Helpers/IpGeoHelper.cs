using MaxMind.GeoIP2;

namespace SNIAndYarp.Helpers;

/// <summary>
/// Country lookups from GeoLite2-City.mmdb in the base directory. Without the file IsAvailable is
/// false and every lookup returns nothing; ReloadReader picks up a newly downloaded file.
/// </summary>
public static class IpGeoHelper
{
    private static readonly object _lock = new();
    private static DatabaseReader? _reader = Open();

    public static string DatabasePath => Path.Combine(AppContext.BaseDirectory, "GeoLite2-City.mmdb");

    public static bool IsAvailable => _reader is not null;

    private static DatabaseReader? Open()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "GeoLite2-City.mmdb");
            return File.Exists(path) ? new DatabaseReader(path) : null;
        }
        catch (Exception ex)
        {
            AppLogger.LogError(ex, "GeoIP veritabanı açılamadı");
            return null;
        }
    }

    public static void ReloadReader()
    {
        lock (_lock)
        {
            var old = _reader;
            _reader = Open();
            old?.Dispose();
        }
    }

    public static string? GetCountryCode(string ip)
    {
        var reader = _reader;
        if (reader is null) return null;
        return reader.TryCity(ip, out var city) ? city?.Country.IsoCode : null;
    }

    public static IPGeoModel GetInfo(string ip)
    {
        var reader = _reader;
        if (reader is null || !reader.TryCity(ip, out var city) || city is null)
            return new IPGeoModel();
        return new IPGeoModel { CountryName = city.Country.Name };
    }
}
