using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib.Handlers;

/// <summary>Operations endpoints: health, status details, the audit log and the metrics text.</summary>
public sealed class OpsHandlers
{
    private readonly OpsModule _ops;
    private readonly UserManager _users;

    public OpsHandlers(OpsModule ops, UserManager users)
    {
        _ops = ops;
        _users = users;
    }

    public void MapRoutes(RouteTableBuilder builder)
    {
        builder.Map("GET", "/api/ops/health", null, (ctx, _) => HandleHealthAsync(ctx));
        builder.Map("GET", "/api/ops/details", FilePermission.Admin, (ctx, _) => HttpHelpers.SendJsonAsync(ctx.Response, ApiResponse<object>.Ok(_ops.BuildDetails())));
        builder.Map("GET", "/api/ops/audit", FilePermission.Admin, (ctx, _) => HandleAuditAsync(ctx));
        builder.Map("GET", "/api/ops/metrics", FilePermission.Admin, (ctx, _) => HandleMetricsAsync(ctx));
    }

    private async Task HandleHealthAsync(HttpListenerContext context)
    {
        var health = _ops.CheckHealth();
        if (!health.Ok) context.Response.StatusCode = 503;
        await HttpHelpers.SendJsonAsync(context.Response, new { status = health.Ok ? "ok" : "unavailable", checkedUtc = health.CheckedUtc });
    }

    /// <summary>?from=&amp;to= (UTC), ?type= (repeatable, comma separated), ?actor=, ?q=, ?limit=, ?cursor=.</summary>
    private async Task HandleAuditAsync(HttpListenerContext context)
    {
        var q = context.Request.QueryString;
        var cursor = q["cursor"];
        if (!string.IsNullOrEmpty(cursor) && !AuditService.IsValidCursor(cursor))
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Invalid cursor"));
            return;
        }
        var query = new AuditQuery
        {
            FromUtc = DateTime.TryParse(q["from"], null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var from) ? from : null,
            ToUtcExclusive = DateTime.TryParse(q["to"], null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var to) ? to : null,
            Types = (q["type"] ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
            Actor = q["actor"],
            Text = q["q"],
            Limit = int.TryParse(q["limit"], out var limit) ? Math.Clamp(limit, 1, 1000) : 100,
            Cursor = cursor
        };
        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(_ops.Audit.Query(query)));
    }

    private async Task HandleMetricsAsync(HttpListenerContext context)
    {
        var bytes = Encoding.UTF8.GetBytes(_ops.Metrics.Render());
        context.Response.ContentType = MetricsService.ContentType;
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }
}
