using System.Globalization;

namespace FileServerLib.Services.S3;

public static class S3Time
{
    /// <summary>ISO 8601 in UTC with milliseconds, as S3 XML bodies carry it.</summary>
    public static string Iso(DateTime value) => AsUtc(value).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>Parses an RFC 1123 (or RFC 850 / asctime) HTTP date.</summary>
    public static bool TryParseHttpDate(string? value, out DateTime utc)
    {
        utc = default;
        if (string.IsNullOrWhiteSpace(value)) return false;
        string[] formats = ["r", "dddd, dd-MMM-yy HH:mm:ss 'GMT'", "ddd MMM d HH:mm:ss yyyy"];
        if (DateTime.TryParseExact(value.Trim(), formats, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal | DateTimeStyles.AllowInnerWhite, out var t))
        {
            utc = DateTime.SpecifyKind(t, DateTimeKind.Utc);
            return true;
        }
        return false;
    }

    /// <summary>Treats an unspecified kind as UTC and converts local times.</summary>
    public static DateTime AsUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };
}
