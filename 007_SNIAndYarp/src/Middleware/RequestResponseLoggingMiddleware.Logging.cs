using System.Net;
using SNIAndYarp.Helpers;
using SNIAndYarp.Services;

namespace SNIAndYarp.Middleware
{
    /// <summary>
    /// Second half of the logging middleware: turns the captured request and the finished response
    /// into one WebRequestLog and queues it for RabbitMQ, for hosts whose RequestLogEnable flag is on.
    /// </summary>
    public partial class RequestResponseLoggingMiddleware
    {
        private const string ResponseBodyItemKey = "RequestLog.ResponseBody";

        private static bool IsLogEnabled(HttpContext context) =>
            StaticValues.allHost.TryGetValue(context.Request.Host.Host, out var hostInfo) && hostInfo.RequestLogEnable;

        private Task LogRequestResponseAsync(HttpContext context, WebRequestLog requestLog, TimeSpan elapsed)
        {
            try
            {
                if (requestLog == null || !IsLogEnabled(context)) return Task.CompletedTask;
                requestLog.WebResponseLog ??= new WebResponseLog
                {
                    Id = Guid.NewGuid(),
                    WebRequestLogId = requestLog.Id,
                    StatusCode = (HttpStatusCode)context.Response.StatusCode,
                    Headers = CreateHeadersDictionary(context.Response.Headers),
                    Duration = elapsed,
                    Body = context.Items.TryGetValue(ResponseBodyItemKey, out var body) ? body as string : null
                };
                RequestLogService.CreateRequestLogAndAddQueue(requestLog);
            }
            catch (Exception ex)
            {
                AppLogger.LogError(ex, "Request log oluşturulamadı", null, context.Request.Host.Host);
            }
            return Task.CompletedTask;
        }

        private Task LogExceptionAsync(HttpContext context, WebRequestLog requestLog, Exception exception, TimeSpan elapsed)
        {
            try
            {
                // A client that went away is not a server fault and is not logged as one.
                if (requestLog == null || IsClientDisconnect(exception) || !IsLogEnabled(context)) return Task.CompletedTask;
                requestLog.WebResponseLog = new WebResponseLog
                {
                    Id = Guid.NewGuid(),
                    WebRequestLogId = requestLog.Id,
                    StatusCode = HttpStatusCode.InternalServerError,
                    Headers = new Dictionary<string, string>(),
                    Duration = elapsed,
                    Body = "[Exception: " + exception.GetType().Name + "]"
                };
                AppLogger.LogWarning("Proxy isteği hata verdi: " + exception.GetType().Name, null, context.Request.Host.Host);
            }
            catch (Exception ex)
            {
                AppLogger.LogError(ex, "Exception log oluşturulamadı");
            }
            return Task.CompletedTask;
        }
    }
}
