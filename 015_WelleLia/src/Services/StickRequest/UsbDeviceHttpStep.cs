namespace WelleLia.Services.StickRequest;

/// <summary>
/// One scripted step against a USB modem or router: an HTTP request to its web UI, or an AT
/// command (ExecutorType "at-command"). JSON-valued fields hold name→value or name→pattern maps.
/// </summary>
public class UsbDeviceHttpStep
{
    public Guid Id { get; set; }
    public int Order { get; set; }
    public string? ExecutorType { get; set; }
    public string Url { get; set; } = string.Empty;
    public string Method { get; set; } = "GET";
    public string? Headers { get; set; }
    public string? Body { get; set; }
    public string? ContentType { get; set; }
    public string? Cookies { get; set; }
    public bool AttachBodyAsQueryString { get; set; }
    public bool IsLoginStep { get; set; }
    public TimeSpan? TimeoutForSessions { get; set; }
    public string? PasswordEncoding { get; set; }
    public string? UsernameEncoding { get; set; }
    public string? UseGlobalTokens { get; set; }
    public string? TokenNameToStore { get; set; }
    public Guid? DynamicBodyHttpRequestId { get; set; }
    public string? DynamicBodyFromStepResponseJsonPath { get; set; }
    public bool DynamicBodyIsJson { get; set; }
    public string? DynamicBodyBuildBodyFromJToken { get; set; }
    public string? ExtractRegex { get; set; }
    public string? ExtractRegexes { get; set; }
    public string? ExtractCookiesFromContent { get; set; }
    public bool StoreCookiesForNextSteps { get; set; }
    public string? StoreResponseValuesJsonPaths { get; set; }
    public string? StoreResponseValuesXmlElements { get; set; }
    public string? StoreResponseValuesRegexPatterns { get; set; }
    public string? ExpectedJsonPath { get; set; }
    public bool ExpectedIsJsonPath { get; set; }
    public string? ExpectedValue { get; set; }
    public string? ExpectedGoUserPasswordStep { get; set; }
    public string? AtCommand { get; set; }
    public string? AtExpectedResponse { get; set; }
    public int MaxRetries { get; set; }
    public int RetryDelayMs { get; set; }
    public int DelayAfterMs { get; set; }
}
