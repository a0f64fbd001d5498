/*
 * Converts between the flat WAFConfigModel settings shape and the WafConfig object the WAF runs
 * on, and pushes a model's settings into the shared stores for its domains. ApplyWafConfig fills
 * unset or non-positive numbers with defaults, cleans list entries into case-insensitive sets and
 * normalises custom rules. When threat intel is on it also configures ThreatIntelFeed, then stores
 * one WafConfig for the listed domains through WafConfigStore and sets or clears each domain's
 * custom block pages in CustomBlockPages. RemoveWafConfig clears one domain from both stores, and
 * ToWafConfigModel goes the other way, turning enums into strings or integers that the private
 * parsers read back.
 */
using SNIAndYarp.Helpers;
using SNIAndYarp.Models;
using SNIAndYarp.WAF;
using SNIAndYarp.WAF.Config;
using SNIAndYarp.WAF.Data;

namespace SNIAndYarp.WAF;

public static class WafConfigMapper
{
    /// <summary>
    /// Does nothing when the model or its domain list is null; an empty domain list still builds
    /// the config, calls SetConfigGroup with that empty list and logs, but sets no block pages.
    /// </summary>
    public static void ApplyWafConfig(WAFConfigModel model)
    {
        if (model?.Domains == null)
            return;

        // Most numeric limits keep the model's value only when it is above zero, so 0 (unset) or a
        // negative number falls back to the literal default: WafRateLimitPerMinute 0 gives 600,
        // while 120 stays 120. DomainRateLimitPerMinute is copied unchanged, zero or negative
        // included. The webhook, API key and WafPath strings turn null into empty, while the
        // custom page fields and DashboardKey may stay null.
        var wafConfig = new WafConfig
        {
            Enabled = model.WafEnabled,
            Mode = ParseWafMode(model.WafMode),
            Sensitivity = ParseSensitivity(model.WafSensitivity),

            RateLimitPerMinute = model.WafRateLimitPerMinute > 0 ? model.WafRateLimitPerMinute : 600,
            RateLimitPerSecond = model.WafRateLimitPerSecond > 0 ? model.WafRateLimitPerSecond : 30,
            MaxRequestBodySize = model.WafMaxRequestBodySize > 0 ? model.WafMaxRequestBodySize : 10485760,
            MaxUrlLength = model.WafMaxUrlLength > 0 ? model.WafMaxUrlLength : 16384,

            WebhookUrl = model.WafWebhookUrl ?? string.Empty,
            WebhookSecret = model.WafWebhookSecret ?? string.Empty,

            HoneypotEnabled = model.WafHoneypotEnabled,
            MaxUploadSize = model.WafMaxUploadSize > 0 ? model.WafMaxUploadSize : 52428800,
            GraphQLMaxDepth = model.WafGraphQLMaxDepth > 0 ? model.WafGraphQLMaxDepth : 10,
            GraphQLBlockIntrospection = model.WafGraphQLBlockIntrospection,

            WebSocketInspectionEnabled = model.WafWebSocketInspectionEnabled,
            WebSocketMaxFrameSize = model.WafWebSocketMaxFrameSize > 0 ? model.WafWebSocketMaxFrameSize : 1048576,
            WebSocketMaxTextLength = model.WafWebSocketMaxTextLength > 0 ? model.WafWebSocketMaxTextLength : 262144,
            WebSocketMaxFramesPerSecond = model.WafWebSocketMaxFramesPerSecond > 0 ? model.WafWebSocketMaxFramesPerSecond : 100,

            ThreatIntelEnabled = model.WafThreatIntelEnabled,
            AbuseIpDbApiKey = model.WafAbuseIpDbApiKey ?? string.Empty,
            AbuseIpDbMinConfidence = model.WafAbuseIpDbMinConfidence > 0 ? model.WafAbuseIpDbMinConfidence : 90,
            AbuseIpDbMaxAgeInDays = model.WafAbuseIpDbMaxAgeInDays > 0 ? model.WafAbuseIpDbMaxAgeInDays : 30,
            ThreatIntelUpdateIntervalHours = model.WafThreatIntelUpdateIntervalHours > 0 ? model.WafThreatIntelUpdateIntervalHours : 4,
            SpamhausEnabled = model.WafSpamhausEnabled,
            BlocklistDeEnabled = model.WafBlocklistDeEnabled,
            FireholEnabled = model.WafFireholEnabled,
            IpsumEnabled = model.WafIpsumEnabled,

            AdaptiveRateLimitEnabled = model.WafAdaptiveRateLimitEnabled,
            DomainRateLimitPerMinute = model.WafDomainRateLimitPerMinute,

            TlsFingerprintEnabled = model.WafTlsFingerprintEnabled,

            ApiSchemaValidationEnabled = model.WafApiSchemaValidationEnabled,
            ApiJsonMaxDepth = model.WafApiJsonMaxDepth > 0 ? model.WafApiJsonMaxDepth : 20,
            ApiJsonMaxKeys = model.WafApiJsonMaxKeys > 0 ? model.WafApiJsonMaxKeys : 500,

            CredentialStuffingEnabled = model.WafCredentialStuffingEnabled,
            MaxLoginAttemptsPerMinute = model.WafMaxLoginAttemptsPerMinute > 0 ? model.WafMaxLoginAttemptsPerMinute : 10,
            MaxLoginAttemptsPerHour = model.WafMaxLoginAttemptsPerHour > 0 ? model.WafMaxLoginAttemptsPerHour : 50,

            CustomBlockPageHtml = model.WafCustomBlockPageHtml,
            CustomRateLimitPageHtml = model.WafCustomRateLimitPageHtml,
            CustomLogoUrl = model.WafCustomLogoUrl,
            CustomSiteName = model.WafCustomSiteName,
            CustomContactEmail = model.WafCustomContactEmail,
            DashboardKey = model.WafDashboardKey,
            WafPath = model.WafPath ?? string.Empty
        };

        // Each list below is copied only when present, so a null list leaves the property at
        // whatever WafConfig starts with. Blank or whitespace entries are dropped, and the
        // case-insensitive set merges entries that differ only by case, so "/Admin" and "/admin"
        // become one.
        if (model.WafDisabledRules != null)
            wafConfig.DisabledRules = new HashSet<string>(
                model.WafDisabledRules.Where(r => !string.IsNullOrWhiteSpace(r)),
                StringComparer.OrdinalIgnoreCase);

        if (model.WafWhitelistPaths != null)
            wafConfig.WhitelistPaths = new HashSet<string>(
                model.WafWhitelistPaths.Where(p => !string.IsNullOrWhiteSpace(p)),
                StringComparer.OrdinalIgnoreCase);

        if (model.WafWhitelistIps != null)
            wafConfig.WhitelistIps = new HashSet<string>(
                model.WafWhitelistIps.Where(ip => !string.IsNullOrWhiteSpace(ip)),
                StringComparer.OrdinalIgnoreCase);

        if (model.WafBlockedCountries != null)
            wafConfig.BlockedCountries = new HashSet<string>(
                model.WafBlockedCountries.Where(c => !string.IsNullOrWhiteSpace(c)),
                StringComparer.OrdinalIgnoreCase);

        // Always set, unlike the lists: a null or unrecognised mode becomes Blocked.
        wafConfig.GeoBlockingMode = ParseGeoBlockingMode(model.WafGeoBlockingMode);

        // Copied with a case-insensitive key comparer; if the model holds two keys differing only
        // by case, such as "/api" and "/API", the Dictionary constructor throws ArgumentException
        // and the apply stops before anything is stored.
        if (model.WafPathRateLimits != null)
            wafConfig.PathRateLimits = new Dictionary<string, int>(
                model.WafPathRateLimits,
                StringComparer.OrdinalIgnoreCase);

        // Rules that are null or have a blank MatchValue are skipped. Missing fields get defaults:
        // a new 32-hex-digit GUID as Id, Field "Url", MatchType "Contains", Action Block when
        // unparsable, and Score 10 when the given score is zero or negative.
        if (model.WafCustomRules != null)
            wafConfig.CustomRules = model.WafCustomRules
                .Where(r => r != null && !string.IsNullOrWhiteSpace(r.MatchValue))
                .Select(r => new WafCustomRule
                {
                    Id = r.Id ?? Guid.NewGuid().ToString("N"),
                    Name = r.Name ?? "Custom Rule",
                    Enabled = r.Enabled,
                    Field = r.Field ?? "Url",
                    MatchType = r.MatchType ?? "Contains",
                    MatchValue = r.MatchValue,
                    Action = ParseAction(r.Action),
                    Score = r.Score > 0 ? r.Score : 10,
                    Negate = r.Negate
                })
                .ToList();

        if (model.WafHoneypotPaths != null)
            wafConfig.HoneypotPaths = new HashSet<string>(
                model.WafHoneypotPaths.Where(p => !string.IsNullOrWhiteSpace(p)),
                StringComparer.OrdinalIgnoreCase);

        if (model.WafAllowedFileExtensions != null)
            wafConfig.AllowedFileExtensions = new HashSet<string>(
                model.WafAllowedFileExtensions.Where(e => !string.IsNullOrWhiteSpace(e)),
                StringComparer.OrdinalIgnoreCase);

        // Unlike the other lists, this one also needs at least one entry, so an empty list keeps
        // the WafConfig starting value instead of replacing it with an empty set.
        if (model.WafBlockedFileExtensions != null && model.WafBlockedFileExtensions.Count > 0)
            wafConfig.BlockedFileExtensions = new HashSet<string>(
                model.WafBlockedFileExtensions.Where(e => !string.IsNullOrWhiteSpace(e)),
                StringComparer.OrdinalIgnoreCase);

        // Kept as an ordered list rather than a set, so duplicates and original casing survive;
        // only blank entries are removed.
        if (model.WafCustomBlocklistUrls != null)
            wafConfig.CustomBlocklistUrls = model.WafCustomBlocklistUrls
                .Where(u => !string.IsNullOrWhiteSpace(u))
                .ToList();

        if (model.WafLoginPaths != null)
            wafConfig.LoginPaths = new HashSet<string>(
                model.WafLoginPaths.Where(p => !string.IsNullOrWhiteSpace(p)),
                StringComparer.OrdinalIgnoreCase);

        // ThreatIntelFeed gets settings only when threat intel is on. They are read from the
        // already defaulted wafConfig, so a zero confidence in the model reaches the feed as 90.
        // Nothing here calls the feed when the feature is off.
        if (wafConfig.ThreatIntelEnabled)
        {
            ThreatIntelFeed.Configure(new ThreatIntelConfig
            {
                Enabled = true,
                AbuseIpDbApiKey = wafConfig.AbuseIpDbApiKey,
                AbuseIpDbMinConfidence = wafConfig.AbuseIpDbMinConfidence,
                AbuseIpDbMaxAgeInDays = wafConfig.AbuseIpDbMaxAgeInDays,
                UpdateIntervalHours = wafConfig.ThreatIntelUpdateIntervalHours,
                SpamhausEnabled = wafConfig.SpamhausEnabled,
                BlocklistDeEnabled = wafConfig.BlocklistDeEnabled,
                FireholEnabled = wafConfig.FireholEnabled,
                IpsumEnabled = wafConfig.IpsumEnabled,
                CustomBlocklistUrls = wafConfig.CustomBlocklistUrls
            });
        }

        // The whole domain list is passed with the one wafConfig object; the block-page step below
        // runs only after this store call.
        WafConfigStore.SetConfigGroup(model.Domains, wafConfig);

        foreach (var domain in model.Domains)
        {
            // Pages are set when any one of the five fields is non-empty; otherwise earlier pages
            // for the domain are removed, so clearing all five fields in the model also clears
            // what a previous apply set.
            if (!string.IsNullOrEmpty(wafConfig.CustomBlockPageHtml) ||
                !string.IsNullOrEmpty(wafConfig.CustomRateLimitPageHtml) ||
                !string.IsNullOrEmpty(wafConfig.CustomLogoUrl) ||
                !string.IsNullOrEmpty(wafConfig.CustomSiteName) ||
                !string.IsNullOrEmpty(wafConfig.CustomContactEmail))
            {
                // A separate DomainBlockPages object is built for each domain, all carrying the
                // same values.
                CustomBlockPages.SetCustomPages(domain, new DomainBlockPages
                {
                    BlockPageHtml = wafConfig.CustomBlockPageHtml,
                    RateLimitPageHtml = wafConfig.CustomRateLimitPageHtml,
                    LogoUrl = wafConfig.CustomLogoUrl,
                    SiteName = wafConfig.CustomSiteName,
                    ContactEmail = wafConfig.CustomContactEmail
                });
            }
            else
            {
                CustomBlockPages.RemoveCustomPages(domain);
            }
        }

        // The log line reports counts and flags only, so the webhook URL, webhook secret and API
        // key values are not written out.
        AppLogger.LogInformation(
            $"[WAF] Config set for [{string.Join(", ", model.Domains)}]: " +
            $"Mode={wafConfig.Mode}, Sensitivity={wafConfig.Sensitivity}, " +
            $"RateLimit={wafConfig.RateLimitPerMinute}/min {wafConfig.RateLimitPerSecond}/sec, " +
            $"DisabledRules={wafConfig.DisabledRules.Count}, CustomRules={wafConfig.CustomRules.Count}, " +
            $"Honeypot={wafConfig.HoneypotEnabled}, Webhook={!string.IsNullOrEmpty(wafConfig.WebhookUrl)}, " +
            $"CustomBlockPage={!string.IsNullOrEmpty(wafConfig.CustomBlockPageHtml)}");
    }

    /// <summary>
    /// Clears one domain from both stores that ApplyWafConfig writes to: the WAF config and the
    /// custom block pages.
    /// </summary>
    public static void RemoveWafConfig(string domain)
    {
        WafConfigStore.RemoveConfig(domain);
        CustomBlockPages.RemoveCustomPages(domain);
    }

    /// <summary>
    /// Rebuilds the settings model from a live config, copying every collection into a new list or
    /// dictionary so that editing the returned model leaves config unchanged. Mode and Action
    /// become enum names and Sensitivity its integer value; ParseWafMode and ParseAction read the
    /// names back, and ParseSensitivity maps 1 to 5 back. The PathRateLimits copy uses the default
    /// case-sensitive comparer, unlike the one ApplyWafConfig builds.
    /// </summary>
    public static WAFConfigModel ToWafConfigModel(WafConfig config)
    {
        return new WAFConfigModel
        {
            WafEnabled = config.Enabled,
            WafMode = config.Mode.ToString(),
            WafSensitivity = (int)config.Sensitivity,

            WafDisabledRules = config.DisabledRules.ToList(),
            WafWhitelistPaths = config.WhitelistPaths.ToList(),
            WafWhitelistIps = config.WhitelistIps.ToList(),
            WafBlockedCountries = config.BlockedCountries.ToList(),
            WafGeoBlockingMode = config.GeoBlockingMode.ToString(),

            WafRateLimitPerMinute = config.RateLimitPerMinute,
            WafRateLimitPerSecond = config.RateLimitPerSecond,
            WafPathRateLimits = new Dictionary<string, int>(config.PathRateLimits),

            WafCustomRules = config.CustomRules.Select(r => new WafCustomRuleModel
            {
                Id = r.Id,
                Name = r.Name,
                Enabled = r.Enabled,
                Field = r.Field,
                MatchType = r.MatchType,
                MatchValue = r.MatchValue,
                Action = r.Action.ToString(),
                Score = r.Score,
                Negate = r.Negate
            }).ToList(),

            WafMaxRequestBodySize = config.MaxRequestBodySize,
            WafMaxUrlLength = config.MaxUrlLength,

            WafWebhookUrl = config.WebhookUrl,
            WafWebhookSecret = config.WebhookSecret,

            WafHoneypotEnabled = config.HoneypotEnabled,
            WafHoneypotPaths = config.HoneypotPaths.ToList(),
            WafMaxUploadSize = config.MaxUploadSize,
            WafAllowedFileExtensions = config.AllowedFileExtensions.ToList(),
            WafBlockedFileExtensions = config.BlockedFileExtensions.ToList(),
            WafGraphQLMaxDepth = config.GraphQLMaxDepth,
            WafGraphQLBlockIntrospection = config.GraphQLBlockIntrospection,

            WafWebSocketInspectionEnabled = config.WebSocketInspectionEnabled,
            WafWebSocketMaxFrameSize = config.WebSocketMaxFrameSize,
            WafWebSocketMaxTextLength = config.WebSocketMaxTextLength,
            WafWebSocketMaxFramesPerSecond = config.WebSocketMaxFramesPerSecond,

            WafThreatIntelEnabled = config.ThreatIntelEnabled,
            WafAbuseIpDbApiKey = config.AbuseIpDbApiKey,
            WafAbuseIpDbMinConfidence = config.AbuseIpDbMinConfidence,
            WafAbuseIpDbMaxAgeInDays = config.AbuseIpDbMaxAgeInDays,
            WafThreatIntelUpdateIntervalHours = config.ThreatIntelUpdateIntervalHours,
            WafSpamhausEnabled = config.SpamhausEnabled,
            WafBlocklistDeEnabled = config.BlocklistDeEnabled,
            WafFireholEnabled = config.FireholEnabled,
            WafIpsumEnabled = config.IpsumEnabled,
            WafCustomBlocklistUrls = config.CustomBlocklistUrls.ToList(),

            WafAdaptiveRateLimitEnabled = config.AdaptiveRateLimitEnabled,
            WafDomainRateLimitPerMinute = config.DomainRateLimitPerMinute,

            WafTlsFingerprintEnabled = config.TlsFingerprintEnabled,

            WafApiSchemaValidationEnabled = config.ApiSchemaValidationEnabled,
            WafApiJsonMaxDepth = config.ApiJsonMaxDepth,
            WafApiJsonMaxKeys = config.ApiJsonMaxKeys,

            WafCredentialStuffingEnabled = config.CredentialStuffingEnabled,
            WafLoginPaths = config.LoginPaths.ToList(),
            WafMaxLoginAttemptsPerMinute = config.MaxLoginAttemptsPerMinute,
            WafMaxLoginAttemptsPerHour = config.MaxLoginAttemptsPerHour,

            WafCustomBlockPageHtml = config.CustomBlockPageHtml,
            WafCustomRateLimitPageHtml = config.CustomRateLimitPageHtml,
            WafCustomLogoUrl = config.CustomLogoUrl,
            WafCustomSiteName = config.CustomSiteName,
            WafCustomContactEmail = config.CustomContactEmail,
            WafDashboardKey = config.DashboardKey,
            WafPath = config.WafPath
        };
    }

    /// <summary>
    /// Case-insensitive: "DetectionOnly" or "detectiononly" gives DetectionOnly; null, empty or any
    /// other text such as "Prevention" gives Prevention.
    /// </summary>
    private static WafMode ParseWafMode(string? mode) => mode?.ToLowerInvariant() switch
    {
        "detectiononly" => WafMode.DetectionOnly,
        _ => WafMode.Prevention
    };

    /// <summary>
    /// Levels 1 to 5 map in order from Low to Paranoid; 0 (unset), negatives and values above 5
    /// fall back to Standard, the same result as 3.
    /// </summary>
    private static WafSensitivity ParseSensitivity(int level) => level switch
    {
        1 => WafSensitivity.Low,
        2 => WafSensitivity.Medium,
        3 => WafSensitivity.Standard,
        4 => WafSensitivity.High,
        5 => WafSensitivity.Paranoid,
        _ => WafSensitivity.Standard
    };

    /// <summary>
    /// Only "allowedonly", in any case, selects AllowedOnly; null or anything else means Blocked.
    /// </summary>
    private static GeoBlockingMode ParseGeoBlockingMode(string? mode) => mode?.ToLowerInvariant() switch
    {
        "allowedonly" => GeoBlockingMode.AllowedOnly,
        _ => GeoBlockingMode.Blocked
    };

    /// <summary>
    /// Lowercases the name before matching, so "Challenge" and "CHALLENGE" both give Challenge;
    /// null or an unknown name such as "deny" gives Block.
    /// </summary>
    private static WafAction ParseAction(string? action) => action?.ToLowerInvariant() switch
    {
        "block" => WafAction.Block,
        "log" => WafAction.Log,
        "challenge" => WafAction.Challenge,
        "captcha" => WafAction.Captcha,
        "allow" => WafAction.Allow,
        "drop" => WafAction.Drop,
        _ => WafAction.Block
    };
}
