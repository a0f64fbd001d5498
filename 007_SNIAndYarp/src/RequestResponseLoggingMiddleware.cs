using System.Buffers;using System.Collections.Frozen;using System.Diagnostics;using System.Text;using System.Text.RegularExpressions;using SNIAndYarp.Helpers;namespace SNIAndYarp.Middleware{/// <summary>
/// Request ve Response loglama middleware'i
/// HTTP isteklerini ve yanıtlarını loglar
/// </summary>
public partial class RequestResponseLoggingMiddleware{private readonly RequestDelegate _next;private const int MaxSizeInBytes=16384;private const int MaxResponseSizeInBytes=MaxSizeInBytes;// Response limiti aynı
private const int ReadChunkSizeInBytes=4096;// Tek seferde oku
/// <summary>
/// Header values longer than 4096 characters keep their first 4096 characters plus a truncation
/// marker.
/// </summary>
private const int MaxLoggedHeaderValueLength=4096;private static readonly FrozenSet<string>LoggableContentTypes=new HashSet<string>(StringComparer.OrdinalIgnoreCase){"text/plain","text/html","text/css","text/javascript","application/json","application/xml","text/xml","application/x-www-form-urlencoded","application/javascript"}.ToFrozenSet(StringComparer.OrdinalIgnoreCase);private static readonly string ContentTypeNotLogged="[Content type '{0}' not logged]";private static readonly string RequestTooLarge="[Request too large: {0} bytes, max: {1}]";private static readonly string ResponseTooLarge="[Response too large: {0} bytes, max: {1}]";private static readonly string TruncatedMessage="\n[Truncated - Original size: {0} bytes]";private static readonly string ErrorReadingResponse="[Error reading response body: {0}]";// Sensitive body fields - JSON body içinde hassas alanları maskele
/// <summary>
/// Each pattern has a 100 ms timeout. They apply in order: quoted JSON fields, unquoted numeric
/// fields, form or query pairs, card numbers, then IBANs.
/// </summary>
private static readonly (Regex Pattern,string Replacement)[] _sensitiveBodyPatterns=new[]{// Password/Token/Secret/API key JSON fields
(new Regex(@"(""(?:password|passwd|pass|pwd|secret|token|access_token|refresh_token|id_token|auth_token|api_key|apikey|client_secret|private_key|authorization|bearer|x-api-key|x_api_key|passphrase|pin|cvv|cvc|cvc2|card_number|cardnumber|card_cvv|card_pin|ssn|sin|national_id|tax_id|credit_card|creditcard|cc_number|cc_num)""\s*:\s*"")[^""]*("")",RegexOptions.IgnoreCase|RegexOptions.Compiled,TimeSpan.FromMilliseconds(100)),"$1***$2"),// Sayısal PIN benzeri alanlar (tırnak olmadan)
(new Regex(@"(""(?:cvv|cvc|cvc2|card_pin|pin|ssn)""\s*:\s*)(\d+)",RegexOptions.IgnoreCase|RegexOptions.Compiled,TimeSpan.FromMilliseconds(100)),"$1***"),// Form body password alanları (email=test&password=123456)
(new Regex(@"(?<=(?:^|&|\?)(?:password|passwd|pass|pwd|secret|token|access_token|refresh_token|api_key|apikey|client_secret|authorization|cvv|cvc|card_number|ssn|pin)=)[^&\s#]*",RegexOptions.IgnoreCase|RegexOptions.Compiled,TimeSpan.FromMilliseconds(100)),"***"),// 16-digit credit card numbers (Visa, MasterCard, Amex, Discover)
(new Regex(@"(?<!\d)(?:4[0-9]{12}(?:[0-9]{3})?|5[1-5][0-9]{14}|3[47][0-9]{13}|6(?:011|5[0-9]{2})[0-9]{12}|(?:4[0-9]{3}|5[0-9]{3}|6011)[\s\-][0-9]{4}[\s\-][0-9]{4}[\s\-][0-9]{4})(?!\d)",RegexOptions.Compiled,TimeSpan.FromMilliseconds(100)),"[CARD-***]"),// IBAN numbers (e.g., TR00 0000 0000 0000 0000 0000 00, DE89 3704 0044 0532 0130 00)
(new Regex(@"\b[A-Z]{2}\d{2}[A-Z0-9]{4}\d{7}(?:[A-Z0-9]?){0,16}\b",RegexOptions.Compiled,TimeSpan.FromMilliseconds(100)),"[IBAN-***]"),};private static readonly FrozenSet<string>_sensitiveHeaders=new HashSet<string>(StringComparer.OrdinalIgnoreCase){"Authorization","X-Api-Key","X-Auth-Token","X-Access-Token","X-Secret","X-Token","Cookie","Set-Cookie","Proxy-Authorization","WWW-Authenticate"}.ToFrozenSet(StringComparer.OrdinalIgnoreCase);public RequestResponseLoggingMiddleware(RequestDelegate next){_next=next;}public async Task Invoke(HttpContext context){var stopwatch=Stopwatch.StartNew();WebRequestLog requestLog=null;Stream originalResponseBody=null;ResponseBufferStream responseBuffer=null;try{// 1. Request logging (Stream rewind destekli)
// The request is captured before the pipeline runs, because the proxy consumes the body
// afterwards.
requestLog=await CreateRequestLogAsync(context);// 2. Response logging için buffer stream
// The buffer keeps at most 16384 bytes for logging; IsTruncated and TotalBytesWritten record any
// overflow.
originalResponseBody=context.Response.Body;responseBuffer=new ResponseBufferStream(originalResponseBody,MaxResponseSizeInBytes);context.Response.Body=responseBuffer;// 3. Pipeline
// Failures are logged in the background. A generic 500 is set only while headers are unsent; once
// the response has started, the status can no longer change, so the exception is rethrown.
try{await _next(context);context.Items[ResponseBodyItemKey]=ReadResponseBodySafely(context,responseBuffer);}catch(Exception ex){_=LogExceptionAsync(context,requestLog,ex,stopwatch.Elapsed);// Client'a stack trace dönmemek, dev bilgisini sızdırmamak için generic 500 response.
// Header'lar zaten gönderilmişse status code yazmak geçersiz response üretir;
// bu durumda hata yeniden fırlatılır.
if(!context.Response.HasStarted){context.Response.StatusCode=StatusCodes.Status500InternalServerError;}else{throw;}}// 4. Response body'yi oku ve original stream'e yaz
// This runs after a handled exception too, so whatever was buffered still reaches the client
// stream.
await responseBuffer.CopyToAsync();}finally{// Buffer stream'i dispose et ve original stream'i geri koy
// Restoring the original body lets outer middleware write to the real stream instead of the
// disposed buffer.
if(responseBuffer!=null){await responseBuffer.DisposeAsync();context.Response.Body=originalResponseBody;}// Loglamayı arka planda çalıştır (Fire and forget)
// Logging is not awaited, so request latency excludes it; the elapsed time is captured at this
// point.
_=LogRequestResponseAsync(context,requestLog,stopwatch.Elapsed);}}private string ReadResponseBodySafely(HttpContext context,ResponseBufferStream responseBuffer){try{var contentType=context.Response.ContentType??"";// Content-Type kontrolü
if(!IsLoggableContentType(contentType)){return string.Format(ContentTypeNotLogged,contentType);}// Content-Length kontrolü
// A declared length over the limit is reported without looking at the buffer.
if(context.Response.ContentLength!=null){if(context.Response.ContentLength.Value>MaxResponseSizeInBytes){return string.Format(ResponseTooLarge,context.Response.ContentLength,MaxResponseSizeInBytes);}}// Buffer'dan direkt oku
// An empty response is logged as an empty string, not a size message.
var bufferedData=responseBuffer.GetBufferedData();if(bufferedData.Length==0){return string.Empty;}// Size limit kontrolü
// This guards against buffered data exceeding the limit even when no Content-Length was sent.
if(bufferedData.Length>MaxResponseSizeInBytes){return string.Format(ResponseTooLarge,bufferedData.Length,MaxResponseSizeInBytes);}var body=Encoding.UTF8.GetString(bufferedData.Span);if(responseBuffer.IsTruncated){body+=string.Format(TruncatedMessage,responseBuffer.TotalBytesWritten);}return MaskSensitiveData(body);}catch(Exception ex){return string.Format(ErrorReadingResponse,ex.Message);}}/// <summary>
/// Sensitive data masking
/// </summary>
private static string MaskSensitiveData(string body){if(string.IsNullOrEmpty(body)){return body;}var result=body;foreach(var (pattern,replacement) in _sensitiveBodyPatterns){try{result=pattern.Replace(result,replacement);}catch(RegexMatchTimeoutException){// Regex timeout - skip masking for this body to avoid performance issues
// On a timeout only that pattern is skipped; the result so far and later patterns still apply.
continue;}}return result;}/// <summary>
/// Content-Type'ı loglama için uygun mu kontrol eder
/// </summary>
private static bool IsLoggableContentType(string contentType){if(string.IsNullOrEmpty(contentType))return true;// text/event-stream (SSE) akışlarını loglama
// Parameters after ';', such as charset, are dropped before matching. Event streams are excluded
// because they never complete.
var semicolon=contentType.IndexOf(';');var baseType=semicolon>=0?contentType.AsSpan(0,semicolon).Trim():contentType.AsSpan().Trim();if(baseType.Equals("text/event-stream",StringComparison.OrdinalIgnoreCase)){return false;}var baseTypeStr=baseType.ToString();if(LoggableContentTypes.Contains(baseTypeStr)){return true;}// text/* ile başlayanları da logla (text/plain, text/html, text/xml, text/css, text/javascript vb.)
if(baseType.StartsWith("text/",StringComparison.OrdinalIgnoreCase)){return true;}// JSON/XML olarak ayrıştıran özel content-type'lar
// This catches structured suffixes such as application/problem+json or application/atom+xml.
if(baseType.Contains("json",StringComparison.OrdinalIgnoreCase)){return true;}if(baseType.Contains("xml",StringComparison.OrdinalIgnoreCase)){return true;}return false;}/// <summary>
/// Request log objesini oluşturur
/// </summary>
private async Task<WebRequestLog> CreateRequestLogAsync(HttpContext context){var request=context.Request;StaticValues.allHost.TryGetValue(request.Host.Host,out var hostInfo);var requestBody=await ReadRequestBodyAsync(context);var queryString=request.QueryString.ToString();// Query string maskeleme
// The query string is masked with the body patterns, and the form pattern also anchors on the
// leading '?'. The masked form is used in both Destination and QueryString.
var maskedQueryString=MaskSensitiveData(queryString);return new WebRequestLog(){Id=Guid.NewGuid(),UserRelayGuidId=hostInfo.UserRelayGuidId,RequestDate=DateTime.Now,RequestIp=context.Connection.RemoteIpAddress?.ToString().Replace("::ffff:","")??string.Empty,ClientIp=context.Connection.LocalIpAddress?.ToString()??string.Empty,Destination=$"{request.Scheme}://{request.Host}{request.Path}{maskedQueryString}",ProtocolType="HTTP",Path=request.Path,Host=request.Host.Host,Method=request.Method,Headers=CreateHeadersDictionary(request.Headers),Body=requestBody??string.Empty,QueryString=maskedQueryString};}/// <summary>
/// Request body'yi okur - ARTIK STREAM SAFE!
/// Body position'ını korur, request devam edebilir
/// </summary>
private async Task<string> ReadRequestBodyAsync(HttpContext context){var request=context.Request;var contentType=request.ContentType??"";if(!IsLoggableContentType(contentType)){return string.Format(ContentTypeNotLogged,contentType);}// Content-Length kontrolü
// A declared length over the limit skips reading entirely. A body with no Content-Length is still
// read, up to the limit.
if(request.ContentLength!=null){if(request.ContentLength.Value>MaxSizeInBytes){return string.Format(RequestTooLarge,request.ContentLength.Value,MaxSizeInBytes);}}// Stream'i enable et (eğer edilmişse hata vermez)
// Buffering makes the body seekable so it can be rewound for the proxy after logging.
if(!request.Body.CanSeek){request.EnableBuffering();}// ✅ SADECE operasyonları yapıyoruz, sonra aynı yere geri döndürüyoruz
// Reading starts at offset 0, and the finally block seeks back to the saved position, so the next
// reader starts where it would have anyway.
var originalPosition=request.Body.Position;request.Body.Seek(0,SeekOrigin.Begin);try{// MemoryStream kullanarak buffer et
// The capacity is the declared length capped at 16384; with no Content-Length it starts at 4096.
using var bodyBuffer=new MemoryStream(request.ContentLength.HasValue?(int)Math.Min(request.ContentLength.Value,MaxSizeInBytes):4096);// Buffer poolından al (ArrayPool)
// Each read asks for at most min(4096, remaining). For example, after 15000 bytes the next read
// requests 1384, so at most 16384 bytes are ever captured. Only the bytes read are decoded,
// because GetBuffer can return a larger array than was written.
var buffer=ArrayPool<byte>.Shared.Rent(ReadChunkSizeInBytes);try{int bytesRead;int totalBytesRead=0;while(totalBytesRead<MaxSizeInBytes&&(bytesRead=await request.Body.ReadAsync(buffer.AsMemory(0,Math.Min(ReadChunkSizeInBytes,MaxSizeInBytes-totalBytesRead))))>0){await bodyBuffer.WriteAsync(buffer.AsMemory(0,bytesRead));totalBytesRead+=bytesRead;}if(totalBytesRead==0){return string.Empty;}var body=Encoding.UTF8.GetString(bodyBuffer.GetBuffer(),0,totalBytesRead);// Sensitive data masking
// Masking runs before the body leaves this method, so unmasked text is never returned.
return MaskSensitiveData(body);}finally{// ARTIK BUFFER'I HAVUZA GERI VER!
// The rented array goes back to the pool on every path, including an early empty return.
ArrayPool<byte>.Shared.Return(buffer);}}finally{request.Body.Seek(originalPosition,SeekOrigin.Begin);}}private static Dictionary<string,string>CreateHeadersDictionary(IHeaderDictionary headers){var dict=new Dictionary<string,string>(headers.Count,StringComparer.OrdinalIgnoreCase);foreach(var header in headers){// Header değerlerinde de maskeleme yap
// Listed headers are masked whole regardless of case; all others are only truncated.
dict[header.Key]=_sensitiveHeaders.Contains(header.Key)?"[MASKED]":TruncateHeaderValue(header.Value.ToString());}return dict;}/// <summary>
/// Header değerlerini uzun olursa kırpar (payload büyümesini sınırlar)
/// </summary>
private static string TruncateHeaderValue(string value){if( value.Length>MaxLoggedHeaderValueLength){return string.Concat(value.AsSpan(0,MaxLoggedHeaderValueLength),"…[truncated]");}return value;}/// <summary>
/// Client bağlantısını terk ettiğinde (cancelled, reset, timeout) exception'ın
/// gerçek bir backend hatasından mı, yoksa client'ın kopmasından mı geldiğini sınıflandırır.
/// </summary>
private static bool IsClientDisconnect(Exception ex){return ex is OperationCanceledException||ex is Microsoft.AspNetCore.Connections.ConnectionResetException||(ex is IOException&&ex.Message.Contains("reset",StringComparison.OrdinalIgnoreCase));}}}
