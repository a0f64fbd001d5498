/*
 * HTTP endpoints for backup providers, snapshots, backup and restore jobs, and automation
 * settings. Each handler reads its input from the query string or from a size-capped JSON body,
 * rejects missing or malformed input with 400, and passes valid input to BackupService. It then
 * writes the result inside an ApiResponse envelope through HttpHelpers. Failures map to 404 for
 * unknown ids, 500 for provider-store read failures and 503 when the memory-pressure check refuses
 * run or restore. RequestRejectedException from the bounded body is rethrown so the caller handles
 * it.
 */
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FileServerLib.Handlers;

/// <summary>
/// Has no per-request state: it keeps only the two injected services and the shared serializer
/// options, so one instance can serve many requests.
/// </summary>
public class BackupHandlers
{
    private readonly BackupService _svc;
    private readonly MemoryPressureService _memoryPressureService;

    public BackupHandlers(BackupService svc, MemoryPressureService memoryPressureService)
    {
        _svc = svc;
        _memoryPressureService = memoryPressureService;
    }

    /// <summary>
    /// Shared by every request-body deserialization below: camelCase names, case-insensitive
    /// matching on read, and enums read as their string names.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Only InvalidDataException and IOException from the provider store become a 500 with a fixed
    /// message. Any other exception leaves this method uncaught.
    /// </summary>
    public async Task HandleListProvidersAsync(HttpListenerContext context)
    {
        List<BackupProvider> items;
        try
        {
            items = _svc.GetProviders();
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            context.Response.StatusCode = 500;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Backup provider store could not be read. Nothing was changed; check backup-providers.json and its .bak copy."));
            return;
        }

        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<List<BackupProvider>>.Ok(items));
    }

    public async Task HandleUpsertProviderAsync(HttpListenerContext context)
    {
        // Checked before opening the stream, so a request with no body gets 400 without any
        // deserialization attempt.
        if (!context.Request.HasEntityBody)
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Body required"));
            return;
        }

        BackupProviderUpsertRequest? req;
        try
        {
            // Provider bodies are capped at 262144 bytes (256 KiB), while the run, restore and
            // automation bodies below use 16384 bytes (16 KiB).
            req = await JsonSerializer.DeserializeAsync<BackupProviderUpsertRequest>(HttpHelpers.OpenBoundedBody(context.Request, 262144L), _json);
        }
        catch (RequestRejectedException)
        {
            // Rethrown so a rejected oversized body reaches the caller instead of being reported
            // as "Invalid JSON" by the catch-all below.
            throw;
        }
        catch
        {
            // Any other failure while reading or parsing the body, such as a syntax error or a
            // type mismatch, ends here as a 400.
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Invalid JSON"));
            return;
        }

        // A body consisting of the JSON literal null deserializes to null without throwing, so it
        // needs this separate check.
        if (req is null)
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Invalid request"));
            return;
        }

        try
        {
            var item = _svc.UpsertProvider(req);
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<BackupProvider>.Ok(item));
        }
        catch (Exception ex)
        {
            // Every exception from UpsertProvider, validation included, is reported as 400 with
            // the exception's own message.
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error(ex.Message));
        }
    }

    public async Task HandleDeleteProviderAsync(HttpListenerContext context)
    {
        var id = context.Request.QueryString["id"];
        // Whitespace-only ids count as missing, the same as an absent parameter.
        if (string.IsNullOrWhiteSpace(id))
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("id required"));
            return;
        }

        bool ok;
        try
        {
            ok = _svc.DeleteProvider(id);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            context.Response.StatusCode = 500;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Backup provider store could not be read. Nothing was changed."));
            return;
        }
        // False from DeleteProvider means no provider had this id; store read failures were
        // already turned into 500 above.
        if (!ok)
        {
            context.Response.StatusCode = 404;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Provider not found"));
            return;
        }

        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Ok("Deleted"));
    }

    public async Task HandleTestProviderAsync(HttpListenerContext context)
    {
        var id = context.Request.QueryString["id"];
        if (string.IsNullOrWhiteSpace(id))
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("id required"));
            return;
        }

        try
        {
            var ok = await _svc.TestProviderAsync(id);
            if (!ok)
            {
                // A test that completes but reports failure and a test that throws both give 400.
                // Only the message differs.
                context.Response.StatusCode = 400;
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Provider test failed"));
                return;
            }

            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Ok("Provider connection is healthy"));
        }
        catch (Exception ex)
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error(ex.Message));
        }
    }

    public async Task HandleRunBackupAsync(HttpListenerContext context)
    {
        if (!context.Request.HasEntityBody)
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Body required"));
            return;
        }

        BackupRunRequest? req;
        try
        {
            req = await JsonSerializer.DeserializeAsync<BackupRunRequest>(HttpHelpers.OpenBoundedBody(context.Request, 16384L), _json);
        }
        catch (RequestRejectedException)
        {
            throw;
        }
        catch
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Invalid JSON"));
            return;
        }

        // Validation comes before the memory check, so a malformed request never causes memory
        // preparation work.
        if (req is null || string.IsNullOrWhiteSpace(req.ProviderId))
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("providerId required"));
            return;
        }

        // Runs after validation and just before StartBackup. A refusal gives 503 and no job is
        // started.
        if (!TryPrepareHeavyBackupWork("backup"))
        {
            context.Response.StatusCode = 503;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Memory budget active. Trim memory or reduce load before starting a backup."));
            return;
        }

        try
        {
            var job = _svc.StartBackup(req.ProviderId);
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<BackupJobState>.Ok(job!));
        }
        catch (Exception ex)
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error(ex.Message));
        }
    }

    public async Task HandleRestoreAsync(HttpListenerContext context)
    {
        if (!context.Request.HasEntityBody)
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Body required"));
            return;
        }

        BackupRestoreRequest? req;
        try
        {
            req = await JsonSerializer.DeserializeAsync<BackupRestoreRequest>(HttpHelpers.OpenBoundedBody(context.Request, 16384L), _json);
        }
        catch (RequestRejectedException)
        {
            throw;
        }
        catch
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Invalid JSON"));
            return;
        }

        // Both ids must be non-blank. OverwriteExistingFiles is passed through as deserialized,
        // defaulting to the type's value when omitted.
        if (req is null || string.IsNullOrWhiteSpace(req.ProviderId) || string.IsNullOrWhiteSpace(req.SnapshotId))
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("providerId and snapshotId required"));
            return;
        }

        // Same memory gate as backup, reported under the "restore" operation name.
        if (!TryPrepareHeavyBackupWork("restore"))
        {
            context.Response.StatusCode = 503;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Memory budget active. Trim memory or reduce load before starting a restore."));
            return;
        }

        try
        {
            var job = _svc.StartRestore(
                req.ProviderId,
                req.SnapshotId,
                req.OverwriteExistingFiles);

            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<BackupJobState>.Ok(job!));
        }
        catch (Exception ex)
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error(ex.Message));
        }
    }

    public async Task HandleListSnapshotsAsync(HttpListenerContext context)
    {
        var providerId = context.Request.QueryString["providerId"];
        if (string.IsNullOrWhiteSpace(providerId))
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response,
                ApiResponse.Error("providerId required"));
            return;
        }

        try
        {
            // Any exception from the snapshot lookup, including an unknown provider if the service
            // throws for one, is reported as 400.
            var items = await _svc.GetSnapshotsAsync(providerId);

            await HttpHelpers.SendJsonAsync(context.Response,
                ApiResponse<List<BackupSnapshot>>.Ok(items));
        }
        catch (Exception ex)
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response,
                ApiResponse.Error(ex.Message));
        }
    }

    public async Task HandleGetJobAsync(HttpListenerContext context)
    {
        var id = context.Request.QueryString["id"];
        if (string.IsNullOrWhiteSpace(id))
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response,
                ApiResponse.Error("id required"));
            return;
        }

        var item = _svc.GetJob(id);
        // A null result from GetJob is the only case that produces 404 here.
        if (item is null)
        {
            context.Response.StatusCode = 404;
            await HttpHelpers.SendJsonAsync(context.Response,
                ApiResponse.Error("Job not found"));
            return;
        }

        await HttpHelpers.SendJsonAsync(context.Response,
            ApiResponse<BackupJobState>.Ok(item));
    }

    public async Task HandleCancelJobAsync(HttpListenerContext context)
    {
        var id = context.Request.QueryString["id"];
        if (string.IsNullOrWhiteSpace(id))
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response,
                ApiResponse.Error("id required"));
            return;
        }

        // False covers both an unknown id and a job that is not running, and both give the same
        // 404.
        var ok = _svc.CancelJob(id);
        if (!ok)
        {
            context.Response.StatusCode = 404;
            await HttpHelpers.SendJsonAsync(context.Response,
                ApiResponse.Error("Job not found or not running"));
            return;
        }

        await HttpHelpers.SendJsonAsync(context.Response,
            ApiResponse.Ok("Cancellation requested"));
    }

    public async Task HandleListJobsAsync(HttpListenerContext context)
    {
        // Default page size when take is absent or unparsable. For example, "?take=abc" keeps 20
        // and "?take=5" passes 5. Zero and negative numbers parse and are passed unchanged to
        // GetRecentJobs.
        var take = 20;

        var takeRaw = context.Request.QueryString["take"];
        if (!string.IsNullOrWhiteSpace(takeRaw) && int.TryParse(takeRaw, out var t))
        {
            take = t;
        }

        var items = _svc.GetRecentJobs(take);
        await HttpHelpers.SendJsonAsync(context.Response,
            ApiResponse<List<BackupJobState>>.Ok(items));
    }

    public async Task HandleGetAutomationSettingsAsync(HttpListenerContext context)
    {
        // Has no try/catch, so any exception from reading the settings propagates to the caller.
        var settings = _svc.GetAutomationSettings();
        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<BackupAutomationSettingsDto>.Ok(settings));
    }

    public async Task HandleUpdateAutomationSettingsAsync(HttpListenerContext context)
    {
        if (!context.Request.HasEntityBody)
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Body required"));
            return;
        }

        BackupAutomationUpdateRequest? req;
        try
        {
            req = await JsonSerializer.DeserializeAsync<BackupAutomationUpdateRequest>(HttpHelpers.OpenBoundedBody(context.Request, 16384L), _json);
        }
        catch (RequestRejectedException)
        {
            throw;
        }
        catch
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Invalid JSON"));
            return;
        }

        if (req is null)
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Invalid request"));
            return;
        }

        try
        {
            // Exceptions from applying the update, validation included, are returned as 400 with
            // their message.
            var updated = _svc.UpdateAutomationSettings(req);
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<BackupAutomationSettingsDto>.Ok(updated));
        }
        catch (Exception ex)
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error(ex.Message));
        }
    }

    /// <summary>
    /// Asks the memory-pressure service to prepare for 134217728 bytes (128 MiB), tagged
    /// "backup:backup" or "backup:restore". Only an explicit false blocks the work. If
    /// _memoryPressureService is null, the null-conditional yields null, and null != false is true,
    /// so the work is allowed.
    /// </summary>
    private bool TryPrepareHeavyBackupWork(string operationName)
    {
        return _memoryPressureService?.TryPrepareForHeavyOperation(
            134217728L,
            $"backup:{operationName}") != false;
    }
}
