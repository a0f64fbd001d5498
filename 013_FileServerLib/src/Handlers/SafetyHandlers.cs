/*
 * Exposes the admin API for the data safety features, routing every call to the shared
 * DataSafetyModule and its ransomware, watcher, reconciler, scrub and backup-verify parts.
 * MapRoutes registers each endpoint with FilePermission.Admin. Most GET routes return a module
 * getter directly, while write routes go through private handlers. Those handlers read a
 * size-bounded JSON body with ReadAsync, check required fields, call the module, and answer
 * through Ok or Fail. Settings updates apply the change, then call SaveConfig, and turn an
 * ArgumentException into a 400. Starting a scrub or a backup verification first checks whether one
 * is running, then asks MemoryPressureService for headroom.
 */
using System.Net;
using System.Text.Json;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib.Handlers;

/// <summary>
/// Admin-only management API for the data safety features: ransomware shield
/// status, settings, unlocking and dismissing; watcher and reconciler status;
/// the full integrity scrub; and backup integrity verification.
/// </summary>
public sealed class SafetyHandlers
{
    /// <summary>
    /// Case-insensitive binding lets a camelCase body such as {"username":"x","all":false} fill the
    /// PascalCase properties of the request classes.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly DataSafetyModule _module;
    private readonly MemoryPressureService _memory;

    /// <summary>
    /// The start handlers test _memory for null before using it, so a null memory service just
    /// skips the memory-pressure gate.
    /// </summary>
    public SafetyHandlers(DataSafetyModule module, MemoryPressureService memory)
    {
        _module = module;
        _memory = memory;
    }

    /// <summary>
    /// Only the unlock and acknowledge handlers receive the authenticated user; every other route
    /// ignores it.
    /// </summary>
    public void MapRoutes(RouteTableBuilder b)
    {
        // ---------- Rollup ----------
        // One call for the dashboard card.
        b.Map("GET", "/api/safety/summary", FilePermission.Admin, (ctx, user) =>
            Ok(ctx, _module.GetSummary()));

        // ---------- Ransomware shield status/config/unlock ----------
        b.Map("GET", "/api/safety/ransomware/status", FilePermission.Admin, (ctx, user) =>
            Ok(ctx, _module.Ransomware.GetStatus()));
        // The PUT and POST routes share one handler, so both verbs behave identically.
        b.Map("PUT", "/api/safety/ransomware/config", FilePermission.Admin, (ctx, user) => HandleRansomwareConfigAsync(ctx));
        // POST alias for proxy-hostile environments.
        b.Map("POST", "/api/safety/ransomware/config", FilePermission.Admin, (ctx, user) => HandleRansomwareConfigAsync(ctx));
        b.Map("POST", "/api/safety/ransomware/unlock", FilePermission.Admin, (ctx, user) =>
            HandleUnlockAsync(ctx, user));
        // Dismiss one firing ({id}) or every current firing.
        b.Map("POST", "/api/safety/ransomware/dismiss", FilePermission.Admin, (ctx, user) => HandleDismissAsync(ctx));

        // ---------- Corruption watcher / reconciler status ----------
        b.Map("GET", "/api/safety/watcher/status", FilePermission.Admin, (ctx, user) => Ok(ctx, new
        {
            watcher = _module.Watcher.GetStatus(),
            reconciler = _module.Reconciler.GetStatus(),
        }));

        // ---------- Full integrity scrub ----------
        // One pass over every stored file's bytes, verified against the
        // recorded hash.
        b.Map("GET", "/api/safety/scrub/status", FilePermission.Admin, (ctx, user) =>
            Ok(ctx, _module.Scrub.GetStatus(_module.ScrubNextDueUtc())));
        b.Map("POST", "/api/safety/scrub/start", FilePermission.Admin, (ctx, user) => HandleScrubStartAsync(ctx));
        // Cancel returns false when nothing is running, and that case is reported as 404 rather
        // than as a successful no-op.
        b.Map("POST", "/api/safety/scrub/cancel", FilePermission.Admin, async (ctx, user) =>
        {
            if (!_module.Scrub.Cancel())
            {
                await Fail(ctx, 404, "No scrub is running.");
                return;
            }
            await Ok(ctx, new { canceled = true });
        });
        b.Map("GET", "/api/safety/scrub/results", FilePermission.Admin, (ctx, user) =>
            HandleScrubResultsAsync(ctx));
        // Clear one entry ({path}) or all of them ({all:true}).
        b.Map("POST", "/api/safety/scrub/acknowledge", FilePermission.Admin, (ctx, user) =>
            HandleScrubAcknowledgeAsync(ctx, user));
        // Restore candidates for one damaged file.
        b.Map("GET", "/api/safety/scrub/candidates", FilePermission.Admin, (ctx, user) =>
            HandleScrubCandidatesAsync(ctx));
        b.Map("GET", "/api/safety/scrub/settings", FilePermission.Admin, (ctx, user) =>
            Ok(ctx, _module.Scrub.GetSettings()));
        b.Map("PUT", "/api/safety/scrub/settings", FilePermission.Admin, (ctx, user) => HandleScrubSettingsAsync(ctx));
        // POST alias for proxy-hostile environments.
        b.Map("POST", "/api/safety/scrub/settings", FilePermission.Admin, (ctx, user) => HandleScrubSettingsAsync(ctx));

        // ---------- Backup integrity verification ----------
        // Verify sample files from a backup provider against the recorded hash.
        b.Map("POST", "/api/backup/verify", FilePermission.Admin, (ctx, user) => HandleVerifyStartAsync(ctx));
        b.Map("GET", "/api/backup/verify/status", FilePermission.Admin, (ctx, user) => HandleVerifyStatusAsync(ctx));
        // Mirrors scrub cancel: a false from Cancel means no verification is in progress and
        // becomes a 404.
        b.Map("POST", "/api/backup/verify/cancel", FilePermission.Admin, async (ctx, user) =>
        {
            if (!_module.BackupVerify.Cancel())
            {
                await Fail(ctx, 404, "No verification is running.");
                return;
            }
            await Ok(ctx, new { canceled = true });
        });
        b.Map("GET", "/api/backup/verify/results", FilePermission.Admin, (ctx, user) =>
            HandleVerifyResultsAsync(ctx));
        b.Map("GET", "/api/backup/verify/settings", FilePermission.Admin, (ctx, user) =>
            Ok(ctx, _module.GetBackupVerifySettings()));
        b.Map("PUT", "/api/backup/verify/settings", FilePermission.Admin, (ctx, user) => HandleVerifySettingsAsync(ctx));
        // POST alias of the PUT above, bound to the same handler.
        b.Map("POST", "/api/backup/verify/settings", FilePermission.Admin, (ctx, user) => HandleVerifySettingsAsync(ctx));
    }

    /// <summary>
    /// A missing body, or a body that is the JSON literal null, yields null from ReadAsync and is
    /// rejected with 400 before the module is touched.
    /// </summary>
    private async Task HandleRansomwareConfigAsync(HttpListenerContext ctx)
    {
        var update = await ReadAsync<RansomwareSettingsUpdate>(ctx.Request);
        if (update == null) { await Fail(ctx, 400, "Body required"); return; }
        try
        {
            var saved = _module.Ransomware.UpdateSettings(update);
            // SaveConfig is reached only when UpdateSettings returns, so a request rejected with
            // ArgumentException is not persisted by this handler.
            _module.SaveConfig();
            await Ok(ctx, saved);
        }
        catch (ArgumentException ex)
        {
            await Fail(ctx, 400, ex.Message);
        }
    }

    private async Task HandleUnlockAsync(HttpListenerContext ctx, User admin)
    {
        var req = await ReadAsync<UnlockRequest>(ctx.Request);
        // Either All must be true or Username must be non-blank; with All true, any Username value
        // is ignored by this check.
        if (req == null || (!req.All && string.IsNullOrWhiteSpace(req.Username)))
        {
            await Fail(ctx, 400, "username or all required");
            return;
        }

        // Unlock reports how many locks it cleared; zero becomes a 404, and a nonzero count is
        // returned along with fresh shield status so the client can redraw without a second call.
        var cleared = _module.Ransomware.Unlock(req.Username, req.All);
        if (cleared == 0)
        {
            await Fail(ctx, 404, "No such lock.");
            return;
        }

        await Ok(ctx, new { cleared, status = _module.Ransomware.GetStatus() });
    }

    private async Task HandleDismissAsync(HttpListenerContext ctx)
    {
        var req = await ReadAsync<DismissRequest>(ctx.Request);
        // A missing body, a missing Id and a whitespace Id all collapse to null, so an empty POST
        // takes the dismiss-every-firing path; req is null-checked because ReadAsync returns null
        // when there is no body.
        var cleared = _module.Ransomware.Dismiss(string.IsNullOrWhiteSpace(req?.Id) ? null : req!.Id);
        await Ok(ctx, new { cleared, status = _module.Ransomware.GetStatus() });
    }

    private async Task HandleScrubStartAsync(HttpListenerContext ctx)
    {
        // A 409 when one is already running.
        if (_module.Scrub.IsRunning)
        {
            await Fail(ctx, 409, "A scrub is already running.");
            return;
        }

        // The scrub reads every file in the vault — refuse to start it
        // under memory pressure.
        if (_memory != null && !_memory.TryPrepareForHeavyOperation(64L * 1024 * 1024, "scrub"))
        {
            // The reserve asked for is 64L * 1024 * 1024 = 67,108,864 bytes under the tag "scrub";
            // a refusal is reported as 503 so the caller can retry later.
            await Fail(ctx, 503, "Memory budget active. Trim memory or reduce load before starting a scrub.");
            return;
        }

        // Start can still return false if another request started a scrub after the IsRunning
        // check above, and that case gets the same 409.
        if (!_module.Scrub.Start(trigger: "manual"))
        {
            await Fail(ctx, 409, "A scrub is already running.");
            return;
        }

        // The reply is the status object the status route returns, including the next scheduled
        // due time.
        await Ok(ctx, _module.Scrub.GetStatus(_module.ScrubNextDueUtc()));
    }

    private async Task HandleScrubResultsAsync(HttpListenerContext ctx)
    {
        var query = ctx.Request.QueryString;
        // Unacknowledged-only is the default; the history is one
        // `includeAcknowledged=true` away.
        var includeAcknowledged = string.Equals(query["includeAcknowledged"], "true", StringComparison.OrdinalIgnoreCase);
        // Default 200, clamped to 1..1000: "5000" gives 1000, "0" gives 1, "abc" or absent gives
        // 200.
        var limit = ParseInt(query["limit"], 200, 1, 1000);
        // Default 0; a negative value such as "-3" is clamped to 0.
        var offset = ParseInt(query["offset"], 0, 0, int.MaxValue);
        var (results, total) = _module.Scrub.GetResults(includeAcknowledged, limit, offset);
        await Ok(ctx, new { total, results });
    }

    private async Task HandleScrubAcknowledgeAsync(HttpListenerContext ctx, User admin)
    {
        var req = await ReadAsync<AcknowledgeRequest>(ctx.Request);
        // Same rule as unlock: All or a non-blank Path is required before the path gate is
        // applied.
        if (req == null || (!req.All && string.IsNullOrWhiteSpace(req.Path)))
        {
            await Fail(ctx, 400, "path or all required");
            return;
        }

        // A specific path goes through the standard path gate.
        var path = req.All
            ? null
            : FileServerLib.Http.RequestAccess.Require(req.Path!);

        // A null path with All true acknowledges every unacknowledged entry; the admin's name is
        // passed along, or null if no user is present, and a zero count becomes 404.
        var acknowledged = _module.Scrub.Acknowledge(path, req.All, admin?.Username);
        if (acknowledged == 0)
        {
            await Fail(ctx, 404, "No such unacknowledged entry.");
            return;
        }

        await Ok(ctx, new { acknowledged });
    }

    /// <summary>
    /// Restore candidates for one damaged file: query &lt;c&gt;?path=&lt;/c&gt;.
    /// The lookup is bounded by an overall time limit.
    /// </summary>
    private async Task HandleScrubCandidatesAsync(HttpListenerContext ctx)
    {
        // The damaged file is named by the path query parameter; a blank value is rejected before
        // the path gate runs.
        var raw = ctx.Request.QueryString["path"];
        if (string.IsNullOrWhiteSpace(raw))
        {
            await Fail(ctx, 400, "path required");
            return;
        }

        // The same path gate used by acknowledge is applied here.
        var path = FileServerLib.Http.RequestAccess.Require(raw);

        // The token source caps the whole lookup at three minutes and is disposed when the handler
        // returns.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        var candidates = await _module.Scrub.FindCandidatesAsync(path, timeout.Token);
        // A null result means the path is not among the damaged entries, reported as 404.
        if (candidates == null)
        {
            await Fail(ctx, 404, "That file is not in the list of damaged files.");
            return;
        }

        await Ok(ctx, candidates);
    }

    /// <summary>
    /// Same update-then-save pattern as the ransomware config, applied to the scrub settings.
    /// </summary>
    private async Task HandleScrubSettingsAsync(HttpListenerContext ctx)
    {
        var update = await ReadAsync<ScrubSettingsUpdate>(ctx.Request);
        if (update == null) { await Fail(ctx, 400, "Body required"); return; }
        try
        {
            var saved = _module.Scrub.UpdateSettings(update);
            _module.SaveConfig();
            await Ok(ctx, saved);
        }
        catch (ArgumentException ex)
        {
            await Fail(ctx, 400, ex.Message);
        }
    }

    private async Task HandleVerifyStartAsync(HttpListenerContext ctx)
    {
        var req = await ReadAsync<BackupVerifyRequest>(ctx.Request);
        // providerId is checked before the running and memory gates, so a malformed request never
        // reserves memory.
        if (req == null || string.IsNullOrWhiteSpace(req.ProviderId))
        {
            await Fail(ctx, 400, "providerId required");
            return;
        }

        // A 409 when one is already running — same convention as the file
        // scrub.
        if (_module.BackupVerify.IsRunning)
        {
            await Fail(ctx, 409, "A backup verification is already running.");
            return;
        }

        // A download plus re-hash pass — refuse to start when memory
        // pressure rules that out.
        if (_memory != null && !_memory.TryPrepareForHeavyOperation(128L * 1024 * 1024, "backup:verify"))
        {
            // The reserve asked for is 128L * 1024 * 1024 = 134,217,728 bytes, twice the scrub's,
            // under the tag "backup:verify".
            await Fail(ctx, 503, "Memory budget active. Trim memory or reduce load before verifying a backup.");
            return;
        }

        try
        {
            // An InvalidOperationException from Start is reported as 409, like the running check
            // above, and an ArgumentException as 400.
            var progress = _module.BackupVerify.Start(req, trigger: "manual");
            await Ok(ctx, progress);
        }
        catch (InvalidOperationException ex)
        {
            await Fail(ctx, 409, ex.Message);
        }
        catch (ArgumentException ex)
        {
            await Fail(ctx, 400, ex.Message);
        }
    }

    private async Task HandleVerifyStatusAsync(HttpListenerContext ctx)
    {
        var query = ctx.Request.QueryString;
        var providerId = query["providerId"];
        // A blank providerId becomes null; latest is then null, while recent still asks GetResults
        // for up to 10 entries with the null filter.
        if (string.IsNullOrWhiteSpace(providerId)) providerId = null;
        await Ok(ctx, new
        {
            progress = _module.BackupVerify.GetProgress(),
            latest = providerId == null ? null : _module.BackupVerify.Latest(providerId),
            recent = _module.BackupVerify.GetResults(providerId, 10),
            settings = _module.GetBackupVerifySettings(),
        });
    }

    private async Task HandleVerifyResultsAsync(HttpListenerContext ctx)
    {
        var query = ctx.Request.QueryString;
        var providerId = query["providerId"];
        // Default 20, clamped to 1..50: "100" gives 50.
        var limit = ParseInt(query["limit"], 20, 1, 50);
        await Ok(ctx, _module.BackupVerify.GetResults(
            string.IsNullOrWhiteSpace(providerId) ? null : providerId, limit));
    }

    private async Task HandleVerifySettingsAsync(HttpListenerContext ctx)
    {
        var update = await ReadAsync<BackupVerifySettingsUpdate>(ctx.Request);
        if (update == null) { await Fail(ctx, 400, "Body required"); return; }
        try
        {
            // Backup-verify settings are updated through the module itself rather than a
            // sub-service, then saved the same way as the others.
            var saved = _module.UpdateBackupVerifySettings(update);
            _module.SaveConfig();
            await Ok(ctx, saved);
        }
        catch (ArgumentException ex)
        {
            await Fail(ctx, 400, ex.Message);
        }
    }

    /// <summary>
    /// Returns null when the request has no entity body. The body is read through OpenBoundedBody
    /// with a 65,536-byte limit. Malformed JSON is raised as RequestRejectedException with status
    /// 400 instead of being written here, so it leaves the handler as an exception.
    /// </summary>
    private static async Task<T?> ReadAsync<T>(HttpListenerRequest request) where T : class
    {
        if (!request.HasEntityBody) return null;
        try
        {
            return await JsonSerializer.DeserializeAsync<T>(HttpHelpers.OpenBoundedBody(request, 65536), ReadOptions);
        }
        catch (JsonException)
        {
            throw new RequestRejectedException(400, "Invalid JSON");
        }
    }

    /// <summary>
    /// Leaves the status code unset, so the response keeps HttpListenerResponse's default of 200.
    /// </summary>
    private static Task Ok<T>(HttpListenerContext ctx, T data) =>
        HttpHelpers.SendJsonAsync(ctx.Response, ApiResponse<T>.Ok(data));

    private static async Task Fail(HttpListenerContext ctx, int status, string message)
    {
        // The status must be set before SendJsonAsync writes the body, since headers go out with
        // it.
        ctx.Response.StatusCode = status;
        await HttpHelpers.SendJsonAsync(ctx.Response, ApiResponse.Error(message));
    }

    private static int ParseInt(string? text, int fallback, int min, int max)
    {
        // Text that fails to parse (null, empty, non-numeric, or beyond int range) returns the
        // fallback unclamped; parsed values are clamped, e.g. ParseInt("-5", 0, 0, int.MaxValue)
        // gives 0.
        return int.TryParse(text, out var n) ? Math.Clamp(n, min, max) : fallback;
    }

    private sealed class UnlockRequest
    {
        public string? Username { get; set; }
        /// <summary>
        /// Defaults to false when absent from the body, which forces a non-blank Username.
        /// </summary>
        public bool All { get; set; }
    }

    private sealed class DismissRequest { public string? Id { get; set; } }

    private sealed class AcknowledgeRequest
    {
        public string? Path { get; set; }
        /// <summary>
        /// Defaults to false when absent, so a body with only a path acknowledges that single
        /// entry.
        /// </summary>
        public bool All { get; set; }
    }
}
