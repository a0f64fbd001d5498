/*
 * Runs an ordered list of configured HTTP steps against a device's web interface and builds each
 * request from templates filled with the device's credentials and with values captured from
 * earlier responses. ExecuteStepsAsync drives the sequence. It skips a login that is still within
 * its session window, or finds a password encoding through TryFindWorkingEncodingAsync when none
 * is configured. It then renders URL, headers, cookies and body through Render, sends the request,
 * and collects cookies and tokens into the shared _globalCookies and _globalTokens dictionaries,
 * which later steps and later runs on the same instance read. Render finds $function(...) calls
 * with NextFunction, MatchingParen and SplitTopLevel, evaluates them in ApplyFunction, and fills
 * plain text through Substitute. A step whose response check fails is retried up to its
 * MaxRetries, and some responses restart the whole list from the login step.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using WelleLia.Models.Devices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WelleLia.Services.StickRequest;

/// <summary>
/// All session state (cookie store, captured cookies and tokens, the resolved encoding and the
/// login timestamp) lives on the instance, so it carries over between calls to ExecuteStepsAsync on
/// the same object, and concurrent calls share and change the same dictionaries.
/// </summary>
public class GenericHttpStepExecutor
{
    private readonly HttpClient _client;
    /// <summary>
    /// The handler writes Set-Cookie responses into this container automatically, and cookies from
    /// step.Cookies are added to it for the request URI.
    /// </summary>
    private readonly CookieContainer _cookieContainer;
    /// <summary>
    /// Name-to-value cookies sent as an explicit Cookie header on every later request; filled from
    /// Set-Cookie when a step sets StoreCookiesForNextSteps, and from ExtractCookiesFromContent.
    /// </summary>
    private readonly Dictionary<string, string> _globalCookies = new();
    /// <summary>
    /// Captured values by name: Substitute replaces "_name_" with them, $ifset tests them,
    /// UseGlobalTokens copies them into headers, and RefreshTokensFromHeaders updates them from
    /// response headers.
    /// </summary>
    private readonly Dictionary<string, string> _globalTokens = new();
    private string _resolvedPasswordEncoding;
    /// <summary>
    /// Set to true even when the probe finds no encoding, so probing happens at most once per
    /// instance and a null resolved encoding then means plain text.
    /// </summary>
    private bool _encodingResolved;
    /// <summary>
    /// Time the last login step started; MinValue means no live session, and it is reset to
    /// MinValue wherever a re-login must be forced.
    /// </summary>
    private DateTime dateTimeTimeout = DateTime.MinValue;

    public GenericHttpStepExecutor()
    {
        _cookieContainer = new CookieContainer();
        // Cookies are handled both by this container and by the manual Cookie header, and gzip or
        // deflate responses are decompressed before they are read as strings.
        var handler = new HttpClientHandler
        {
            UseProxy = false,
            CookieContainer = _cookieContainer,
            UseCookies = true,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => true,
        };
        _client = new HttpClient(handler);
    }

    /// <summary>
    /// Starts with the stale-session flag off, which allows exactly one automatic restart when a
    /// reused session turns out to be rejected.
    /// </summary>
    public Task ExecuteStepsAsync(UserUsbDevice device, List<UsbDeviceHttpStep> steps)
        => ExecuteStepsAsync(device, steps, false);

    private async Task ExecuteStepsAsync(UserUsbDevice device, List<UsbDeviceHttpStep> steps, bool retryingStaleSession)
    {
        // Raw response text per step Id, or null when every attempt failed;
        // DynamicBodyHttpRequestId looks up earlier bodies here. Results are inserted with Add, so
        // step Ids must be unique within the list.
        var stepResults = new Dictionary<Guid, string>();
        // Becomes true once a login step is skipped because its session is still fresh, which
        // turns on the stale-session check for every later response in this run.
        var reusedSession = false;
        // OrderBy is stable, so steps with the same Order run in list order.
        foreach (var step in steps.OrderBy(x => x.Order))
        {
            // Any step whose body contains "stickgateway" in any letter case is never sent.
            if (step.Body?.Contains("stickgateway", StringComparison.OrdinalIgnoreCase) == true)
                continue;
            if (step.IsLoginStep)
            {
                if (step.TimeoutForSessions != null)
                {
                    // Example: last login at 10:00 with a five-minute TimeoutForSessions; a run at
                    // 10:03 skips the login step, a run at 10:06 logs in again. With the timestamp
                    // at MinValue the sum lies far in the past, so the login always runs.
                    if (dateTimeTimeout.Add(step.TimeoutForSessions.Value) > DateTime.Now)
                    {
                        reusedSession = true;
                        continue;
                    }
                }
                // Stamped before the request is sent, so a login that then fails still opens a new
                // session window.
                dateTimeTimeout = DateTime.Now;

                // Password encoding not specified on the step: discover the encoding the
                // device expects by probing the login endpoint once, then reuse it.
                if (string.IsNullOrEmpty(step.PasswordEncoding) && !_encodingResolved)
                {
                    // The probe's own successful request serves as the login, so the step is not
                    // sent a second time; if no encoding worked, the login step is still not sent
                    // in this run.
                    _resolvedPasswordEncoding = await TryFindWorkingEncodingAsync(device, step).ConfigureAwait(false);
                    _encodingResolved = true;
                    continue;
                }
            }

            // The effective password encoding is, in priority order:
            //   1) the encoding configured on the step itself,
            //   2) the encoding discovered by the login probe.
            // When neither is known, credentials are sent as plain text.

            // Each HTTP attempt is bounded by a 10 second timeout.
            string responseContent = null;
            // Do-while runs the body at least once, even when MaxRetries is zero or negative.
            int attempt = 0;
            do
            {
                attempt++;
                // Cancels SendAsync after ten seconds; the resulting cancellation exception is
                // handled like any failed attempt.
                var stepCancel = new CancellationTokenSource(10_000);
                try
                {
                    var passwordEncoding = !string.IsNullOrEmpty(step.PasswordEncoding)
                        ? step.PasswordEncoding
                        : _encodingResolved ? _resolvedPasswordEncoding : null;
                    // Unlike the password, the username encoding is never discovered; only the
                    // step's own value is used.
                    var usernameEncoding = !string.IsNullOrEmpty(step.UsernameEncoding) ? step.UsernameEncoding : null;

                    // Step URLs are templates appended directly to WebUrl, so any separating slash
                    // must come from one of the two strings.
                    var url = device.WebUrl + Render(step.Url, device, passwordEncoding, usernameEncoding);
                    // HttpMethod rejects a null or empty Method by throwing, which counts as a
                    // failed attempt.
                    var request = new HttpRequestMessage(new HttpMethod(step.Method), url);

                    if (!string.IsNullOrEmpty(step.Headers))
                    {
                        // Runs while request.Content is still null, so a header rejected by the
                        // request headers is not moved to content headers here; the body's type
                        // comes from step.ContentType further down.
                        ApplyHeaders(request, step.Headers, device);
                    }

                    if (!string.IsNullOrEmpty(step.Cookies))
                    {
                        try
                        {
                            // Cookies are read as a JSON object first; if that parse or adding a
                            // cookie throws, the text is read again as "name=value; name=value".
                            var parsedCookies = JsonConvert.DeserializeObject<Dictionary<string, string>>(step.Cookies);
                            foreach (var cookie in parsedCookies)
                                _cookieContainer.Add(new Uri(url),
                                    new Cookie(cookie.Key,
                                        Render(cookie.Value, device, passwordEncoding, usernameEncoding)));
                        }
                        catch (Exception)
                        {
                            foreach (var part in step.Cookies.Split(';'))
                            {
                                // Splitting with a limit of two keeps '=' inside values, e.g.
                                // "sid=ab=c" gives name "sid" and value "ab=c".
                                var kv = part.Split('=', 2);
                                if (kv.Length == 2)
                                    _cookieContainer.Add(new Uri(url),
                                        new Cookie(kv[0].Trim(),
                                            Render(kv[1].Trim(), device, passwordEncoding, usernameEncoding)));
                            }
                        }
                    }

                    if (_globalCookies.Count > 0)
                    {
                        // Example: captured cookies sid=1 and lang=en become the header "sid=1;
                        // lang=en".
                        var cookieHeader = string.Join("; ",
                            _globalCookies.Select(kv => $"{kv.Key}={kv.Value}"));
                        request.Headers.TryAddWithoutValidation("Cookie", cookieHeader);
                    }

                    if (!string.IsNullOrEmpty(step.UseGlobalTokens))
                    {
                        try
                        {
                            // Maps header name to token name, e.g. {"X-Auth":"token"} sends X-Auth
                            // with the stored "token" value; tokens not yet captured are skipped,
                            // and malformed JSON is ignored.
                            var headerMaps = JsonConvert.DeserializeObject<Dictionary<string, string>>(step.UseGlobalTokens);
                            foreach (var map in headerMaps)
                            {
                                if (_globalTokens.TryGetValue(map.Value, out var tokenValue))
                                    request.Headers.TryAddWithoutValidation(map.Key, tokenValue);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // A dynamic body needs at least one earlier result, and it uses only the
                    // response of the step named by DynamicBodyHttpRequestId.
                    if (!string.IsNullOrEmpty(step.DynamicBodyFromStepResponseJsonPath) && stepResults.Count > 0)
                    {
                        var content = step.DynamicBodyHttpRequestId is { } bodyStepId && stepResults.TryGetValue(bodyStepId, out var bodyContent) ? bodyContent : null;
                        if (!string.IsNullOrWhiteSpace(content))
                        {
                            try
                            {
                                string accessToken = content;
                                // The value is taken in this order: JSON path when the step says
                                // JSON and the content looks like JSON, else an XML element with
                                // that name, else the first regex group; if none applies, the
                                // whole response text is used.
                                if (step.DynamicBodyIsJson && IsJson(content))
                                {
                                    var jToken = JToken.Parse(content);
                                    accessToken = jToken.SelectToken(step.DynamicBodyFromStepResponseJsonPath)?.ToString();
                                }
                                else if (IsXml(content))
                                {
                                    try
                                    {
                                        var xDoc = XDocument.Parse(content);
                                        // The configured path is used as an element name here; a
                                        // plain name matches only elements without a namespace.
                                        var element = xDoc.Descendants(step.DynamicBodyFromStepResponseJsonPath).FirstOrDefault();
                                        accessToken = element?.Value;
                                        if (string.IsNullOrEmpty(accessToken) && !string.IsNullOrEmpty(step.ExtractRegex))
                                        {
                                            var m = Regex.Match(content, step.ExtractRegex);
                                            if (m.Success && m.Groups.Count > 1)
                                                accessToken = m.Groups[1].Value;
                                        }
                                    }
                                    catch 
                                    {
                                        if (!string.IsNullOrEmpty(step.ExtractRegex))
                                        {
                                            var m = Regex.Match(content, step.ExtractRegex);
                                            if (m.Success && m.Groups.Count > 1)
                                                accessToken = m.Groups[1].Value;
                                        }
                                    }
                                }
                                else if (!string.IsNullOrEmpty(step.ExtractRegex))
                                {
                                    var m = Regex.Match(content, step.ExtractRegex);
                                    if (m.Success && m.Groups.Count > 1)
                                        accessToken = m.Groups[1].Value;
                                }

                                // This overwrites Body on the step object itself, so the built
                                // body stays on that step for any later run with the same list; a
                                // JSON path that finds nothing leaves accessToken null and the
                                // body unchanged.
                                if (accessToken != null)
                                    step.Body = step.DynamicBodyBuildBodyFromJToken.Replace("_token_jalvolor_", accessToken);

                                // Also store the dynamically resolved token so later steps can reference it via _<name>_.
                                if (!string.IsNullOrEmpty(step.TokenNameToStore) && !string.IsNullOrEmpty(accessToken))
                                    _globalTokens[step.TokenNameToStore] = accessToken;
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(step.Body))
                    {
                        // Example: "a=$md5(_password_jalvolor_)" renders as "a=" followed by the
                        // lowercase hex MD5 of the password, after the password has first been
                        // encoded with passwordEncoding.
                        var renderedBody = Render(step.Body, device, passwordEncoding, usernameEncoding);
                        if (step.AttachBodyAsQueryString)
                        {
                            // Example: with URL "/a?x=1" and body "y=2" the request goes to
                            // "/a?x=1&y=2"; without an existing query it becomes "/a?y=2".
                            var sep = request.RequestUri.Query.Length > 0 ? "&" : "?";
                            request.RequestUri = new Uri(request.RequestUri + sep + renderedBody);
                        }
                        else if (step.Method == "POST" || step.Method == "PUT" || step.Method == "PATCH")
                        {
                            // An explicit ContentType always wins; without one, a body that looks
                            // like XML is sent as text/xml and anything else as JSON.
                            var contentType = "application/json";
                            if (IsXml(renderedBody) && string.IsNullOrEmpty(step.ContentType))
                                contentType = "text/xml";
                            else if (!string.IsNullOrEmpty(step.ContentType))
                                contentType = step.ContentType;

                            request.Content = CreateContent(renderedBody, contentType);
                        }
                    }

                    // A non-success status does not throw; it reaches the checks below as ordinary
                    // content.
                    var response = await _client.SendAsync(request, stepCancel.Token).ConfigureAwait(false);
                    responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    // Refresh stored tokens from matching response headers.
                    RefreshTokensFromHeaders(response);

                    // When a reused session yields an error response, expire it and
                    // re-run the sequence once from the login step.
                    if (reusedSession && !retryingStaleSession && IsErrorResponse(response, responseContent))
                    {
                        dateTimeTimeout = DateTime.MinValue;
                        await ExecuteStepsAsync(device, steps, retryingStaleSession: true).ConfigureAwait(false);
                        return;
                    }

                    if (step.StoreCookiesForNextSteps && response.Headers.TryGetValues("Set-Cookie", out var setCookieHeaders))
                    {
                        foreach (var header in setCookieHeaders)
                        {
                            // Only the first "name=value" before ';' is kept, and the split has no
                            // limit, so a value that itself contains '=' gives more than two parts
                            // and is not stored.
                            var kv = header.Split(';')[0].Split('=');
                            if (kv.Length == 2)
                                _globalCookies[kv[0].Trim()] = kv[1].Trim();
                        }
                    }

                    // JSON paths or XML elements are used depending on the response's shape, then
                    // regex patterns are applied in either case; any exception silently ends the
                    // remaining captures for this step.
                    try
                    {
                        if (IsJson(responseContent) && !string.IsNullOrEmpty(step.StoreResponseValuesJsonPaths))
                        {
                            var jObj = JToken.Parse(responseContent);
                            var pathsToStore = JsonConvert.DeserializeObject<Dictionary<string, string>>(step.StoreResponseValuesJsonPaths);
                            foreach (var pathMap in pathsToStore)
                            {
                                var tok = jObj.SelectToken(pathMap.Value);
                                if (tok != null)
                                    _globalTokens[pathMap.Key] = tok.ToString();
                            }
                        }
                        else if (IsXml(responseContent) && !string.IsNullOrEmpty(step.StoreResponseValuesXmlElements))
                        {
                            var xdoc = XDocument.Parse(responseContent);
                            var elementsToStore = JsonConvert.DeserializeObject<Dictionary<string, string>>(step.StoreResponseValuesXmlElements);
                            foreach (var elMap in elementsToStore)
                            {
                                var element = xdoc.Descendants(elMap.Value).FirstOrDefault();
                                if (element != null)
                                    _globalTokens[elMap.Key] = element.Value;
                            }
                        }

                        if (!string.IsNullOrEmpty(step.StoreResponseValuesRegexPatterns))
                        {
                            var patternsToStore = JsonConvert.DeserializeObject<Dictionary<string, string>>(step.StoreResponseValuesRegexPatterns);
                            foreach (var pattMap in patternsToStore)
                            {
                                // A pattern needs a capture group; only group 1 is stored, and a
                                // match without groups stores nothing.
                                var m = Regex.Match(responseContent, pattMap.Value);
                                if (m.Success && m.Groups.Count > 1)
                                {
                                    _globalTokens[pattMap.Key] = m.Groups[1].Value;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // Extractors using the first regex group: { "name": "pattern" }
                    if (!string.IsNullOrEmpty(step.ExtractRegexes))
                    {
                        try
                        {
                            // A bad pattern or malformed map throws out of the loop, so entries
                            // after it are not captured.
                            var regexMaps = JsonConvert.DeserializeObject<Dictionary<string, string>>(step.ExtractRegexes);
                            foreach (var regMap in regexMaps)
                            {
                                var m = Regex.Match(responseContent, regMap.Value);
                                if (m.Success && m.Groups.Count > 1)
                                {
                                    _globalTokens[regMap.Key] = m.Groups[1].Value;
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    if (step.ExtractCookiesFromContent != null)
                    {
                        // This parse is outside any local try, so malformed JSON here makes the
                        // whole attempt fail and be retried; errors from single patterns below are
                        // swallowed per entry.
                        var cookieRegexes = JsonConvert.DeserializeObject<Dictionary<string, string>>(step.ExtractCookiesFromContent);
                        foreach (var cookieRegex in cookieRegexes)
                        {
                            try
                            {
                                Match m = Regex.Match(responseContent, pattern: cookieRegex.Value);
                                if (m.Success && m.Groups.Count > 1)
                                {
                                    _globalCookies[cookieRegex.Key] = m.Groups[1].Value;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    // With ExpectedJsonPath set the step counts as done only when the response
                    // matches ExpectedValue; otherwise it is retried after RetryDelayMs.
                    if (!string.IsNullOrEmpty(step.ExpectedJsonPath))
                    {
                        var isMatched = false;
                        try
                        {
                            if (step.ExpectedIsJsonPath && IsJson(responseContent))
                            {
                                var jRes = JToken.Parse(responseContent);
                                var tok = jRes.SelectToken(step.ExpectedJsonPath);
                                var tokenStr = tok?.ToString();
                                isMatched = (tokenStr == step.ExpectedValue);
                                // A value equal to ExpectedGoUserPasswordStep means the device
                                // wants a fresh login: the session is expired and the whole list
                                // restarts through the public overload, and this run ends.
                                if (!isMatched && step.ExpectedGoUserPasswordStep != null && tokenStr == step.ExpectedGoUserPasswordStep)
                                {
                                    dateTimeTimeout = DateTime.MinValue;
                                    await ExecuteStepsAsync(device, steps).ConfigureAwait(false);
                                    return;
                                }
                            }
                            else
                            {
                                if (IsXml(responseContent))
                                {
                                    try
                                    {
                                        var xDoc = XDocument.Parse(responseContent);
                                        var element = xDoc.Descendants(step.ExpectedJsonPath).FirstOrDefault();
                                        var elementValue = element?.Value;
                                        isMatched = (elementValue == step.ExpectedValue);
                                        if (!isMatched && step.ExpectedGoUserPasswordStep != null && elementValue == step.ExpectedGoUserPasswordStep)
                                        {
                                            dateTimeTimeout = DateTime.MinValue;
                                            await ExecuteStepsAsync(device, steps).ConfigureAwait(false);
                                            return;
                                        }
                                    }
                                    catch
                                    {
                                        // When the text looks like XML but does not parse, a plain
                                        // substring check is used instead.
                                        isMatched = responseContent.Contains(step.ExpectedValue);
                                    }
                                }
                                else
                                {
                                    isMatched = responseContent.Contains(step.ExpectedValue);
                                    // Substring checks call Contains with the configured strings,
                                    // so a null ExpectedValue or, after a miss, a null
                                    // ExpectedGoUserPasswordStep throws, and the catch below
                                    // treats it as a failed attempt.
                                    if (!isMatched && responseContent.Contains(step.ExpectedGoUserPasswordStep))
                                    {
                                        dateTimeTimeout = DateTime.MinValue;
                                        await ExecuteStepsAsync(device, steps).ConfigureAwait(false);
                                        return;
                                    }
                                }

                            }

                            if (!isMatched)
                            {
                                // The delay is skipped on the last attempt; continue then hits the
                                // loop condition, so a step that never matches ends without any
                                // result stored and the next step runs.
                                if (attempt < step.MaxRetries)
                                    await Task.Delay(step.RetryDelayMs).ConfigureAwait(false);
                                continue;
                            }
                        }
                        catch (Exception)
                        {
                            if (attempt < step.MaxRetries)
                                await Task.Delay(step.RetryDelayMs).ConfigureAwait(false);
                            continue;
                        }
                    }

                    // Success path: record the response, wait the optional DelayAfterMs, and leave
                    // the retry loop.
                    stepResults.Add(step.Id, responseContent);
                    if (step.DelayAfterMs > 0)
                    {
                        await Task.Delay(step.DelayAfterMs).ConfigureAwait(false);
                    }

                    break;
                }
                catch (Exception _)
                {
                    // Example with MaxRetries 3: failures on attempts 1 and 2 each wait
                    // RetryDelayMs, and a failure on attempt 3 stores null for the step and moves
                    // on.
                    if (attempt >= step.MaxRetries)
                    {
                        // Every retry failed: record an empty result and move on.
                        stepResults.Add(step.Id, null);
                        break;
                    }

                    await Task.Delay(step.RetryDelayMs).ConfigureAwait(false);
                }
                finally
                {
                    // Disposed on every path, including continue, break and the early returns
                    // after a restart.
                    stepCancel?.Dispose();
                }
            } while (attempt < step.MaxRetries);

            responseContent = null;
        }
    }

    /// <summary>
    /// Tries each password encoding in fallback order (base64, md5, plain) against the given
    /// login step and returns the first one that succeeds, or null when none does.
    /// </summary>
    private async Task<string> TryFindWorkingEncodingAsync(UserUsbDevice device, UsbDeviceHttpStep loginStep)
    {
        // Tries base64, then md5, then plain text, sending a full login request for each; cookies
        // and tokens captured along the way stay stored even when that encoding is rejected.
        foreach (var encoding in _encodingFallbackOrder)
        {
            try
            {
                using var cts = new CancellationTokenSource(10_000);
                var testUrl = device.WebUrl + Render(loginStep.Url, device, encoding, null);
                // Defaults to POST when the step has no method, unlike the main loop.
                var request = new HttpRequestMessage(new HttpMethod(loginStep.Method ?? "POST"), testUrl);

                if (!string.IsNullOrEmpty(loginStep.Headers))
                {
                    ApplyHeaders(request, loginStep.Headers, device);
                }

                if (!string.IsNullOrEmpty(loginStep.Body))
                {
                    var renderedBody = Render(loginStep.Body, device, encoding, null);
                    if (!loginStep.AttachBodyAsQueryString)
                    {
                        var contentType = !string.IsNullOrEmpty(loginStep.ContentType)
                            ? loginStep.ContentType
                            : (IsXml(renderedBody) ? "text/xml" : "application/json");
                        request.Content = CreateContent(renderedBody, contentType);
                    }
                    else
                    {
                        var sep = request.RequestUri.Query.Length > 0 ? "&" : "?";
                        request.RequestUri = new Uri(request.RequestUri + sep + renderedBody);
                    }
                }

                var resp = await _client.SendAsync(request, cts.Token).ConfigureAwait(false);
                var content = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

                RefreshTokensFromHeaders(resp);

                // Only Set-Cookie, XML-element and JSON-path captures are applied during probing;
                // regex-based captures and content cookies are not.
                if (loginStep.StoreCookiesForNextSteps && resp.Headers.TryGetValues("Set-Cookie", out var setCookieHeaders))
                {
                    foreach (var header in setCookieHeaders)
                    {
                        var kv = header.Split(';')[0].Split('=');
                        if (kv.Length == 2)
                            _globalCookies[kv[0].Trim()] = kv[1].Trim();
                    }
                }

                if (IsXml(content) && !string.IsNullOrEmpty(loginStep.StoreResponseValuesXmlElements))
                {
                    try
                    {
                        var xdoc = XDocument.Parse(content);
                        var elementsToStore = JsonConvert.DeserializeObject<Dictionary<string, string>>(loginStep.StoreResponseValuesXmlElements);
                        foreach (var elMap in elementsToStore)
                        {
                            var element = xdoc.Descendants(elMap.Value).FirstOrDefault();
                            if (element != null)
                                _globalTokens[elMap.Key] = element.Value;
                        }
                    }
                    catch
                    {
                    }
                }

                if (IsJson(content) && !string.IsNullOrEmpty(loginStep.StoreResponseValuesJsonPaths))
                {
                    try
                    {
                        var jObj = JToken.Parse(content);
                        var pathsToStore = JsonConvert.DeserializeObject<Dictionary<string, string>>(loginStep.StoreResponseValuesJsonPaths);
                        foreach (var pathMap in pathsToStore)
                        {
                            var tok = jObj.SelectToken(pathMap.Value);
                            if (tok != null)
                                _globalTokens[pathMap.Key] = tok.ToString();
                        }
                    }
                    catch
                    {
                    }
                }

                // With an expected path, an encoding wins only when the response matches; without
                // one, any 2xx status is enough.
                if (!string.IsNullOrEmpty(loginStep.ExpectedJsonPath))
                {
                    bool isMatched = false;
                    if (loginStep.ExpectedIsJsonPath && IsJson(content))
                    {
                        var jRes = JToken.Parse(content);
                        var tok = jRes.SelectToken(loginStep.ExpectedJsonPath);
                        isMatched = (tok?.ToString() == loginStep.ExpectedValue);
                    }
                    else
                    {
                        if (IsXml(content))
                        {
                            try
                            {
                                var xDoc = XDocument.Parse(content);
                                var element = xDoc.Descendants(loginStep.ExpectedJsonPath).FirstOrDefault();
                                isMatched = (element?.Value == loginStep.ExpectedValue);
                            }
                            catch
                            {
                                // A null ExpectedValue becomes the empty string, which every
                                // content contains, so the first encoding whose request completes
                                // is accepted.
                                isMatched = content.Contains(loginStep.ExpectedValue ?? "");
                            }
                        }
                        else
                        {
                            isMatched = content.Contains(loginStep.ExpectedValue ?? "");
                        }
                    }
                    if (isMatched)
                        return encoding;
                }
                else if (resp.IsSuccessStatusCode)
                {
                    return encoding;
                }
            }
            catch (Exception)
            {
            }
        }

        // Null is the same answer as the plain-text entry, and EncodeValue then sends the password
        // unchanged.
        return null;
    }

    /// <summary>Applies headers as JSON object or semicolon-separated ("key: value; key: value") pairs.</summary>
    private void ApplyHeaders(HttpRequestMessage req, string headers, UserUsbDevice device)
    {
        // Headers are read as a JSON object first, then as "key: value; key: value".
        Dictionary<string, string> map;
        try
        {
            map = JsonConvert.DeserializeObject<Dictionary<string, string>>(headers);
        }
        catch (Exception)
        {
            // Splitting on the first ':' only keeps colons inside values such as URLs, and a
            // repeated key keeps its last value.
            map = headers.Split(';')
                .Select(pair => pair.Split(':', 2))
                .Where(kv => kv.Length == 2)
                .GroupBy(kv => kv[0].Trim())
                .ToDictionary(g => g.Key, g => g.Last()[1].Trim());
        }

        foreach (var kv in map)
        {
            // Rendered with no encodings, so a password placeholder in a header is always inserted
            // as plain text.
            var value = Render(kv.Value, device, null, null);
            // Falls back to content headers only when content already exists.
            if (!req.Headers.TryAddWithoutValidation(kv.Key, value) && req.Content != null)
                req.Content.Headers.TryAddWithoutValidation(kv.Key, value);
        }
    }

    private static HttpContent CreateContent(string body, string contentType)
    {
        // An unparseable type falls back to application/json; e.g. "text/xml" ends up as
        // "text/xml; charset=utf-8" once the charset is filled in below.
        var content = new StringContent(body, Encoding.UTF8)
        {
            Headers =
            {
                ContentType = MediaTypeHeaderValue.TryParse(contentType, out var parsed)
                    ? parsed
                    : new MediaTypeHeaderValue("application/json")
            }
        };
        content.Headers.ContentType.CharSet ??= "utf-8";
        return content;
    }

    /// <summary>
    /// Render a template string. Supports nested <c>$name(argument)</c> functions
    /// (for example <c>$md5(_token_)</c>, <c>$tclenc(key|text)</c> or
    /// <c>$ifset(token|yes|no)</c>) anywhere inside the template.
    /// Unknown functions are left untouched.
    /// </summary>
    private string Render(string template, UserUsbDevice device,
        string passwordEncoding, string usernameEncoding)
    {
        // Null and empty templates are returned as they are.
        if (string.IsNullOrEmpty(template))
            return template;

        var output = new StringBuilder();
        var i = 0;
        while (i < template.Length)
        {
            // Plain text between calls goes through Substitute, while function arguments are
            // passed unrendered to ApplyFunction, which renders them itself, so nested calls are
            // evaluated inside out.
            var (start, name) = NextFunction(template, i);
            if (start < 0)
            {
                output.Append(Substitute(template[i..], device, passwordEncoding, usernameEncoding));
                break;
            }

            output.Append(Substitute(template[i..start], device, passwordEncoding, usernameEncoding));

            // Skips "$", the name and "(", e.g. for "$md5(" the arguments start five characters
            // after the '$'.
            var argsStart = start + name.Length + 2; // after "$name("
            var end = MatchingParen(template, argsStart);
            // With no closing parenthesis the rest of the template, "$name(" included, is only
            // substituted.
            if (end < 0)
            {
                output.Append(Substitute(template[start..], device, passwordEncoding, usernameEncoding));
                break;
            }

            var args = SplitTopLevel(template[argsStart..end]);
            output.Append(ApplyFunction(name, args, device, passwordEncoding, usernameEncoding));
            i = end + 1;
        }

        return output.ToString();
    }

    /// <summary>
    /// Null stands for plain text and is tried last.
    /// </summary>
    private static readonly string[] _encodingFallbackOrder = new[] { "base64", "md5", null };

    /// <summary>
    /// NextFunction recognizes only these names; any other "$name(" text passes through Substitute
    /// as ordinary text.
    /// </summary>
    private static readonly string[] TemplateFunctions =
    {
        "md5", "sha256", "base64", "upper", "lower", "urlencode", "json", "tclenc", "ifset",
    };

    /// <summary>Resolves a (post-substitution) $function call.</summary>
    private string ApplyFunction(string name, List<string> args, UserUsbDevice device,
        string pwdEnc, string usrEnc)
    {
        switch (name)
        {
            // Arguments are token name, value if set and value if unset; the token name is used
            // raw, and only the chosen branch is rendered. Example: $ifset(sid|sid=_sid_|) gives
            // "sid=abc" when token sid holds "abc", else an empty string.
            case "ifset":
            {
                var tokenName = args.Count > 0 ? args[0].Trim() : string.Empty;
                var hasValue = _globalTokens.TryGetValue(tokenName, out var tokenValue)
                               && !string.IsNullOrEmpty(tokenValue);
                var branch = hasValue
                    ? (args.Count > 1 ? args[1] : string.Empty)
                    : (args.Count > 2 ? args[2] : string.Empty);
                return Render(branch, device, pwdEnc, usrEnc);
            }
            case "tclenc":
            {
                // With one argument the key is empty and TclEncrypt returns the text unchanged;
                // with more, the first is the key and the rest are joined again with '|' as the
                // text.
                var key = Render(args.Count > 1 ? args[0] : string.Empty, device, pwdEnc, usrEnc);
                var text = Render(
                    args.Count > 1 ? string.Join("|", args.Skip(1)) : args[0],
                    device,
                    pwdEnc,
                    usrEnc);
                return TclEncrypt(key, text);
            }
        }

        // Arguments are joined again with '|', so $md5(a|b) hashes the string "a|b".
        var rendered = Render(string.Join("|", args), device, pwdEnc, usrEnc);
        var bytes = Encoding.UTF8.GetBytes(rendered);
        // Hashes are lowercase hex, e.g. MD5 gives 32 characters; json escapes the text as a JSON
        // string and trims the surrounding quotes, so a newline becomes "\n".
        return name switch
        {
            "md5" => Convert.ToHexString(MD5.HashData(bytes)).ToLowerInvariant(),
            "sha256" => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
            "base64" => Convert.ToBase64String(bytes),
            "upper" => rendered.ToUpperInvariant(),
            "lower" => rendered.ToLowerInvariant(),
            "urlencode" => Uri.EscapeDataString(rendered),
            "json" => JsonConvert.ToString(rendered).Trim('"'),
            _ => rendered,
        };
    }

    /// <summary>
    /// Emits two characters per text character: the key character's high nibble combined with
    /// the text character's low nibble, then with its high nibble, each XORed with the key
    /// character's low nibble.
    /// </summary>
    private static string TclEncrypt(string key, string text)
    {
        // An empty key or text returns the text as it is, and null text becomes empty.
        if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(text))
            return text ?? string.Empty;

        // Output is twice the text length, with the key repeated by position. Example: key 'A'
        // (0x41) and text 'B' (0x42) give (0x40|0x02)^0x01 = 'C' and (0x40|0x04)^0x01 = 'E', so
        // "CE".
        var chars = new StringBuilder(text.Length * 2);
        for (var i = 0; i < text.Length; i++)
        {
            var lh = key[i % key.Length];
            var ct = text[i];
            chars.Append((char)(((lh & 0xF0) | (ct & 0x0F)) ^ (lh & 0x0F)));
            chars.Append((char)(((lh & 0xF0) | (ct >> 4)) ^ (lh & 0x0F)));
        }
        return chars.ToString();
    }

    /// <summary>Replaces the device placeholders and stored tokens.</summary>
    private string Substitute(string text, UserUsbDevice device, string pwdEnc, string usrEnc)
    {
        if (string.IsNullOrEmpty(text))
            return text;
        // The username and password are encoded with their own encodings, and trailing slashes are
        // removed from the URL placeholder.
        text = text
            .Replace("_username_jalvolor_", EncodeValue(device.WebUserName, usrEnc))
            .Replace("_password_jalvolor_", EncodeValue(device.WebPassword, pwdEnc))
            .Replace("_weburl_jalvolor_", (device.WebUrl ?? string.Empty).TrimEnd('/'));
        
        // Each stored token replaces "_name_", e.g. token sid with value "abc" turns "_sid_" into
        // "abc"; device placeholders are replaced first.
        foreach (var tokenPair in _globalTokens)
        {
            text = text.Replace($"_{tokenPair.Key}_", tokenPair.Value);
        }
        
        return text;
    }

    /// <summary>Finds the earliest <c>$function(</c> occurrence, by known function name.</summary>
    private static (int Index, string Name) NextFunction(string template, int from)
    {
        // Earliest match across all known names, compared ordinally; returns -1 and null when no
        // call remains.
        var best = -1;
        string bestName = null;
        foreach (var name in TemplateFunctions)
        {
            var i = template.IndexOf($"${name}(", from, StringComparison.Ordinal);
            if (i >= 0 && (best < 0 || i < best))
            {
                best = i;
                bestName = name;
            }
        }

        return (best, bestName);
    }

    /// <summary>Index of the <c>)</c> closing the parenthesis opened just before <paramref name="from"/>.</summary>
    private static int MatchingParen(string text, int from)
    {
        // Counts every parenthesis, literal ones in argument text included. Example: in
        // "$md5($upper(a))" the inner pair raises depth to 2 and back, and the last ')' closes the
        // call.
        var depth = 1;
        for (var i = from; i < text.Length; i++)
        {
            if (text[i] == '(') depth++;
            else if (text[i] == ')' && --depth == 0) return i;
        }

        return -1;
    }

    /// <summary>Splits a function's arguments on top-level <c>|</c> separators, keeping nested calls whole.</summary>
    private static List<string> SplitTopLevel(string args)
    {
        // Always returns at least one element, an empty string for empty input. Example:
        // "k|$md5(a|b)" splits into "k" and "$md5(a|b)".
        var result = new List<string>();
        var depth = 0;
        var start = 0;
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == '(') depth++;
            else if (args[i] == ')') depth--;
            else if (args[i] == '|' && depth == 0)
            {
                result.Add(args[start..i]);
                start = i + 1;
            }
        }

        result.Add(args[start..]);
        return result;
    }

    private void RefreshTokensFromHeaders(HttpResponseMessage response)
    {
        // Only tokens already known are refreshed; the key list is copied because the dictionary
        // is changed inside the loop.
        foreach (var header in _globalTokens.Keys.ToList())
        {
            // A header named "<token>one" is checked before the header named after the token
            // itself.
            if (response.Headers.TryGetValues($"{header}one", out var values) ||
                response.Headers.TryGetValues(header, out values))
            {
                // Takes the first non-empty '#'-separated piece, e.g. "abc # def" stores "abc".
                var latest = values
                    .SelectMany(v => v.Split('#', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                    .FirstOrDefault();
                if (!string.IsNullOrEmpty(latest))
                    _globalTokens[header] = latest;
            }
        }
    }

    private bool IsErrorResponse(HttpResponseMessage response, string content)
    {
        // A response counts as an error on a non-success status, or on XML whose root element's
        // local name is "error" in any letter case; JSON error bodies with a 2xx status are not
        // detected here.
        if (!response.IsSuccessStatusCode)
            return true;
        if (!IsXml(content))
            return false;
        try
        {
            return string.Equals(XDocument.Parse(content).Root?.Name.LocalName, "error", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static string EncodeValue(string? value, string? encoding)
    {
        if (string.IsNullOrEmpty(value))
            return value ?? string.Empty;
        // Encoding names are case-insensitive; null or unknown names leave the value plain, and a
        // null value becomes empty.
        return encoding?.ToLowerInvariant() switch
        {
            "base64" => Convert.ToBase64String(Encoding.UTF8.GetBytes(value)),
            "md5" => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant(),
            _ => value,
        };
    }

    private bool IsJson(string content)
    {
        if (string.IsNullOrWhiteSpace(content)) return false;
        content = content.Trim();
        // Checks only the first and last characters, so a string that passes may still fail to
        // parse; callers wrap parsing in try blocks.
        return (content.StartsWith("{") && content.EndsWith("}")) || (content.StartsWith("[") && content.EndsWith("]"));
    }

    private bool IsXml(string content)
    {
        if (string.IsNullOrWhiteSpace(content)) return false;
        content = content.Trim();
        // Same shape-only test as IsJson: any trimmed text that starts with '<' and ends with '>'
        // counts as XML.
        return content.StartsWith("<") && content.EndsWith(">");
    }
}
