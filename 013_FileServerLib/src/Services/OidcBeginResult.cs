/*
 * Holds a location and binding cookie, or an error code; Ok is true only when both Location and
 * BindingCookie are non-null.
 */
namespace FileServerLib.Services;

public sealed class OidcBeginResult
{
    public string? Location { get; init; }
    public string? BindingCookie { get; init; }
    public string? ErrorCode { get; init; }

    public bool Ok => Location != null && BindingCookie != null;
}
