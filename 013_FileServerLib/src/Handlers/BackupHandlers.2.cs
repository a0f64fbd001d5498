/*
 * HTTP endpoints for backup administration: listing, saving, deleting and testing backup
 * providers, starting backup and restore jobs, listing snapshots and jobs, and reading or updating
 * automation settings. Each handler reads its input from the query string or a JSON body and
 * validates it. It then passes the work to the shared BackupService and writes an ApiResponse
 * envelope through HttpHelpers. Bad input and service exceptions become 400, and unknown ids
 * become 404. Backup and restore also pass a memory-pressure check before the service is called,
 * and answer 503 when that check refuses.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib.Handlers;

public class BackupHandlers
{
    /// <summary>
    /// Memory reserved for each backup or restore start: 128 * 1024 * 1024 = 134,217,728 bytes (128
    /// MiB). The L suffix on 128 keeps the product in 64-bit arithmetic.
    /// </summary>
    private const long BackupMemoryPressureReservationBytes = 128L * 1024 * 1024;

    /// <summary>
    /// Stores the two collaborators; the class keeps no per-request state of its own, so all
    /// changing data lives in the services.
    /// </summary>
    public BackupHandlers(BackupService svc, MemoryPressureService memoryPressureService)
    {
        _svc = svc;
        _memoryPressureService = memoryPressureService;
    }

    public async Task HandleListProvidersAsync(HttpListenerContext context)
    {
        // The provider list is sent as the service returns it; an empty list still yields a
        // success envelope.
        var providers = _svc.GetProviders();
        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<List<BackupProvider>>.Ok(providers));
    }

    public async Task HandleUpsertProviderAsync(HttpListenerContext context)
    {
        // Rejects requests without a body before deserializing, so an empty POST gets "Body
        // required" instead of a JSON parse error.
        if (!context.Request.HasEntityBody)
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Body required"));
            return;
        }

        BackupProviderUpsertRequest? req;
        try
        {
            // Deserialization uses the case-insensitive camelCase options at the bottom of the
            // class; any exception, such as a truncated or wrongly typed body, is caught and
            // reported as "Invalid JSON".
            req = await JsonSerializer.DeserializeAsync<BackupProviderUpsertRequest>(context.Request.InputStream, _json);
        }
        catch
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Invalid JSON"));
            return;
        }

        // A body holding only the JSON literal null deserializes to null without throwing, so it
        // needs its own check.
        if (req == null)
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Invalid request"));
            return;
        }

        // Validation errors raised by UpsertProvider surface as exceptions; their message goes
        // back to the client with status 400.
        try
        {
            var provider = _svc.UpsertProvider(req);
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<BackupProvider>.Ok(provider));
        }
        catch (Exception ex)
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error(ex.Message));
        }
    }

    public async Task HandleDeleteProviderAsync(HttpListenerContext context)
    {
        // The provider id comes from the query string, e.g. ?id=abc; a missing, empty or
        // whitespace-only value is refused before the service is asked.
        var id = context.Request.QueryString["id"];
        if (string.IsNullOrWhiteSpace(id))
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("id required"));
            return;
        }

        // DeleteProvider reports a miss by returning false rather than throwing, and that is
        // mapped to 404.
        var removed = _svc.DeleteProvider(id);
        if (!removed)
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
            // A false result and a thrown exception both give 400; only the message differs, with
            // the exception's text passed through.
            var ok = await _svc.TestProviderAsync(id);
            if (!ok)
            {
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
            req = await JsonSerializer.DeserializeAsync<BackupRunRequest>(context.Request.InputStream, _json);
        }
        catch
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Invalid JSON"));
            return;
        }

        // Only the provider id is required; it is checked before the memory budget, so a malformed
        // request never reserves memory.
        if (req == null || string.IsNullOrWhiteSpace(req.ProviderId))
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("providerId required"));
            return;
        }

        // Runs after validation and before StartBackup; when the memory service refuses, no job is
        // started and the client gets 503 asking it to trim memory or reduce load.
        if (!TryPrepareHeavyBackupWork("backup"))
        {
            context.Response.StatusCode = 503;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Memory budget active. Trim memory or reduce load before starting a backup."));
            return;
        }

        try
        {
            // StartBackup returns a job state, which is sent back unchanged; job states are read
            // later through HandleGetJobAsync and HandleListJobsAsync.
            var job = _svc.StartBackup(req.ProviderId);
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<BackupJobState>.Ok(job));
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
            req = await JsonSerializer.DeserializeAsync<BackupRestoreRequest>(context.Request.InputStream, _json);
        }
        catch
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Invalid JSON"));
            return;
        }

        // Restore needs both a provider and a snapshot; OverwriteExistingFiles is passed through
        // unchecked with whatever value the body or the model default gives.
        if (req == null || string.IsNullOrWhiteSpace(req.ProviderId) || string.IsNullOrWhiteSpace(req.SnapshotId))
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("providerId and snapshotId required"));
            return;
        }

        if (!TryPrepareHeavyBackupWork("restore"))
        {
            context.Response.StatusCode = 503;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Memory budget active. Trim memory or reduce load before starting a restore."));
            return;
        }

        try
        {
            var job = _svc.StartRestore(req.ProviderId, req.SnapshotId, req.OverwriteExistingFiles);
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<BackupJobState>.Ok(job));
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
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("providerId required"));
            return;
        }

        try
        {
            // GetSnapshotsAsync failures come back as 400 with the exception message.
            var snapshots = await _svc.GetSnapshotsAsync(providerId);
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<List<BackupSnapshot>>.Ok(snapshots));
        }
        catch (Exception ex)
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error(ex.Message));
        }
    }

    public async Task HandleGetJobAsync(HttpListenerContext context)
    {
        var id = context.Request.QueryString["id"];
        if (string.IsNullOrWhiteSpace(id))
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("id required"));
            return;
        }

        // GetJob signals an unknown id with null, which is answered with 404.
        var job = _svc.GetJob(id);
        if (job == null)
        {
            context.Response.StatusCode = 404;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Job not found"));
            return;
        }

        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<BackupJobState>.Ok(job));
    }

    public async Task HandleListJobsAsync(HttpListenerContext context)
    {
        // Defaults to 20 jobs; the query value replaces it only when it parses as an int, so
        // ?take=5 gives 5, while ?take=abc or no parameter keeps 20.
        var take = 20;
        var takeRaw = context.Request.QueryString["take"];
        if (!string.IsNullOrWhiteSpace(takeRaw) && int.TryParse(takeRaw, out var parsed))
        {
            take = parsed;
        }

        var jobs = _svc.GetRecentJobs(take);
        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<List<BackupJobState>>.Ok(jobs));
    }

    public async Task HandleGetAutomationSettingsAsync(HttpListenerContext context)
    {
        // Needs no input; the current settings DTO is returned directly.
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
            req = await JsonSerializer.DeserializeAsync<BackupAutomationUpdateRequest>(context.Request.InputStream, _json);
        }
        catch
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Invalid JSON"));
            return;
        }

        if (req == null)
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Invalid request"));
            return;
        }

        try
        {
            // On success the settings returned by the service, not the request, are echoed back;
            // service errors become 400 with their message.
            var settings = _svc.UpdateAutomationSettings(req);
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<BackupAutomationSettingsDto>.Ok(settings));
        }
        catch (Exception ex)
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error(ex.Message));
        }
    }

    private bool TryPrepareHeavyBackupWork(string operationName)
    {
        // With no memory service, the null-conditional yields null and ?? true lets the work go
        // ahead. Otherwise the service decides on the 128 MiB reservation, tagged e.g.
        // "backup:restore" for a restore.
        return _memoryPressureService?.TryPrepareForHeavyOperation(
            BackupMemoryPressureReservationBytes,
            $"backup:{operationName}") ?? true;
    }

    private readonly BackupService _svc;
    private readonly MemoryPressureService _memoryPressureService;
    
    /// <summary>
    /// Used only to read request bodies: camelCase naming, case-insensitive matching so providerId
    /// and ProviderId both bind, and enum values read by name through JsonStringEnumConverter.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };
}
