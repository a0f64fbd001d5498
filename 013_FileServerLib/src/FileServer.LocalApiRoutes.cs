/*
 * Builds the table of local /api routes for the file server. Each entry pairs a path, and for some
 * routes an HTTP method, with a FilePermission or null and a delegate that receives the request
 * context and a user value. Most delegates forward straight to a handler object held in a
 * FileServer field. A few routes do their work inline against _config, _fileService.Router,
 * _memoryPressureService and _immichSearchHandlers: Bitwarden settings, spanned disks, memory
 * pressure and search-index warming. Route groups whose handler field is null are left out, so the
 * table's contents depend on which optional handlers were set before BuildLocalApiRoutes runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Channels;
using Jalvolor.ProxyProtocol;
using Microsoft.Extensions.DependencyInjection;
using FileServerLib.Handlers;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib
{
    public partial class FileServer : IDisposable
    {
        /// <summary>
        /// Registers each local API route on a new RouteTableBuilder and returns the built list.
        /// The null checks on optional handler fields run once, at build time. The registered
        /// lambdas read fields such as _fileHandlers through this instance each time they are
        /// invoked. The method therefore has to run after the handler fields it tests are assigned.
        /// </summary>
        private IReadOnlyList<RouteDefinition> BuildLocalApiRoutes()
        {
            var rb = new RouteTableBuilder();
            // MapAnyMethod registers a path without naming a method, unlike Map below. This is why
            // the inline handlers further down check ctx.Request.HttpMethod themselves. All six of
            // these first user and cache routes pass null instead of a FilePermission.
            rb.MapAnyMethod("/api/logout", null, (ctx, _) => _authHandlers.HandleLogoutAsync(ctx));
            rb.MapAnyMethod("/api/user/current", null, (ctx, user) => _authHandlers.HandleCurrentUserAsync(ctx, user));
            rb.MapAnyMethod("/api/user/change-password", null, (ctx, user) => _authHandlers.HandleChangePasswordAsync(ctx, user));
            rb.MapAnyMethod("/api/users", null, (ctx, user) => _authHandlers.HandleUsersAsync(ctx, user));
            rb.MapAnyMethod("/api/cache/stats", null, (ctx, _) => _cacheHandlers.HandleCacheStatsAsync(ctx));
            rb.MapAnyMethod("/api/cache/clear", null, (ctx, user) => _cacheHandlers.HandleCacheClearAsync(ctx, user));
            // Reading ffmpeg status or progress is registered with View, while generate-thumbnails
            // and download are registered with Admin.
            rb.MapAnyMethod("/api/ffmpeg/status", FilePermission.View, (ctx, _) => _ffmpegHandlers.HandleStatusAsync(ctx));
            rb.MapAnyMethod("/api/ffmpeg/generate-thumbnails", FilePermission.Admin, (ctx, _) => _ffmpegHandlers.HandleGenerateThumbnailsAsync(ctx));
            rb.MapAnyMethod("/api/ffmpeg/gen-progress", FilePermission.View, (ctx, _) => _ffmpegHandlers.HandleGenProgressAsync(ctx));
            rb.MapAnyMethod("/api/ffmpeg/download", FilePermission.Admin, (ctx, _) => _ffmpegHandlers.HandleDownloadAsync(ctx));
            rb.MapAnyMethod("/api/search/advanced", FilePermission.View, (ctx, _) => _searchAndPreviewHandlers.HandleAdvancedSearchAsync(ctx));
            rb.MapAnyMethod("/api/preview/info", FilePermission.View, (ctx, _) => _searchAndPreviewHandlers.HandlePreviewInfoAsync(ctx));
            rb.MapAnyMethod("/api/preview/text", FilePermission.View, (ctx, _) => _searchAndPreviewHandlers.HandleTextPreviewAsync(ctx));
            rb.MapAnyMethod("/api/preview/thumbnail", FilePermission.View, (ctx, _) => _searchAndPreviewHandlers.HandleThumbnailAsync(ctx));
            // Of the _fileHandlers routes, only HandleListAsync receives the user value; the
            // others get the context alone and discard the user through the underscore parameter.
            rb.MapAnyMethod("/api/list", FilePermission.View, (ctx, user) => _fileHandlers.HandleListAsync(ctx, user));
            rb.MapAnyMethod("/api/upload", FilePermission.Upload, (ctx, _) => _fileHandlers.HandleUploadAsync(ctx));
            rb.MapAnyMethod("/api/download", FilePermission.Download, (ctx, _) => _fileHandlers.HandleDownloadAsync(ctx));
            rb.MapAnyMethod("/api/createfolder", FilePermission.CreateFolder, (ctx, _) => _fileHandlers.HandleCreateFolderAsync(ctx));
            rb.MapAnyMethod("/api/delete", FilePermission.Delete, (ctx, _) => _fileHandlers.HandleDeleteAsync(ctx));
            rb.MapAnyMethod("/api/rename", FilePermission.Rename, (ctx, _) => _fileHandlers.HandleRenameAsync(ctx));
            // Copy and cut are registered with Rename, and paste with Upload. Changing any of
            // these three permissions changes who can carry out each half of the pair.
            rb.MapAnyMethod("/api/copy", FilePermission.Rename, (ctx, _) => _fileHandlers.HandleCopyAsync(ctx));
            rb.MapAnyMethod("/api/cut", FilePermission.Rename, (ctx, _) => _fileHandlers.HandleCutAsync(ctx));
            rb.MapAnyMethod("/api/paste", FilePermission.Upload, (ctx, _) => _fileHandlers.HandlePasteAsync(ctx));
            rb.MapAnyMethod("/api/share", FilePermission.Share, (ctx, _) => _fileHandlers.HandleShareAsync(ctx));
            rb.MapAnyMethod("/api/search", FilePermission.View, (ctx, _) => _fileHandlers.HandleSearchAsync(ctx));
            rb.MapAnyMethod("/api/stats", FilePermission.View, (ctx, _) => _fileHandlers.HandleStatsAsync(ctx));
            rb.MapAnyMethod("/api/analytics/storage", FilePermission.View, (ctx, _) => _fileHandlers.HandleStorageAnalyticsAsync(ctx));
            rb.MapAnyMethod("/api/activity/recent", FilePermission.View, (ctx, _) => _fileHandlers.HandleRecentActivityAsync(ctx));
            rb.MapAnyMethod("/api/activity/export", FilePermission.View, (ctx, _) => _fileHandlers.HandleExportActivityAsync(ctx));
            rb.MapAnyMethod("/api/activity/summary", FilePermission.View, (ctx, _) => _fileHandlers.HandleActivitySummaryAsync(ctx));
            rb.MapAnyMethod("/api/file/content", FilePermission.View, (ctx, _) => _fileHandlers.HandleGetFileContentAsync(ctx));
            rb.MapAnyMethod("/api/file/save", FilePermission.Upload, (ctx, _) => _fileHandlers.HandleSaveFileContentAsync(ctx));
            // Every public-link route receives the user. Create and delete need Share, list and
            // info need View, and cleanup needs Admin.
            rb.MapAnyMethod("/api/publiclink/create", FilePermission.Share, (ctx, user) => _publicLinkHandlers.HandleCreatePublicLinkAsync(ctx, user));
            rb.MapAnyMethod("/api/publiclink/list", FilePermission.View, (ctx, user) => _publicLinkHandlers.HandleListPublicLinksAsync(ctx, user));
            rb.MapAnyMethod("/api/publiclink/info", FilePermission.View, (ctx, user) => _publicLinkHandlers.HandleGetPublicLinkInfoAsync(ctx, user));
            rb.MapAnyMethod("/api/publiclink/delete", FilePermission.Share, (ctx, user) => _publicLinkHandlers.HandleDeletePublicLinkAsync(ctx, user));
            rb.MapAnyMethod("/api/publiclink/cleanup", FilePermission.Admin, (ctx, user) => _publicLinkHandlers.HandleCleanupPublicLinksAsync(ctx, user));
            // Creating a collection is gated by Upload and deleting one by Delete, not by a
            // collection-specific permission.
            rb.MapAnyMethod("/api/collections/list", FilePermission.View, (ctx, _) => _collectionHandlers.HandleListAsync(ctx));
            rb.MapAnyMethod("/api/collections/create", FilePermission.Upload, (ctx, _) => _collectionHandlers.HandleCreateAsync(ctx));
            rb.MapAnyMethod("/api/collections/delete", FilePermission.Delete, (ctx, _) => _collectionHandlers.HandleDeleteAsync(ctx));
            rb.MapAnyMethod("/api/collections/query", FilePermission.View, (ctx, _) => _collectionHandlers.HandleQueryAsync(ctx));
            // Only a PUT reaches HandleSetPolicyAsync. Any other method, including POST or DELETE,
            // falls through to HandleGetPolicyAsync and is answered as a read.
            rb.MapAnyMethod("/api/retention/policy", FilePermission.Admin, async (ctx, user) =>
            {
                if (ctx.Request.HttpMethod == "PUT") await _retentionHandlers.HandleSetPolicyAsync(ctx);
                else await _retentionHandlers.HandleGetPolicyAsync(ctx);
            });
            rb.MapAnyMethod("/api/retention/apply", FilePermission.Admin, (ctx, _) => _retentionHandlers.HandleApplyAsync(ctx));
            // Handles Bitwarden compatibility settings inline. GET reports the three flags from
            // _config, PUT updates them and reports the result, and any other method gets a 405.
            rb.MapAnyMethod("/api/bitwarden/settings", FilePermission.Admin, async (ctx, _) =>
            {
                var request = ctx.Request;
                var response = ctx.Response;
                if (request.HttpMethod == "GET")
                {
                    // The reported apiBaseUrl is the fixed string "/vault"; only the three boolean
                    // flags come from configuration.
                    await HttpHelpers.SendJsonAsync(response, ApiResponse<object>.Ok(new
                    {
                        enabled = _config.BitwardenCompatibilityEnabled,
                        allowRegistration = _config.BitwardenAllowRegistration,
                        notificationsHubEnabled = _config.BitwardenNotificationsHubEnabled,
                        apiBaseUrl = "/vault"
                    }));
                }
                else if (request.HttpMethod == "PUT")
                {
                    // An empty or null body becomes an empty dictionary, so every flag below keeps
                    // its current value and the request still triggers the module check and
                    // persistence.
                    var settings = await HttpHelpers.ReadJsonAsync<Dictionary<string, JsonElement>>(request) ?? new();
                    // Each call passes the current config value as its default, so each key is
                    // handled on its own. For example, a body of {"allowRegistration":true}
                    // changes only that flag and leaves enabled and notificationsHubEnabled as
                    // they were.
                    _config.BitwardenCompatibilityEnabled = GetBoolValue(settings, "enabled", _config.BitwardenCompatibilityEnabled);
                    _config.BitwardenAllowRegistration = GetBoolValue(settings, "allowRegistration", _config.BitwardenAllowRegistration);
                    _config.BitwardenNotificationsHubEnabled = GetBoolValue(settings, "notificationsHubEnabled", _config.BitwardenNotificationsHubEnabled);
                    // The module is ensured whenever the flag is true after the update, including
                    // when it was already true. Turning the flag off calls nothing here.
                    if (_config.BitwardenCompatibilityEnabled) EnsureBitwardenModule();
                    // Persistence runs after all three assignments and before the response,
                    // whether or not any value actually changed.
                    TryPersistRuntimeSettings();
                    // The response echoes the values read back from _config after the update, so
                    // the caller sees what was stored.
                    await HttpHelpers.SendJsonAsync(response, ApiResponse<object>.Ok(new
                    {
                        enabled = _config.BitwardenCompatibilityEnabled,
                        allowRegistration = _config.BitwardenAllowRegistration,
                        notificationsHubEnabled = _config.BitwardenNotificationsHubEnabled,
                        apiBaseUrl = "/vault"
                    }));
                }
                else
                {
                    // Every method except GET and PUT is answered with 405 and an error body.
                    response.StatusCode = 405;
                    await HttpHelpers.SendJsonAsync(response, ApiResponse.Error("Method not allowed"));
                }
            });
            // All four RBAC routes require Admin. Resolve is the only one that is also handed
            // _userManager.
            rb.MapAnyMethod("/api/rbac/list", FilePermission.Admin, (ctx, _) => _rbacHandlers.HandleListAsync(ctx));
            rb.MapAnyMethod("/api/rbac/set", FilePermission.Admin, (ctx, _) => _rbacHandlers.HandleSetAsync(ctx));
            rb.MapAnyMethod("/api/rbac/delete", FilePermission.Admin, (ctx, _) => _rbacHandlers.HandleDeleteAsync(ctx));
            rb.MapAnyMethod("/api/rbac/resolve", FilePermission.Admin, (ctx, _) => _rbacHandlers.HandleResolveAsync(ctx, _userManager));
            // Every webhook route is registered with Admin.
            rb.MapAnyMethod("/api/webhooks/list", FilePermission.Admin, (ctx, _) => _webhookHandlers.HandleListAsync(ctx));
            rb.MapAnyMethod("/api/webhooks/create", FilePermission.Admin, (ctx, _) => _webhookHandlers.HandleCreateAsync(ctx));
            rb.MapAnyMethod("/api/webhooks/delete", FilePermission.Admin, (ctx, _) => _webhookHandlers.HandleDeleteAsync(ctx));
            rb.MapAnyMethod("/api/webhooks/test", FilePermission.Admin, (ctx, _) => _webhookHandlers.HandleTestAsync(ctx));
            rb.MapAnyMethod("/api/webhooks/toggle", FilePermission.Admin, (ctx, _) => _webhookHandlers.HandleToggleAsync(ctx));
            // Every backup route, covering providers, run, restore, snapshots, jobs and
            // automation, is registered with Admin.
            rb.MapAnyMethod("/api/backup/providers/list", FilePermission.Admin, (ctx, _) => _backupHandlers.HandleListProvidersAsync(ctx));
            rb.MapAnyMethod("/api/backup/providers/upsert", FilePermission.Admin, (ctx, _) => _backupHandlers.HandleUpsertProviderAsync(ctx));
            rb.MapAnyMethod("/api/backup/providers/delete", FilePermission.Admin, (ctx, _) => _backupHandlers.HandleDeleteProviderAsync(ctx));
            rb.MapAnyMethod("/api/backup/providers/test", FilePermission.Admin, (ctx, _) => _backupHandlers.HandleTestProviderAsync(ctx));
            rb.MapAnyMethod("/api/backup/run", FilePermission.Admin, (ctx, _) => _backupHandlers.HandleRunBackupAsync(ctx));
            rb.MapAnyMethod("/api/backup/restore", FilePermission.Admin, (ctx, _) => _backupHandlers.HandleRestoreAsync(ctx));
            rb.MapAnyMethod("/api/backup/snapshots", FilePermission.Admin, (ctx, _) => _backupHandlers.HandleListSnapshotsAsync(ctx));
            rb.MapAnyMethod("/api/backup/jobs/get", FilePermission.Admin, (ctx, _) => _backupHandlers.HandleGetJobAsync(ctx));
            rb.MapAnyMethod("/api/backup/jobs/list", FilePermission.Admin, (ctx, _) => _backupHandlers.HandleListJobsAsync(ctx));
            rb.MapAnyMethod("/api/backup/jobs/cancel", FilePermission.Admin, (ctx, _) => _backupHandlers.HandleCancelJobAsync(ctx));
            rb.MapAnyMethod("/api/backup/automation/get", FilePermission.Admin, (ctx, _) => _backupHandlers.HandleGetAutomationSettingsAsync(ctx));
            rb.MapAnyMethod("/api/backup/automation/update", FilePermission.Admin, (ctx, _) => _backupHandlers.HandleUpdateAutomationSettingsAsync(ctx));
            // Bulk permissions do not all mirror the single-item routes. Bulk move uses Rename
            // like /api/rename, but bulk copy uses Upload where /api/copy uses Rename. Only the
            // two share routes pass the user through.
            rb.MapAnyMethod("/api/bulk/delete", FilePermission.Delete, (ctx, _) => _bulkHandlers.HandleBulkDeleteAsync(ctx));
            rb.MapAnyMethod("/api/bulk/move", FilePermission.Rename, (ctx, _) => _bulkHandlers.HandleBulkMoveAsync(ctx));
            rb.MapAnyMethod("/api/bulk/copy", FilePermission.Upload, (ctx, _) => _bulkHandlers.HandleBulkCopyAsync(ctx));
            rb.MapAnyMethod("/api/bulk/download", FilePermission.Download, (ctx, _) => _bulkHandlers.HandleBulkDownloadAsync(ctx));
            rb.MapAnyMethod("/api/bulk/share", FilePermission.Share, (ctx, user) => _bulkHandlers.HandleBulkShareAsync(ctx, user));
            rb.MapAnyMethod("/api/bulk/zipandshare", FilePermission.Share, (ctx, user) => _bulkHandlers.HandleBulkZipAndShareAsync(ctx, user));
            // Listing the recycle bin needs View, restoring needs Upload, and permanent delete or
            // emptying needs Delete.
            rb.MapAnyMethod("/api/recycle", FilePermission.View, (ctx, _) => _recycleBinHandlers.HandleRecycleBinAsync(ctx));
            rb.MapAnyMethod("/api/recycle/restore", FilePermission.Upload, (ctx, _) => _recycleBinHandlers.HandleRestoreFromRecycleBinAsync(ctx));
            rb.MapAnyMethod("/api/recycle/delete", FilePermission.Delete, (ctx, _) => _recycleBinHandlers.HandlePermanentDeleteAsync(ctx));
            rb.MapAnyMethod("/api/recycle/empty", FilePermission.Delete, (ctx, _) => _recycleBinHandlers.HandleEmptyRecycleBinAsync(ctx));
            // /api/versions accepts any method. /api/version is split by method with a different
            // permission for each: GET needs View, POST needs Upload and DELETE needs Delete. No
            // other method on /api/version is mapped here.
            rb.MapAnyMethod("/api/versions", FilePermission.View, (ctx, _) => _diffHandlers.HandleGetVersionsAsync(ctx));
            rb.Map("GET", "/api/version", FilePermission.View, (ctx, _) => _diffHandlers.HandleGetVersionAsync(ctx));
            rb.Map("POST", "/api/version", FilePermission.Upload, (ctx, _) => _diffHandlers.HandleSaveVersionAsync(ctx));
            rb.Map("DELETE", "/api/version", FilePermission.Delete, (ctx, _) => _diffHandlers.HandleDeleteVersionsAsync(ctx));
            rb.MapAnyMethod("/api/diff", FilePermission.View, (ctx, _) => _diffHandlers.HandleGetDiffAsync(ctx));
            rb.MapAnyMethod("/api/diff/current", FilePermission.View, (ctx, _) => _diffHandlers.HandleCompareCurrentAsync(ctx));
            // The archive handlers all receive the user except status. Create is gated by
            // Download, extract by Upload, preview by View and cleanup by Admin.
            rb.MapAnyMethod("/api/archive/create", FilePermission.Download, (ctx, user) => _archiveHandlers.HandleCreateArchive(ctx, user));
            rb.MapAnyMethod("/api/archive/extract", FilePermission.Upload, (ctx, user) => _archiveHandlers.HandleExtractArchive(ctx, user));
            rb.MapAnyMethod("/api/archive/preview", FilePermission.View, (ctx, user) => _archiveHandlers.HandlePreviewArchive(ctx, user));
            rb.MapAnyMethod("/api/archive/cleanup", FilePermission.Admin, (ctx, user) => _archiveHandlers.HandleCleanupArchives(ctx, user));
            rb.MapAnyMethod("/api/archive/status", FilePermission.View, (ctx, _) => _archiveHandlers.HandleStatusAsync(ctx));
            // /api/tags is split by method, and DELETE there needs Delete. By contrast, DELETE on
            // /api/metadata/tags further down needs only Upload.
            rb.Map("GET", "/api/tags", FilePermission.View, (ctx, user) => _tagHandlers.HandleGetAllTags(ctx, user));
            rb.Map("POST", "/api/tags", FilePermission.Upload, (ctx, user) => _tagHandlers.HandleCreateTag(ctx, user));
            rb.Map("DELETE", "/api/tags", FilePermission.Delete, (ctx, user) => _tagHandlers.HandleDeleteTag(ctx, user));
            rb.MapAnyMethod("/api/metadata", FilePermission.View, (ctx, user) => _tagHandlers.HandleGetMetadata(ctx, user));
            rb.Map("POST", "/api/metadata/tags", FilePermission.Upload, (ctx, user) => _tagHandlers.HandleAddTags(ctx, user));
            rb.Map("DELETE", "/api/metadata/tags", FilePermission.Upload, (ctx, user) => _tagHandlers.HandleRemoveTags(ctx, user));
            rb.MapAnyMethod("/api/metadata/rating", FilePermission.Upload, (ctx, user) => _tagHandlers.HandleSetRating(ctx, user));
            rb.MapAnyMethod("/api/metadata/notes", FilePermission.Upload, (ctx, user) => _tagHandlers.HandleSetNotes(ctx, user));
            rb.MapAnyMethod("/api/search/tags", FilePermission.View, (ctx, user) => _tagHandlers.HandleSearchByTags(ctx, user));
            rb.MapAnyMethod("/api/search/rating", FilePermission.View, (ctx, user) => _tagHandlers.HandleSearchByRating(ctx, user));
            // Search and index are registered with View, clearing the index with Admin, and the
            // supported-types route with null. More full-text routes are added later by
            // _fullTextSearchHandlers.MapRoutes.
            rb.MapAnyMethod("/api/fulltext/search", FilePermission.View, (ctx, user) => _fullTextSearchHandlers.HandleFullTextSearchAsync(ctx, user));
            rb.MapAnyMethod("/api/fulltext/index", FilePermission.View, (ctx, user) => _fullTextSearchHandlers.HandleIndexFileAsync(ctx, user));
            rb.MapAnyMethod("/api/fulltext/index/clear", FilePermission.Admin, (ctx, user) => _fullTextSearchHandlers.HandleClearIndexAsync(ctx, user));
            rb.MapAnyMethod("/api/fulltext/supported", null, (ctx, user) => _fullTextSearchHandlers.HandleGetSupportedTypesAsync(ctx, user));
            // The autotoken and unlock routes pass null rather than a FilePermission. The other
            // encrypted-folder routes use Download, Upload, View or CreateFolder according to what
            // they do, and every one of them passes the user.
            rb.MapAnyMethod("/api/private/autotoken", null, (ctx, user) => _encryptedFolderHandlers.HandleAutoUnlockPrivateAsync(ctx, user));
            rb.MapAnyMethod("/api/encryptedfolder/create", FilePermission.CreateFolder, (ctx, user) => _encryptedFolderHandlers.HandleCreateEncryptedFolderAsync(ctx, user));
            rb.MapAnyMethod("/api/encryptedfolder/unlock", null, (ctx, user) => _encryptedFolderHandlers.HandleUnlockAsync(ctx, user));
            rb.MapAnyMethod("/api/encryptedfolder/download", FilePermission.Download, (ctx, user) => _encryptedFolderHandlers.HandleDecryptedDownloadAsync(ctx, user));
            rb.MapAnyMethod("/api/encryptedfolder/upload", FilePermission.Upload, (ctx, user) => _encryptedFolderHandlers.HandleEncryptedUploadAsync(ctx, user));
            rb.MapAnyMethod("/api/encryptedfolder/filecontent", FilePermission.View, (ctx, user) => _encryptedFolderHandlers.HandleGetDecryptedContentAsync(ctx, user));
            rb.MapAnyMethod("/api/encryptedfolder/savefilecontent", FilePermission.Upload, (ctx, user) => _encryptedFolderHandlers.HandleSaveEncryptedContentAsync(ctx, user));
            // The task-board routes pass the user. Viewing the board and listing users need View,
            // while saving needs Upload.
            rb.MapAnyMethod("/api/task/view", FilePermission.View, (ctx, user) => _taskHandlers.HandleViewTaskBoardAsync(ctx, user));
            rb.MapAnyMethod("/api/task/save", FilePermission.Upload, (ctx, user) => _taskHandlers.HandleSaveTaskBoardAsync(ctx, user));
            rb.MapAnyMethod("/api/task/users", FilePermission.View, (ctx, user) => _taskHandlers.HandleGetUsersAsync(ctx, user));
            rb.MapAnyMethod("/api/document/preview", FilePermission.View, (ctx, user) => _documentViewerHandlers.HandleGetDocumentPreviewAsync(ctx, user));
            rb.MapAnyMethod("/api/document/view", FilePermission.View, (ctx, user) => _documentViewerHandlers.HandleViewDocumentAsync(ctx, user));
            // Answered inline with ApiResponse.Ok("pong") under a null permission, without
            // touching any handler or service.
            rb.MapAnyMethod("/api/ping", null, (ctx, _) => HttpHelpers.SendJsonAsync(ctx.Response, ApiResponse.Ok("pong")));

            // Reports the router's free-space threshold both in bytes and in binary gigabytes
            // rounded to two places. For example, 10,000,000,000 bytes divided by 1,073,741,824
            // gives 9.3132…, which is sent as 9.31.
            rb.Map("GET", "/api/storage/disks/threshold", FilePermission.Admin, async (ctx, user) =>
            {
                var threshold = _fileService.Router.MinFreeBytes;
                await HttpHelpers.SendJsonAsync(ctx.Response, ApiResponse<object>.Ok(new
                {
                    minFreeBytes = threshold,
                    minFreeGb = Math.Round(threshold / (1024.0 * 1024 * 1024), 2)
                }));
            });
            // Reads the raw body itself rather than going through HttpHelpers.ReadJsonAsync, then
            // accepts only a minFreeBytes member that holds a whole JSON number.
            rb.Map("POST", "/api/storage/disks/threshold", FilePermission.Admin, async (ctx, user) =>
            {
                using var trReader = new StreamReader(ctx.Request.InputStream);
                var body = await trReader.ReadToEndAsync();
                var dict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(body);
                // A null result, a missing key, or a number that does not fit in a long (such as
                // 1.5) gives 400. Any long passes this check, including 0 or a negative value.
                if (dict != null && dict.TryGetValue("minFreeBytes", out var val) && val.TryGetInt64(out var newThreshold))
                {
                    // PersistThreshold takes no argument, so it has to run after this assignment
                    // for the new value to be the one written.
                    _fileService.Router.MinFreeBytes = newThreshold;
                    _fileService.Router.PersistThreshold();
                    await HttpHelpers.SendJsonAsync(ctx.Response, ApiResponse.Ok("updated"));
                }
                else
                {
                    // The status code is set before the JSON body is sent.
                    ctx.Response.StatusCode = 400;
                    await HttpHelpers.SendJsonAsync(ctx.Response, ApiResponse.Error("minFreeBytes (integer) required"));
                }
            });
            // Returns the router's current disk list as SpanDiskInfo entries.
            rb.Map("GET", "/api/storage/disks", FilePermission.Admin, async (ctx, user) =>
            {
                var disks = _fileService.Router.GetDiskInfoList();
                await HttpHelpers.SendJsonAsync(ctx.Response, ApiResponse<List<SpanDiskInfo>>.Ok(disks));
            });
            // The body must be a flat JSON object of string values. The "path" member names the
            // root to add.
            rb.Map("POST", "/api/storage/disks", FilePermission.Admin, async (ctx, user) =>
            {
                using var diskReader = new StreamReader(ctx.Request.InputStream);
                var body = await diskReader.ReadToEndAsync();
                var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(body);
                var path = dict?.GetValueOrDefault("path");
                // A null deserialization result or a missing key also ends up here, because
                // GetValueOrDefault yields null in both cases.
                if (string.IsNullOrWhiteSpace(path))
                {
                    ctx.Response.StatusCode = 400;
                    await HttpHelpers.SendJsonAsync(ctx.Response, ApiResponse.Error("path required"));
                    return;
                }
                // AddSpanRoot reports success as a bool. The false case sends an error body
                // without setting a status code in this handler.
                var added = _fileService.Router.AddSpanRoot(path);
                await HttpHelpers.SendJsonAsync(ctx.Response, added
                    ? ApiResponse.Ok("added")
                    : ApiResponse.Error("already registered or invalid path"));
            });
            // Mirrors the POST handler: same body shape, same 400 for a blank path, but it calls
            // RemoveSpanRoot.
            rb.Map("DELETE", "/api/storage/disks", FilePermission.Admin, async (ctx, user) =>
            {
                using var diskReader = new StreamReader(ctx.Request.InputStream);
                var body = await diskReader.ReadToEndAsync();
                var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(body);
                var path = dict?.GetValueOrDefault("path");
                if (string.IsNullOrWhiteSpace(path))
                {
                    ctx.Response.StatusCode = 400;
                    await HttpHelpers.SendJsonAsync(ctx.Response, ApiResponse.Error("path required"));
                    return;
                }
                // A false result is sent as "path not found" without setting a status code here.
                var removed = _fileService.Router.RemoveSpanRoot(path);
                await HttpHelpers.SendJsonAsync(ctx.Response, removed
                    ? ApiResponse.Ok("removed")
                    : ApiResponse.Error("path not found"));
            });
            // Returns the current memory-pressure status without changing anything.
            rb.Map("GET", "/api/storage/memory", FilePermission.Admin, async (ctx, _) =>
            {
                var memInfo = _memoryPressureService.GetStatus();
                await HttpHelpers.SendJsonAsync(ctx.Response, ApiResponse<MemoryPressureStatus>.Ok(memInfo));
            });
            // Defined once and mapped to both PUT and POST below, so both verbs share the same
            // validation and side effects.
            RouteHandlerDelegate memoryWriteHandler = async (ctx, user) =>
            {
                var request = ctx.Request;
                var response = ctx.Response;
                // A null body becomes an empty dictionary. Every value then falls back to the
                // current config, so a bare request still reapplies the clamps and re-runs the
                // evaluation.
                var settings = await HttpHelpers.ReadJsonAsync<Dictionary<string, System.Text.Json.JsonElement>>(request)
                               ?? new Dictionary<string, System.Text.Json.JsonElement>();
                // The values are bounded before they are stored. The soft limit is at least 0, the
                // trim threshold is held to 50 through 98, and the interval to 5 through 300
                // seconds. For example, a threshold of 30 becomes 50, an interval of 600 becomes
                // 300, and a soft limit of -10 becomes 0.
                int memorySoftLimitMb = Math.Max(0, GetIntValue(settings, "memorySoftLimitMb", _config.MemorySoftLimitMb));
                int memoryTrimThresholdPercent = Math.Clamp(GetIntValue(settings, "memoryTrimThresholdPercent", _config.MemoryTrimThresholdPercent), 50, 98);
                int memoryMonitorIntervalSeconds = Math.Clamp(GetIntValue(settings, "memoryMonitorIntervalSeconds", _config.MemoryMonitorIntervalSeconds), 5, 300);
                bool lowMemoryMode = GetBoolValue(settings, "lowMemoryMode", _config.LowMemoryMode);
                int immichSnapshotMemoryBudgetMb = Math.Max(0, GetIntValue(settings, "immichSnapshotMemoryBudgetMb", _config.ImmichSnapshotMemoryBudgetMb));
                // The mere presence of the key marks an explicit preference, even when its value
                // is false. Nothing in this handler resets the flag.
                if (settings.ContainsKey("lowMemoryMode"))
                    _hasExplicitLowMemoryModePreference = true;
                // Unlike the low-memory flag, this one follows the value itself: sending 0 clears
                // the explicit budget preference, and any positive budget sets it.
                if (settings.ContainsKey("immichSnapshotMemoryBudgetMb"))
                    _hasExplicitImmichSnapshotMemoryBudgetPreference = immichSnapshotMemoryBudgetMb > 0;
                // All five values are computed and bounded first, and the delegate passed to
                // UpdateConfig only assigns them.
                UpdateConfig(cfg =>
                {
                    cfg.MemorySoftLimitMb = memorySoftLimitMb;
                    cfg.MemoryTrimThresholdPercent = memoryTrimThresholdPercent;
                    cfg.MemoryMonitorIntervalSeconds = memoryMonitorIntervalSeconds;
                    cfg.LowMemoryMode = lowMemoryMode;
                    cfg.ImmichSnapshotMemoryBudgetMb = immichSnapshotMemoryBudgetMb;
                });

                // Evaluation runs after UpdateConfig, so it is invoked with the new settings
                // already assigned.
                var trimResult = _memoryPressureService.EvaluateNow("settings-updated");
                // The status is read after the evaluation, so the response shows the state that
                // follows it, together with the trim result.
                await HttpHelpers.SendJsonAsync(response, ApiResponse<object>.Ok(new
                {
                    status = _memoryPressureService.GetStatus(),
                    trimResult
                }));
            };
            // Only PUT and POST on this path reach the write handler. GET is served by the
            // separate mapping above.
            rb.Map("PUT", "/api/storage/memory", FilePermission.Admin, memoryWriteHandler);
            rb.Map("POST", "/api/storage/memory", FilePermission.Admin, memoryWriteHandler);
            // Mapped for any method but answers only GET; the others get 405 here.
            rb.MapAnyMethod("/api/storage/memory/log", FilePermission.Admin, async (ctx, user) =>
            {
                var req = ctx.Request;
                var resp = ctx.Response;
                if (req.HttpMethod != "GET") { resp.StatusCode = 405; await HttpHelpers.SendJsonAsync(resp, ApiResponse.Error("Method not allowed")); return; }
                // The format defaults to json and is lowercased before the check. For example,
                // "CSV" yields CSV output, while "xml" or any other value falls through to JSON.
                var format = (req.QueryString["format"] ?? "json").ToLowerInvariant();
                if (format == "csv")
                    await SendMemoryTelemetryCsvAsync(resp);
                else
                    await HttpHelpers.SendJsonAsync(resp, ApiResponse<object>.Ok(BuildMemoryTelemetryInfo()));
            });
            // Mapped for any method but acts only on POST.
            rb.MapAnyMethod("/api/storage/memory/trim", FilePermission.Admin, async (ctx, user) =>
            {
                var req = ctx.Request;
                var resp = ctx.Response;
                if (req.HttpMethod != "POST") { resp.StatusCode = 405; await HttpHelpers.SendJsonAsync(resp, ApiResponse.Error("Method not allowed")); return; }
                // Unlike the settings handler, which calls EvaluateNow with "settings-updated",
                // this route calls TrimNow with the "manual-admin" reason.
                var trimResult = _memoryPressureService.TrimNow("manual-admin");
                await HttpHelpers.SendJsonAsync(resp, ApiResponse<MemoryTrimResult>.Ok(trimResult));
            });
            // One path with three verbs. GET reads the status, POST starts a prewarm, and DELETE
            // clears the in-memory cache. Every other method gets 405.
            rb.MapAnyMethod("/api/storage/search-index", FilePermission.Admin, async (ctx, user) =>
            {
                var request = ctx.Request;
                var response = ctx.Response;
                if (request.HttpMethod == "GET")
                {
                    await HttpHelpers.SendJsonAsync(response, ApiResponse<object>.Ok(_immichSearchHandlers.BuildSearchIndexStatus()));
                }
                else if (request.HttpMethod == "POST")
                {
                    var settings = await HttpHelpers.ReadJsonAsync<Dictionary<string, System.Text.Json.JsonElement>>(request)
                                   ?? new();
                    // With no body or missing keys, the prewarm does not block until complete and
                    // does clear memory after warming.
                    bool blockUntilComplete = GetBoolValue(settings, "blockUntilComplete", false);
                    bool clearMemoryAfterWarm = GetBoolValue(settings, "clearMemoryAfterWarm", true);
                    // The status in the response is built only after StartSearchIndexPrewarm
                    // returns.
                    _immichSearchHandlers.StartSearchIndexPrewarm(blockUntilComplete, clearMemoryAfterWarm);
                    await HttpHelpers.SendJsonAsync(response, ApiResponse<object>.Ok(_immichSearchHandlers.BuildSearchIndexStatus()));
                }
                else if (request.HttpMethod == "DELETE")
                {
                    // Reports how many entries were cleared, alongside the status read after
                    // clearing.
                    var clearedEntries = _immichSearchHandlers.ClearSearchIndexMemoryCache();
                    await HttpHelpers.SendJsonAsync(response, ApiResponse<object>.Ok(new
                    {
                        clearedEntries,
                        status = _immichSearchHandlers.BuildSearchIndexStatus()
                    }));
                }
                else
                {
                    // Any method other than GET, POST or DELETE gets 405.
                    response.StatusCode = 405;
                    await HttpHelpers.SendJsonAsync(response, ApiResponse.Error("Method not allowed"));
                }
            });

            // Security / sessions
            {
                // The Security object is read once, when the table is built. Every lambda in this
                // block then uses that instance, even if _authHandlers is replaced later.
                var sec = _authHandlers.Security;
                rb.Map("GET", "/api/security/status", null, (ctx, u) => sec.HandleStatusAsync(ctx, u));
                rb.Map("POST", "/api/security/2fa/setup", null, (ctx, u) => sec.HandleTwoFactorSetupAsync(ctx, u));
                rb.Map("POST", "/api/security/2fa/enable", null, (ctx, u) => sec.HandleTwoFactorEnableAsync(ctx, u));
                rb.Map("POST", "/api/security/2fa/disable", null, (ctx, u) => sec.HandleTwoFactorDisableAsync(ctx, u));
                rb.Map("POST", "/api/security/2fa/recovery-codes", null, (ctx, u) => sec.HandleRecoveryCodesAsync(ctx, u));
                rb.Map("GET", "/api/security/app-passwords", null, (ctx, u) => sec.HandleAppPasswordsListAsync(ctx, u));
                rb.Map("POST", "/api/security/app-passwords", null, (ctx, u) => sec.HandleAppPasswordCreateAsync(ctx, u));
                rb.Map("POST", "/api/security/app-passwords/revoke", null, (ctx, u) => sec.HandleAppPasswordRevokeAsync(ctx, u));
                rb.Map("GET", "/api/security/sessions", null, (ctx, u) => sec.HandleSessionsListAsync(ctx, u));
                rb.Map("POST", "/api/security/sessions/revoke", null, (ctx, u) => sec.HandleSessionsRevokeAsync(ctx, u));
                // Only the overview and user-action routes in this group are registered with
                // Admin; the other security routes pass null.
                rb.Map("GET", "/api/security/overview", FilePermission.Admin, (ctx, u) => sec.HandleOverviewAsync(ctx, u));
                rb.Map("POST", "/api/security/users/action", FilePermission.Admin, (ctx, u) => sec.HandleUserActionAsync(ctx, u));
            }

            // The ops routes are added by the handler itself, and only when _opsHandlers is set.
            _opsHandlers?.MapRoutes(rb);

            // The whole quota group is omitted when _quotaHandlers is null. /api/quota/me passes
            // null, while the other three routes need Admin.
            if (_quotaHandlers != null)
            {
                rb.Map("GET", "/api/quota/me", null, (ctx, u) => _quotaHandlers.HandleMeAsync(ctx, u));
                rb.Map("GET", "/api/quota/users", FilePermission.Admin, (ctx, _) => _quotaHandlers.HandleListUsersAsync(ctx));
                rb.Map("POST", "/api/quota/users", FilePermission.Admin, (ctx, u) => _quotaHandlers.HandleSetUserAsync(ctx, u));
                rb.Map("POST", "/api/quota/rescan", FilePermission.Admin, (ctx, _) => _quotaHandlers.HandleRescanAsync(ctx));
            }

            // Grant, revoke and shared-with-me pass null, while for-path needs Share. The whole
            // group is omitted when _accessShareHandlers is null.
            if (_accessShareHandlers != null)
            {
                rb.Map("POST", "/api/access/grant", null, (ctx, u) => _accessShareHandlers.HandleGrantAsync(ctx, u));
                rb.Map("POST", "/api/access/revoke", null, (ctx, u) => _accessShareHandlers.HandleRevokeAsync(ctx, u));
                rb.Map("GET", "/api/access/for-path", FilePermission.Share, (ctx, u) => _accessShareHandlers.HandleForPathAsync(ctx, u));
                rb.Map("GET", "/api/access/shared-with-me", null, (ctx, u) => _accessShareHandlers.HandleSharedWithMeAsync(ctx, u));
            }

            // Mapped for any method, so the resumable handler must sort out the verbs itself.
            if (_resumableUploadHandlers != null)
                rb.MapAnyMethod("/api/upload/resumable", FilePermission.Upload, (ctx, u) => _resumableUploadHandlers.HandleAsync(ctx, u));

            // These two public-link routes accept GET only, unlike the any-method public-link
            // routes above.
            rb.Map("GET", "/api/publiclink/log", FilePermission.View, (ctx, u) => _publicLinkHandlers.HandleLinkLogAsync(ctx, u));
            rb.Map("GET", "/api/publiclink/options", FilePermission.View, (ctx, u) => _publicLinkHandlers.HandleLinkOptionsAsync(ctx, u));

            // The full-text handler adds its extra routes unconditionally. The dedupe, PWA,
            // safety, identity and passkey groups are added only when their field is non-null.
            _fullTextSearchHandlers.MapRoutes(rb);
            _dedupeHandlers?.MapRoutes(rb);
            _pwaHandlers?.MapRoutes(rb);
            _safetyHandlers?.MapRoutes(rb);
            _identity?.Handlers.MapRoutes(rb);
            _passkeyHandlers?.MapRoutes(rb);

            // The four S3 key routes are added only when _s3KeyHandlers is set, and all four pass
            // null instead of a FilePermission.
            if (_s3KeyHandlers != null)
            {
                rb.Map("GET", "/api/s3/status", null, (ctx, u) => _s3KeyHandlers.HandleStatusAsync(ctx, u));
                rb.Map("GET", "/api/s3/keys", null, (ctx, u) => _s3KeyHandlers.HandleListAsync(ctx, u));
                rb.Map("POST", "/api/s3/keys", null, (ctx, u) => _s3KeyHandlers.HandleCreateAsync(ctx, u));
                rb.Map("POST", "/api/s3/keys/revoke", null, (ctx, u) => _s3KeyHandlers.HandleRevokeAsync(ctx, u));
            }

            // Everything registered above is returned as a read-only list built by the
            // RouteTableBuilder.
            return rb.Build();
        }
    }
}
