/*
 * Exposes disk-quota operations over HTTP. They report the caller's quota, list every user's quota
 * with the default limit and last scan time, change or reset one user's limits, and start a usage
 * rescan. Users are looked up through UserManager, and quota figures are read and written through
 * QuotaService. Each handler answers with a JSON ApiResponse, and errors go through FailAsync,
 * which sets the status code first. The only shared state is the LogMessage event, which receives
 * a sanitized line after each successful set or reset.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib.Handlers
{
    /// <summary>
    /// HTTP handlers for disk quotas: the current user's usage and quota,
    /// all users with usage and quota, setting a user's quota bytes/files,
    /// and recomputing usage from disk.
    /// </summary>
    public class QuotaHandlers
    {
        /// <summary>
        /// Supplies the quota descriptions and performs set, reset and rescan; the handlers only
        /// validate input and shape the responses.
        /// </summary>
        private readonly QuotaService _quota;
        private readonly UserManager _users;

        /// <summary>
        /// Raised with one text line after a successful set or reset; when there are no
        /// subscribers, Log does nothing.
        /// </summary>
        public event EventHandler<string>? LogMessage;

        public QuotaHandlers(QuotaService quota, UserManager users)
        {
            _quota = quota;
            _users = users;
        }

        private void Log(string message)
        {
            LogMessage?.Invoke(this, message);
        }

        // Strips control characters and caps the length for log output.
        private static string Safe(string? value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // Stripping happens before the length cap, so control characters don't count toward
            // the 64; for example "a\r\nb" becomes "ab", and a 100-character name keeps its first
            // 64 characters.
            var sanitized = new string(value.Where(c => !char.IsControl(c)).ToArray());
            return sanitized.Length <= 64 ? sanitized : sanitized[..64];
        }

        private static async Task FailAsync(HttpListenerContext context, int status, string message)
        {
            // The status is set before the body is sent, because it goes out with the response
            // headers on the first write.
            context.Response.StatusCode = status;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error(message));
        }

        public async Task HandleMeAsync(HttpListenerContext context, User? currentUser)
        {
            // Without an authenticated user there is nothing to describe, so the request gets 401.
            if (currentUser == null)
            {
                await FailAsync(context, 401, "Not authenticated");
                return;
            }

            // Re-read the persisted user (the session user may be a stale copy).
            var fresh = _users.GetUser(currentUser.Username);
            // A session user who is no longer in the user store gets a 200 with a placeholder
            // "none" quota and zero usage rather than an error.
            if (fresh == null)
            {
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<QuotaInfo>.Ok(
                    new QuotaInfo(currentUser.Username, false, null, 0, 0, "none",
                        null, null, null, null, "No quota applies.", null, null)));
                return;
            }

            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<QuotaInfo>.Ok(_quota.Describe(fresh)));
        }

        public async Task HandleListUsersAsync(HttpListenerContext context)
        {
            // Every user is described in one DescribeAll call; the default quota and last
            // full-scan time are added beside the list.
            var users = _users.GetAllUsers();
            var infos = _quota.DescribeAll(users);
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(
                new { users = infos, defaultQuotaBytes = _quota.DefaultQuotaBytes, lastFullScanUtc = _quota.LastFullScanUtc }));
        }

        /// <summary>
        /// Bound from the JSON body; a null QuotaBytes or QuotaFiles means "not supplied", and
        /// Reset = true overrides both.
        /// </summary>
        public sealed class SetQuotaRequest
        {
            public string? Username { get; set; }
            public long? QuotaBytes { get; set; }
            public long? QuotaFiles { get; set; }
            public bool Reset { get; set; }
        }

        public async Task HandleSetUserAsync(HttpListenerContext context, User? currentUser)
        {
            SetQuotaRequest? request;
            try
            {
                // Only malformed JSON maps to 400 here; any other exception from reading
                // propagates, and a null result is rejected below.
                request = await HttpHelpers.ReadJsonAsync<SetQuotaRequest>(context.Request);
            }
            catch (System.Text.Json.JsonException)
            {
                await FailAsync(context, 400, "Invalid JSON");
                return;
            }

            // Trimmed before lookup, so "  alice " finds "alice"; a whitespace-only name becomes
            // empty and gets 400.
            var username = request?.Username?.Trim();
            if (request == null || string.IsNullOrEmpty(username))
            {
                await FailAsync(context, 400, "username is required");
                return;
            }

            var target = _users.GetUser(username);
            if (target == null)
            {
                await FailAsync(context, 404, "User not found");
                return;
            }

            QuotaInfo info;
            try
            {
                // A reset ignores any QuotaBytes or QuotaFiles that were sent.
                if (request.Reset)
                {
                    info = _quota.ResetQuota(target);
                    Log($"[Quota] reset user={Safe(username)} by={Safe(currentUser?.Username)}");
                }
                else
                {
                    // Only null counts as missing, so an explicit 0 passes this check.
                    if (request.QuotaBytes == null && request.QuotaFiles == null)
                    {
                        await FailAsync(context, 400, "quotaBytes and/or quotaFiles is required (0 = unlimited), or reset = true");
                        return;
                    }

                    var existing = _quota.GetEntry(target.Username);
                    // An omitted field keeps the stored value, or 0 if there is no entry; for
                    // example, with stored bytes=1000 and files=50, a body of {quotaFiles:10}
                    // saves bytes=1000 and files=10.
                    long quotaBytes = request.QuotaBytes ?? existing?.QuotaBytes ?? 0;
                    long quotaFiles = request.QuotaFiles ?? existing?.QuotaFiles ?? 0;

                    info = _quota.SetQuota(target, quotaBytes, quotaFiles, currentUser?.Username);
                    Log($"[Quota] set user={Safe(username)} bytes={quotaBytes} files={quotaFiles} by={Safe(currentUser?.Username)}");
                }
            }
            catch (ArgumentException ex)
            {
                await FailAsync(context, 400, ex.Message);
                return;
            }
            catch (InvalidOperationException ex)
            {
                await FailAsync(context, 500, ex.Message);
                return;
            }

            await HttpHelpers.SendJsonAsync(context.Response,
                ApiResponse<QuotaInfo>.Ok(info, request.Reset ? "Quota reset" : "Quota saved"));
        }

        public async Task HandleRescanAsync(HttpListenerContext context)
        {
            // Fire and forget - a full scan can take a while on large catalogs.
            // ?wait=true waits (capped at 120s) and reports completion.
            var waitParam = context.Request.QueryString["wait"];
            // Only "true" in any letter case or "1" turns waiting on; any other value, or no
            // value, returns at once.
            bool wait = string.Equals(waitParam, "true", StringComparison.OrdinalIgnoreCase) || waitParam == "1";

            // The rescan starts whether or not the caller waits; without waiting, the response is
            // sent while the scan keeps running.
            var task = _quota.RescanAllAsync();
            if (wait)
            {
                // Returns when the scan finishes or after 120 seconds, whichever comes first; the
                // timeout doesn't cancel the scan.
                await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(120)));
            }

            // "completed" is the task state when the reply is built, so after a timeout, or with
            // no wait, it is normally false.
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(new
            {
                started = true,
                completed = task.IsCompleted,
                lastFullScanUtc = _quota.LastFullScanUtc
            }));
        }
    }
}
