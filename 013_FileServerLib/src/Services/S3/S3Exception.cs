namespace FileServerLib.Services.S3;

/// <summary>An AWS-shaped error: HTTP status, S3 error code and message, plus extra XML fields.</summary>
public sealed class S3Exception : Exception
{
    public S3Exception(int status, string code, string message) : base(message)
    {
        StatusCode = status;
        Code = code;
    }

    public int StatusCode { get; }
    public string Code { get; }
    public List<KeyValuePair<string, string>>? Extra { get; set; }

    /// <summary>Adds an extra field to the error body and returns the same exception.</summary>
    public S3Exception With(string name, string value)
    {
        (Extra ??= new()).Add(new KeyValuePair<string, string>(name, value));
        return this;
    }
}

public static class S3Errors
{
    public static S3Exception AccessDenied(string message) => new(403, "AccessDenied", message);

    public static S3Exception AuthorizationHeaderMalformed(string message, string? region = null)
    {
        var e = new S3Exception(400, "AuthorizationHeaderMalformed", message);
        return region is null ? e : e.With("Region", region);
    }

    public static S3Exception AuthorizationQueryParametersError(string message) => new(400, "AuthorizationQueryParametersError", message);
    public static S3Exception InvalidArgument(string message) => new(400, "InvalidArgument", message);
    public static S3Exception InvalidRequest(string message) => new(400, "InvalidRequest", message);
    public static S3Exception InvalidUri() => new(400, "InvalidURI", "Couldn't parse the specified URI.");
    public static S3Exception MalformedXml() => new(400, "MalformedXML",
        "The XML you provided was not well-formed or did not validate against our published schema.");
}
