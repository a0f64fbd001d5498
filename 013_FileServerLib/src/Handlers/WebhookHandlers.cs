/*
 * Exposes list, create, delete, test and enable/disable endpoints for webhooks. Each handler
 * validates the request, calls one WebhookService method and maps the outcome to a JSON
 * ApiResponse with status 400, 404 or success. Create reads a JSON body, while the other handlers
 * take id (and active, for toggling) from the query string. Listing exposes only whether each hook
 * has a secret, not the secret itself.
 */
using System.Net;
using System.Text.Json;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib.Handlers
{
    public class WebhookHandlers
    {
        /// <summary>
        /// Holds all webhook state, since the handlers keep none of their own.
        /// </summary>
        private readonly WebhookService _svc;

        public WebhookHandlers(WebhookService svc) => _svc = svc;

        public async Task HandleListAsync(HttpListenerContext context)
        {
            // Projects each hook into an anonymous object where Secret is replaced by a HasSecret
            // flag, so this endpoint never returns secret values.
            var webhooks = _svc.GetAll().Select(h => new
            {
                h.Id, h.Url, h.Events, h.PathPrefix, HasSecret = !string.IsNullOrEmpty(h.Secret),
                h.IsActive, h.CreatedUtc, h.LastFiredUtc, h.FireCount, h.FailCount
            }).ToList();
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(webhooks));
        }

        /// <summary>
        /// Camel-case naming with case-insensitive matching lets "url" or "URL" both bind to Url.
        /// The options are static so one instance is shared by all requests.
        /// </summary>
        private static readonly JsonSerializerOptions _json = new()
        { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true };

        public async Task HandleCreateAsync(HttpListenerContext context)
        {
            // A request flagged as having no body is rejected before anything is read.
            if (!context.Request.HasEntityBody)
            { context.Response.StatusCode = 400; await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Body required")); return; }

            CreateWebhookRequest? req;
            try
            {
                using var reader = new StreamReader(context.Request.InputStream);
                var json = await reader.ReadToEndAsync();
                req = JsonSerializer.Deserialize<CreateWebhookRequest>(json, _json);
            }
            catch { context.Response.StatusCode = 400; await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Invalid JSON")); return; }

            // A body of the JSON literal null deserializes to a null req, which is rejected here
            // together with a missing or blank url.
            if (req == null || string.IsNullOrWhiteSpace(req.Url))
            { context.Response.StatusCode = 400; await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("url is required")); return; }

            try
            {
                var hook = _svc.Create(req);
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<Webhook>.Ok(hook));
            }
            catch (ArgumentException ex)
            { context.Response.StatusCode = 400; await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error(ex.Message)); }
        }

        public async Task HandleDeleteAsync(HttpListenerContext context)
        {
            var id = context.Request.QueryString["id"];
            if (string.IsNullOrWhiteSpace(id))
            { context.Response.StatusCode = 400; await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("id required")); return; }
            // When Delete returns false, meaning no hook was removed, the handler answers 404.
            if (!_svc.Delete(id))
            { context.Response.StatusCode = 404; await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Webhook not found")); return; }
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Ok("Deleted"));
        }

        public async Task HandleTestAsync(HttpListenerContext context)
        {
            var id = context.Request.QueryString["id"];
            if (string.IsNullOrWhiteSpace(id))
            { context.Response.StatusCode = 400; await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("id required")); return; }
            // A false result from TestAsync covers both an unknown id and a failed delivery, so
            // both cases get the same 400.
            var success = await _svc.TestAsync(id);
            if (!success) { context.Response.StatusCode = 400; await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Webhook not found or delivery failed")); return; }
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Ok("Test delivered"));
        }

        public async Task HandleToggleAsync(HttpListenerContext context)
        {
            var id     = context.Request.QueryString["id"];
            var active = context.Request.QueryString["active"];
            // active must parse as a bool ("true" or "false" in any letter case), and a missing or
            // other value fails the whole request with a 400.
            if (string.IsNullOrWhiteSpace(id) || !bool.TryParse(active, out var isActive))
            { context.Response.StatusCode = 400; await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("id and active required")); return; }
            if (!_svc.SetActive(id, isActive))
            { context.Response.StatusCode = 404; await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Webhook not found")); return; }
            // The confirmation text echoes the state that was parsed.
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Ok(isActive ? "Enabled" : "Disabled"));
        }
    }
}
