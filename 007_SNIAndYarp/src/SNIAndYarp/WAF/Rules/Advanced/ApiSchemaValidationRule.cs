using System.Text.RegularExpressions;
using System.Text.Json;


namespace SNIAndYarp.WAF.Rules.Advanced;

/// <summary>
/// API şema doğrulama kuralı (ADV-006).
///
/// API endpoint'lerine gelen isteklerin yapısal bütünlüğünü kontrol eder:
/// 1. Content-Type uyumsuzluğu — API endpoint'inde beklenmeyen Content-Type
/// 2. HTTP method doğrulaması — API endpoint'inde standart dışı method'lar
/// 3. JSON key sayısı limiti — Aşırı fazla key ile DoS
/// 4. JSON derinlik limiti — Derin nested JSON ile stack overflow DoS
/// 5. Prototype pollution — Tehlikeli JSON key'leri
/// 6. API path tespiti — /api, /graphql, /v1, /v2 gibi path'leri otomatik tanır
/// </summary>
public sealed class ApiSchemaValidationRule : RuleBase
{
    public override string RuleId => "ADV-006";
    public override string RuleName => "API Schema Validation";
    public override string Category => "Advanced";
    public override int Priority => 26;

    /// <summary>API endpoint path pattern'ları.</summary>
    private static readonly Regex _apiPathPattern = CompilePattern(
        @"^/(?:api|graphql|v[0-9]+|rest|json|ws)(?:/|$)",
        RegexOptions.None);

    /// <summary>
    /// Prototype pollution koruması için engellenmiş JSON key'leri.
    /// __proto__, constructor, prototype gibi key'ler JavaScript prototype chain'i manipüle eder.
    /// Attacker bunları kullanarak global Object.prototype'a property ekleyebilir.
    /// </summary>
    private static readonly HashSet<string> _dangerousKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "__proto__",
        "constructor",
        "prototype",
        "__defineGetter__",
        "__defineSetter__",
        "__lookupGetter__",
        "__lookupSetter__",
        "_proto_",
        "__proto",
        "proto__",
    };

    /// <summary>Maksimum JSON derinliği (nested object/array).</summary>
    private const int MaxJsonDepth = 20;

    /// <summary>Maksimum JSON toplam key sayısı.</summary>
    private const int MaxJsonKeys = 500;

    /// <summary>Maksimum JSON string değer uzunluğu.</summary>
    private const int MaxJsonStringValueLength = 65536; // 64KB per string value

    /// <summary>Maksimum JSON array eleman sayısı.</summary>
    private const int MaxJsonArrayLength = 1000;

    public override async Task<List<WafRuleMatch>> EvaluateAsync(WafRequestContext context)
    {
        var matches = new List<WafRuleMatch>();

        // API şema doğrulama config'den açık/kapalı kontrol (varsayılan: açık)
        if (!context.Config.ApiSchemaValidationEnabled)
            return matches;

        // Config'den API limit değerleri
        var maxJsonDepth = context.Config.ApiJsonMaxDepth > 0 ? context.Config.ApiJsonMaxDepth : MaxJsonDepth;
        var maxJsonKeys = context.Config.ApiJsonMaxKeys > 0 ? context.Config.ApiJsonMaxKeys : MaxJsonKeys;


        // Anchored at the start: "/api/x" and "/v2" match, "/myapi" and "/apiv1" do not.
        var isApiEndpoint = _apiPathPattern.IsMatch(context.Path);
        // Assumes ContentType is non-null; any type containing "json", e.g.
        // "application/vnd.api+json", enables body checks even off API paths.
        var hasJsonBody = context.ContentType.Contains("json", StringComparison.OrdinalIgnoreCase);

        // Sadece API endpoint'leri veya JSON body'li istekleri kontrol et
        if (!isApiEndpoint && !hasJsonBody)
            return matches;

        // ── 1. Content-Type uyumsuzluğu ──
        if (isApiEndpoint && context.ContentLength > 0)
        {
            // Unreachable when hasJsonBody was the trigger, since an empty ContentType cannot
            // contain "json".
            if (string.IsNullOrEmpty(context.ContentType))
            {
                matches.Add(CreateMatch(3, "API request with body but no Content-Type header",
                    "missing", "Content-Type"));
            }
            else if (context.Method != "GET" && context.Method != "HEAD" && context.Method != "OPTIONS" && context.Method != "DELETE")
            {
                // POST/PUT/PATCH isteklerinde Content-Type şüpheli bir değere mi bakıyor?
                var ct = context.ContentType.ToLowerInvariant();
                var isStandardApiType = ct.Contains("json") ||
                    ct.Contains("xml") ||
                    ct.Contains("x-www-form-urlencoded") ||
                    ct.Contains("multipart/form-data") ||
                    ct.Contains("text/plain") ||
                    ct.Contains("octet-stream") ||
                    ct.Contains("protobuf") ||
                    ct.Contains("grpc") ||
                    ct.Contains("msgpack");

                if (!isStandardApiType)
                {
                    matches.Add(CreateMatch(2, $"Unusual Content-Type for API endpoint: {TruncateMatch(context.ContentType, 60)}",
                        context.ContentType, "Content-Type"));
                }
            }
        }

        // ── 2. HTTP Method validation for API paths ──
        if (isApiEndpoint)
        {
            var methodUpper = context.Method.ToUpperInvariant();
            // TRACE, CONNECT, DEBUG, PROPFIND gibi sıra dışı method'lar
            if (methodUpper != "GET" && methodUpper != "POST" && methodUpper != "PUT" &&
                methodUpper != "PATCH" && methodUpper != "DELETE" && methodUpper != "HEAD" &&
                methodUpper != "OPTIONS")
            {
                matches.Add(CreateMatch(5, $"Non-standard HTTP method on API endpoint: {methodUpper}",
                    methodUpper, "Method"));
            }
        }

        // ── 3. JSON Body Validation ──
        if (hasJsonBody && context.ContentLength > 0)
        {
            try
            {
                // The 64 KB string limit is reused as the body read limit, so the string-length
                // check during traversal can never trigger on a body this size.
                var body = await context.GetRequestBodyAsync(MaxJsonStringValueLength);
                if (!string.IsNullOrEmpty(body))
                {
                    // The configured limits replace the defaults only when positive; zero or
                    // negative values fall back to 20 depth and 500 keys.
                    var jsonViolations = ValidateJsonBody(body, maxJsonDepth, maxJsonKeys);
                    matches.AddRange(jsonViolations);
                }
            }
            catch
            {
                // Body okuma hatası — geçici
            }
        }

        // ── 4. Query String Validation for API endpoints ──
        if (isApiEndpoint && !string.IsNullOrEmpty(context.QueryString))
        {
            var qsViolations = ValidateQueryParameters(context.QueryString);
            matches.AddRange(qsViolations);
        }

        return matches;
    }

    /// <summary>JSON body şema ve güvenlik doğrulaması yap.</summary>
    private List<WafRuleMatch> ValidateJsonBody(string body, int maxDepthLimit, int maxKeysLimit)
    {
        var matches = new List<WafRuleMatch>();

        if (body.AsSpan().Trim().Length == 0)
            return matches;

        try
        {
            var doc = JsonDocument.Parse(body, new JsonDocumentOptions
            {
                MaxDepth = maxDepthLimit + 5,
                AllowTrailingCommas = true, // Gevşek parse — trailing comma serbest
                CommentHandling = JsonCommentHandling.Skip,
            });

            using (doc)
            {
                // Derinlik ve key sayısı kontrolü
                var totalKeys = 0;
                var maxFoundDepth = 0;
                TraverseJsonElement(doc.RootElement, 0, ref totalKeys, ref maxFoundDepth, matches, maxDepthLimit);

                // The key count includes keys in nested objects; array elements themselves are not
                // counted.
                if (totalKeys > maxKeysLimit)
                {
                    matches.Add(CreateMatch(4,
                        $"JSON body has excessive keys: {totalKeys} (max: {maxKeysLimit})",
                        totalKeys.ToString(), "Body-JSON-Keys"));
                }

                if (maxFoundDepth > maxDepthLimit)
                {
                    matches.Add(CreateMatch(6,
                        $"JSON nesting depth too high: {maxFoundDepth} (max: {maxDepthLimit})",
                        maxFoundDepth.ToString(), "Body-JSON-Depth"));
                }
            }
        }
        catch (JsonException)
        {
            // JSON parse hatası
            matches.Add(CreateMatch(4,
                "Malformed JSON body — parse error",
                TruncateMatch(body, 100), "Body-JSON"));
        }

        return matches;
    }

    /// <summary>JSON element ağacını dolaşır — key sayısı, derinlik, string uzunluğu, dizi boyutu.</summary>
    private void TraverseJsonElement(
        JsonElement element,
        int depth,
        ref int keyCount,
        ref int maxDepth,
        List<WafRuleMatch> matches,
        int maxDepthLimit)
    {
        // The root is depth 0, so {"a":{"b":1}} reaches depth 2 at the value 1.
        if (depth > maxDepth) maxDepth = depth;

        // Erken çıkış: derinlik limiti aşıldıysa daha fazla traverse etme
        if (depth > maxDepthLimit + 5) return;

        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var prop in element.EnumerateObject())
                {
                    // Each key is counted before the dangerous-key check, and duplicates are
                    // counted every time they appear.
                    keyCount++;

                    // ── Dangerous key kontrolü (prototype pollution) ──
                    if (_dangerousKeys.Contains(prop.Name))
                    {
                        matches.Add(CreateMatch(8,
                            $"Prototype pollution attempt: dangerous JSON key '{prop.Name}'",
                            prop.Name, "Body-JSON-Key"));
                    }

                    // ── Uzun key name kontrolü ──
                    if (prop.Name.Length > 256)
                    {
                        matches.Add(CreateMatch(3,
                            $"Unusually long JSON key name: {prop.Name.Length} chars",
                            TruncateMatch(prop.Name, 60), "Body-JSON-Key"));
                    }

                    TraverseJsonElement(prop.Value, depth + 1, ref keyCount, ref maxDepth, matches, maxDepthLimit);
                }
                break;

            case JsonValueKind.Array:
                var arrayCount = 0;
                foreach (var item in element.EnumerateArray())
                {
                    arrayCount++;
                    if (arrayCount > MaxJsonArrayLength)
                    {
                        matches.Add(CreateMatch(4,
                            $"JSON array too large: >{MaxJsonArrayLength} elements",
                            arrayCount.ToString(), "Body-JSON-Array"));
                        // Stops at element 1001, so later elements are neither counted nor checked
                        // for keys or depth.
                        return; // Çok büyük dizi — daha fazlaya bakma
                    }
                    TraverseJsonElement(item, depth + 1, ref keyCount, ref maxDepth, matches, maxDepthLimit);
                }
                break;

            case JsonValueKind.String:
                var strValue = element.GetString();
                if (strValue != null && strValue.Length > MaxJsonStringValueLength)
                {
                    matches.Add(CreateMatch(3,
                        $"JSON string value too long: {strValue.Length} chars (max: {MaxJsonStringValueLength})",
                        $"length={strValue.Length}", "Body-JSON-Value"));
                }
                break;
        }
    }

    /// <summary>API endpoint'leri için query string parametrelerini doğrula.</summary>
    private List<WafRuleMatch> ValidateQueryParameters(string queryString)
    {
        var matches = new List<WafRuleMatch>();

        // queryString "?" ile başlıyor olabilir — temizle
        var raw = queryString.StartsWith('?') ? queryString[1..] : queryString;
        if (string.IsNullOrEmpty(raw))
            return matches;

        // Empty segments from "a=1&&b=2" count as parameters and repeat as the empty key.
        var pairs = raw.Split('&');
        if (pairs.Length > 50)
        {
            matches.Add(CreateMatch(4,
                $"Excessive query parameters on API endpoint: {pairs.Length} (max: 50)",
                pairs.Length.ToString(), "QueryString-Count"));
        }

        // HTTP Parameter Pollution (HPP) genel kontrolü — aynı parametre tekrarı
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var duplicateCount = 0;
        foreach (var pair in pairs)
        {
            var eqPos = pair.IndexOf('=');
            var key = eqPos >= 0 ? pair[..eqPos] : pair;
            var value = eqPos >= 0 && eqPos < pair.Length - 1 ? pair[(eqPos + 1)..] : string.Empty;

            // Case-insensitive: "id=1&ID=2" counts as one duplicate; a key seen three times adds
            // two.
            if (!seenKeys.Add(key))
                duplicateCount++;

            // Parametre değer boyut limiti
            if (value.Length > 8192)
            {
                matches.Add(CreateMatch(3,
                    $"Oversized query parameter value: {key} ({value.Length} chars)",
                    TruncateMatch(key, 60), "QueryString-Value"));
            }
        }

        // Up to 3 repeats are allowed, so array-style parameters like "tag=a&tag=b" are not
        // flagged.
        if (duplicateCount > 3)
        {
            matches.Add(CreateMatch(4,
                $"HTTP Parameter Pollution: {duplicateCount} duplicate query parameters",
                duplicateCount.ToString(), "QueryString-HPP"));
        }

        return matches;
    }

    private WafRuleMatch CreateMatch(int score, string description, string matchedValue, string matchedField) => new()
    {
        RuleId = RuleId, RuleName = RuleName, Category = Category,
        Score = score, Description = description,
        MatchedValue = matchedValue, MatchedField = matchedField,
    };
}
