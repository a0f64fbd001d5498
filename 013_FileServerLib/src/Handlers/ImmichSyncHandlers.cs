/*
 * Serves two Immich-compatible endpoints. The sync endpoint, on stream routes, writes
 * newline-delimited JSON events describing the authenticated user, every user, the user's assets,
 * accessible albums with their shares and asset links, and partners with their assets. The
 * timeline endpoint lists one month's assets or per-month counts. A sync stream for a given user
 * and reset flag is cached as a file-backed snapshot. A hit replays the file; a miss takes a
 * per-user semaphore from the shared ImmichCompatState, writes each event to the response and to a
 * temp file, and commits the file only after SyncCompleteV1 is flushed. Assets are deduplicated
 * across the whole stream, so no asset id is emitted twice, and album links point at the surviving
 * ids.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using FileServerLib.Handlers.Immich;
using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib.Handlers;

/// <summary>
/// Adds no state of its own; every collaborator and the shared compatibility state come from the
/// base class.
/// </summary>
public sealed class ImmichSyncHandlers : ImmichCompatHandlerBase
{
    /// <summary>
    /// Hands all services, the root directory and the shared state straight to the base
    /// constructor.
    /// </summary>
    public ImmichSyncHandlers(
        MobileAssetService assetService,
        UserManager userManager,
        string rootDirectory,
        StorageRouter router,
        FfmpegService ffmpegService,
        MemoryPressureService memoryPressureService,
        TagService tagService,
        ImmichCompatState state)
        : base(assetService, userManager, rootDirectory, router, ffmpegService, memoryPressureService, tagService, state)
    {
    }

    /// <summary>
    /// Handles every sync request. Paths containing "stream" (any case) get the event stream; all
    /// others get status 200 with an empty JSON object. The response is closed on both branches,
    /// including after a snapshot hit or a failure while streaming.
    /// </summary>
    public async Task HandleSyncAckAsync(HttpListenerContext ctx)
    {
        // Log request body for debugging
        string bodyStr = "";
        // This preview, capped at 4096, is the only read of the body in this method and is reused
        // below for the reset flag. A failed read leaves the string empty, which later parses as
        // "{}".
        try { bodyStr = await ImmichHandlerBase.ReadRequestPreviewAsync(ctx.Request, 4096); } catch { }
        // Only the first 300 characters go to the log, so a 4096-character preview still yields a
        // short log line.
        OnLog($"[SYNC] {ctx.Request.HttpMethod} {ctx.Request.Url?.AbsolutePath} body={bodyStr[..Math.Min(300, bodyStr.Length)]}");
        // The status is set before any output is written, because HttpListener sends headers with
        // the first body bytes.
        ctx.Response.StatusCode = 200;
        
        var path = ctx.Request.Url?.AbsolutePath ?? "";

        // Only stream routes get the sync event stream; everything else gets an empty JSON object.
        if (path.Contains("stream", StringComparison.OrdinalIgnoreCase))
        {
            // The user may be null. An unauthenticated stream then carries only SyncCompleteV1,
            // and no snapshot key, lock or temp file is created.
            var user = GetAuthenticatedUser(ctx.Request);
            // Stays false unless the body parses and "reset" is the JSON literal true. A string
            // "true", a number or malformed JSON all leave it false.
            var clientWantsReset = false;
            try
            {
                // A body cut off by the preview limit is invalid JSON, so the parse throws, the
                // empty catch swallows it, and the reset flag stays false.
                using var probe = JsonDocument.Parse(string.IsNullOrEmpty(bodyStr) ? "{}" : bodyStr);
                if (probe.RootElement.TryGetProperty("reset", out var resetEl))
                {
                    clientWantsReset = resetEl.ValueKind == JsonValueKind.True;
                }
            }
            catch { }

            // Each event is written as one JSON object per line, matching this content type.
            ctx.Response.ContentType = "application/jsonlines+json";
            // These locals are shared by the EmitAsync closure, the main body and the finally
            // block. EmitAsync can switch capture off and null the snapshot writer, and finally
            // reads them to decide what to dispose, delete and release.
            var writer = (StreamWriter?)null;
            string? syncSnapshotStableKey = null;
            string? syncSnapshotVersionKey = null;
            StreamWriter? snapshotWriter = null;
            string? syncSnapshotTempJsonPath = null;
            bool captureSyncSnapshot = false;
            var emittedEvents = 0;
            // The lock reference and the held flag are kept apart so that finally releases the
            // semaphore only when WaitAsync actually completed.
            SemaphoreSlim? syncSnapshotBuildLock = null;
            var syncSnapshotBuildLockHeld = false;

            // Serializes each payload once and writes the same line to the client and, while
            // capture is on, to the snapshot file, so a replayed snapshot matches the live stream
            // byte for byte. Both writers flush every SyncFlushInterval events. For example, with
            // an interval of 100, flushes happen after events 100, 200 and so on, and the final
            // flush happens after SyncCompleteV1.
            async Task EmitAsync(object payload)
            {
                var serializedLine = JsonSerializer.Serialize(payload, ImmichHandlerBase._jsonOptions);
                // The writer is assigned before the first EmitAsync call, so the null-forgiving
                // operator holds on every path that emits.
                await writer!.WriteLineAsync(serializedLine);
                if (captureSyncSnapshot && snapshotWriter != null)
                {
                    try
                    {
                        await snapshotWriter.WriteLineAsync(serializedLine);
                    }
                    catch
                    {
                        // A snapshot write failure only stops caching. The writer is dropped and
                        // the partial temp file deleted, while the client stream carries on
                        // untouched.
                        captureSyncSnapshot = false;
                        if (snapshotWriter != null)
                        {
                            try { await snapshotWriter.DisposeAsync(); } catch { }
                        }
                        snapshotWriter = null;
                        if (!string.IsNullOrWhiteSpace(syncSnapshotTempJsonPath))
                        {
                            try { File.Delete(syncSnapshotTempJsonPath); } catch { }
                        }
                    }
                }
                // The count includes events whose snapshot copy failed, so flush timing depends
                // only on the number of events sent to the client.
                emittedEvents++;
                if (emittedEvents % SyncFlushInterval == 0)
                {
                    await writer!.FlushAsync();
                    if (captureSyncSnapshot && snapshotWriter != null)
                        await snapshotWriter.FlushAsync();
                }
            }

            try
            {
                if (user != null)
                {
                    // The stable key combines the username and the reset flag, so reset and
                    // non-reset streams for the same user are cached apart.
                    syncSnapshotStableKey = ComputeSnapshotStableKey($"sync-stream:{user.Username}:{(clientWantsReset ? 1 : 0)}");
                    // The version key is read before the lock-free lookup and passed to it
                    // together with the stable key.
                    syncSnapshotVersionKey = GetSyncStreamSnapshotVersionKey(clientWantsReset);
                    // This fast path takes no lock. On a hit it replays the stored lines and
                    // returns; finally still closes the response, and with no temp path and no
                    // lock held it has nothing else to undo.
                    var cachedStream = await TryReadFileBackedSnapshotAsync("sync", syncSnapshotStableKey, syncSnapshotVersionKey);
                    if (cachedStream != null)
                    {
                        OnLog($"[SYNC] snapshot-hit user={user.Username} reset={clientWantsReset}");
                        await SendJsonLines(ctx.Response, cachedStream);
                        return;
                    }

                    // One semaphore per username is created on first use and kept in shared state.
                    // Concurrent builds for the same user queue here, even when their reset flags
                    // differ, while different users build in parallel.
                    syncSnapshotBuildLock = _state.SyncSnapshotBuildLocks.GetOrAdd(user.Username, _ => new SemaphoreSlim(1, 1));
                    await syncSnapshotBuildLock.WaitAsync();
                    syncSnapshotBuildLockHeld = true;

                    // The version key is read again after waiting, so the second lookup uses the
                    // value current once the lock is held rather than the one read before
                    // blocking.
                    syncSnapshotVersionKey = GetSyncStreamSnapshotVersionKey(clientWantsReset);
                    // This double check catches a snapshot that the previous lock holder committed
                    // while this request waited, so the stream is not built twice.
                    var lockedCachedStream = await TryReadFileBackedSnapshotAsync("sync", syncSnapshotStableKey, syncSnapshotVersionKey);
                    if (lockedCachedStream != null)
                    {
                        OnLog($"[SYNC] snapshot-wait-hit user={user.Username} reset={clientWantsReset}");
                        await SendJsonLines(ctx.Response, lockedCachedStream);
                        return;
                    }

                    var snapshotBasePath = GetSnapshotBasePath("sync", syncSnapshotStableKey);
                    // A fresh GUID per build keeps each temp file name distinct from any file left
                    // by an earlier build under the same base path.
                    syncSnapshotTempJsonPath = snapshotBasePath + "." + Guid.NewGuid().ToString("N") + ".json.tmp";
                }

                // The total length is unknown until every event is written, so the response uses
                // chunked encoding instead of a content length.
                ctx.Response.SendChunked = true;
                // UTF-8 without a BOM keeps the first line valid JSON. leaveOpen is set because
                // the response stream is closed by ctx.Response.Close in finally, not by this
                // writer.
                writer = new StreamWriter(ctx.Response.OutputStream, new UTF8Encoding(false), 16*1024, leaveOpen: true);
                if (!string.IsNullOrWhiteSpace(syncSnapshotTempJsonPath))
                {
                    // leaveOpen is false here, so disposing the writer also closes this
                    // exclusively held file.
                    snapshotWriter = new StreamWriter(
                        new FileStream(
                            syncSnapshotTempJsonPath,
                            FileMode.Create,
                            FileAccess.Write,
                            FileShare.None,
                            bufferSize: 64 * 1024,
                            options: FileOptions.SequentialScan | FileOptions.Asynchronous),
                        new UTF8Encoding(false),
                        16 * 1024,
                        leaveOpen: false);
                    // Capture turns on only when a temp path was prepared, which happens only for
                    // an authenticated user on a snapshot miss.
                    captureSyncSnapshot = true;
                }

                if (user != null)
                {
                    // When the client asks for a reset, SyncResetV1 is the first event of the
                    // stream.
                    if (clientWantsReset)
                    {
                        await EmitAsync(new Dictionary<string, object>
                        {
                            ["type"] = "SyncResetV1", ["data"] = new Dictionary<string, object>(), ["ack"] = "SyncResetV1"
                        });
                        OnLog($"[SYNC] SyncResetV1 sent for user={user.Username}");
                    }
                    // Emit AuthUserV1 (IDs are UUIDs)
                    await EmitAsync(new Dictionary<string, object>
                    {
                        ["type"] = "AuthUserV1",
                        ["data"] = new Dictionary<string, object>
                        {
                            ["id"] = ImmichHandlerBase.UsernameToUuid(user.Username), ["name"] = user.Username,
                            ["email"] = user.Username.Contains('@') ? user.Username : $"{user.Username}@localhost",
                            ["isAdmin"] = user.Permissions == FilePermission.Admin,
                            ["hasProfileImage"] = false, ["oauthId"] = "", ["pinCode"] = null,
                            ["storageLabel"] = null, ["quotaSizeInBytes"] = null, ["quotaUsageInBytes"] = 0L,
                            ["profileChangedAt"] = "2024-01-01T00:00:00.000Z", ["deletedAt"] = null, ["avatarColor"] = null
                        },
                        ["ack"] = $"AuthUserV1:{ImmichHandlerBase.UsernameToUuid(user.Username)}"
                    });

                    // Emit UserV1 for all users
                    foreach (var u in _userManager.GetAllUsers())
                    {
                        // Users whose names lack an '@' get a synthetic address; for example,
                        // "alice" becomes "alice@localhost".
                        await EmitAsync(new Dictionary<string, object>
                        {
                            ["type"] = "UserV1",
                            ["ack"] = $"UserV1:{ImmichHandlerBase.UsernameToUuid(u.Username)}",
                            ["data"] = new Dictionary<string, object>
                            {
                                ["id"] = ImmichHandlerBase.UsernameToUuid(u.Username), ["name"] = u.Username,
                                ["email"] = u.Username.Contains('@') ? u.Username : $"{u.Username}@localhost",
                                ["hasProfileImage"] = false, ["profileChangedAt"] = "2024-01-01T00:00:00.000Z",
                                ["deletedAt"] = null, ["avatarColor"] = null
                            }
                        });
                    }

                    // Emit AssetV1 for all assets owned by user
                    var allSyncAssets = await _assetService.ListAssetsAsync(null);
                    // One unfiltered listing is indexed by owner and by id, both case-insensitive,
                    // so the user's own assets, album backfill and partner assets all come from
                    // it. If two entries share an id, the later one wins in the id index.
                    var syncAssetsByOwner = new Dictionary<string, List<AssetMeta>>(StringComparer.OrdinalIgnoreCase);
                    var syncAssetsById = new Dictionary<string, AssetMeta>(StringComparer.OrdinalIgnoreCase);
                    foreach (var syncAsset in allSyncAssets)
                    {
                        if (!syncAssetsByOwner.TryGetValue(syncAsset.OwnerId, out var ownerAssets))
                        {
                            ownerAssets = new List<AssetMeta>();
                            syncAssetsByOwner[syncAsset.OwnerId] = ownerAssets;
                        }
                        ownerAssets.Add(syncAsset);
                        syncAssetsById[syncAsset.Id] = syncAsset;
                    }

                    // Shared by the main, album-backfill and partner sections, so an asset id is
                    // emitted at most once per stream, whichever section reaches it first.
                    var sentAssetIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Maps every id seen by PrepareSyncFeedAssets to the id of the asset that
                    // represents its stream key.
                    var syncedAssetIdsByOriginalId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Persists across PrepareSyncFeedAssets calls, so a key resolved in an earlier
                    // section keeps the same representative in later ones.
                    var syncedCanonicalAssetsByKey = new Dictionary<string, AssetMeta>(StringComparer.OrdinalIgnoreCase);

                    // Returns null for blank ids. Ids never passed through PrepareSyncFeedAssets
                    // are returned unchanged.
                    string? NormalizeSyncedAssetId(string? assetId)
                    {
                        if (string.IsNullOrWhiteSpace(assetId)) return null;
                        return syncedAssetIdsByOriginalId.TryGetValue(assetId, out var normalizedId)
                            ? normalizedId
                            : assetId;
                    }

                    // Groups candidates by BuildSyncAssetStreamKey. A key already resolved earlier
                    // reuses that representative; otherwise the batch keeps the candidate that
                    // IsPreferredSyncAssetCandidate favours. Example: A and B share key K and B is
                    // preferred, so the result is [B], and both A and B map to B. A later batch
                    // holding C with key K gets B again, which callers then skip through
                    // sentAssetIds.
                    List<AssetMeta> PrepareSyncFeedAssets(IEnumerable<AssetMeta> candidates)
                    {
                        var raw = candidates.ToList();
                        var dedupedByKey = new Dictionary<string, AssetMeta>(StringComparer.OrdinalIgnoreCase);
                        foreach (var asset in raw)
                        {
                            var key = BuildSyncAssetStreamKey(asset);
                            if (syncedCanonicalAssetsByKey.TryGetValue(key, out var syncedCanonical))
                            {
                                dedupedByKey[key] = syncedCanonical;
                                continue;
                            }
                            if (!dedupedByKey.TryGetValue(key, out var existing) || IsPreferredSyncAssetCandidate(asset, existing))
                                dedupedByKey[key] = asset;
                        }
                        // Representatives are recorded only after the whole batch is compared, so
                        // a better candidate later in the batch can still replace an earlier one.
                        foreach (var pair in dedupedByKey)
                            syncedCanonicalAssetsByKey[pair.Key] = pair.Value;
                        // Every raw id is mapped, including discarded duplicates, so album ids
                        // that name a discarded copy normalize to the emitted asset.
                        foreach (var asset in raw)
                        {
                            var key = BuildSyncAssetStreamKey(asset);
                            syncedAssetIdsByOriginalId[asset.Id] = dedupedByKey[key].Id;
                        }
                        // The result is ordered newest FileCreatedAt first.
                        return dedupedByKey.Values.OrderByDescending(asset => asset.FileCreatedAt).ToList();
                    }

                    // A user with no assets still goes through PrepareSyncFeedAssets with an empty
                    // sequence, giving an empty list.
                    var myAssets = syncAssetsByOwner.TryGetValue(user.Username, out var foundAssets)
                        ? PrepareSyncFeedAssets(foundAssets)
                        : PrepareSyncFeedAssets(Enumerable.Empty<AssetMeta>());
                    foreach (var asset in myAssets)
                    {
                        // The id is marked sent before emitting, so later sections treat this
                        // asset as already delivered.
                        sentAssetIds.Add(asset.Id);
                        // createdAt takes FileModifiedAt. Each date is formatted as stored, with
                        // milliseconds written as 000 and a literal Z appended; no UTC conversion
                        // happens here.
                        await EmitAsync(new Dictionary<string, object>
                        {
                            ["type"] = "AssetV1",
                            ["ack"] = $"AssetV1:{asset.Id}",
                            ["data"] = new Dictionary<string, object>
                            {
                                ["id"] = asset.Id, ["ownerId"] = ImmichHandlerBase.UsernameToUuid(asset.OwnerId),
                                ["checksum"] = asset.Checksum,
                                ["createdAt"] = asset.FileModifiedAt.ToString("yyyy-MM-ddTHH:mm:ss.000Z"),
                                ["originalFileName"] = asset.OriginalFileName,
                                ["fileCreatedAt"] = asset.FileCreatedAt.ToString("yyyy-MM-ddTHH:mm:ss.000Z"),
                                ["fileModifiedAt"] = asset.FileModifiedAt.ToString("yyyy-MM-ddTHH:mm:ss.000Z"),
                                ["localDateTime"] = asset.LocalDateTime.ToString("yyyy-MM-ddTHH:mm:ss.000Z"),
                                ["deletedAt"] = null, ["type"] = asset.Type == "VIDEO" ? "VIDEO" : "IMAGE",
                                ["visibility"] = asset.IsArchived ? "archive" : "timeline",
                                ["isFavorite"] = asset.IsFavorite, ["isEdited"] = false,
                                ["duration"] = ImmichHandlerBase.FormatImmichDuration(asset.DurationSeconds),
                                ["thumbhash"] = null, ["libraryId"] = null, ["livePhotoVideoId"] = null,
                                ["stackId"] = null, ["width"] = null, ["height"] = null
                            }
                        });
                        // The metadata event follows its asset event only when a mobile metadata
                        // value can be built from the stored metadata.
                        if (TryBuildMobileAssetMetadataValue(GetAssetMetadata(asset.RelativePath), out var mobileMetadataValue))
                        {
                            await EmitAsync(new Dictionary<string, object>
                            {
                                ["type"] = "AssetMetadataV1",
                                ["ack"] = $"AssetMetadataV1:{asset.Id}:mobile-app",
                                ["data"] = new Dictionary<string, object>
                                {
                                    ["assetId"] = asset.Id,
                                    ["key"] = MobileMetadataKey,
                                    ["value"] = mobileMetadataValue!
                                }
                            });
                        }
                    }

                    // Albums are listed for everyone and then filtered for access.
                    var allSyncAlbums = await _assetService.ListAlbumsAsync(null);
                    var albumUserUuid = ImmichHandlerBase.UsernameToUuid(user.Username);
                    var albumUserUuidStatic = ImmichHandlerBase.UsernameToUuidStatic(user.Username);
                    // Access is granted when the user owns the album, or when any share names the
                    // user by username or by either UUID form, since shares may store any of the
                    // three.
                    var accessibleAlbums = allSyncAlbums.Where(a =>
                        a.OwnerId == user.Username
                        || a.SharedWith.Any(s => s.UserId == user.Username || s.UserId == albumUserUuid || s.UserId == albumUserUuidStatic)).ToList();
                    foreach (var album in accessibleAlbums)
                    {
                        var ownerUuid = ImmichHandlerBase.UsernameToUuid(album.OwnerId);
                        var backfillCandidates = new List<AssetMeta>();
                        // Collects album assets this stream has not yet sent. An id is first
                        // looked up in the in-memory index, with a per-asset fetch as the
                        // fallback. Ids that resolve to nothing are dropped.
                        foreach (var assetId in album.AssetIds)
                        {
                            var normalizedId = NormalizeSyncedAssetId(assetId);
                            if (string.IsNullOrWhiteSpace(normalizedId) || !sentAssetIds.Contains(normalizedId))
                            {
                                if (!syncAssetsById.TryGetValue(assetId, out var allowedAsset))
                                {
                                    var fetchedAsset = await _assetService.GetAssetMetaAsync(assetId);
                                    if (fetchedAsset != null)
                                        allowedAsset = fetchedAsset;
                                }
                                if (allowedAsset != null)
                                    backfillCandidates.Add(allowedAsset);
                            }
                        }
                        // Deduplicating the backfill records mappings for these ids, so the
                        // normalization on the next statement also covers assets outside the
                        // user's own set.
                        var sharedAlbumBackfillAssets = PrepareSyncFeedAssets(backfillCandidates);
                        // Blank normalized ids are dropped, and the rest keep album order, which
                        // the thumbnail fallback relies on.
                        var syncedAlbumAssetIds = album.AssetIds
                            .Select(NormalizeSyncedAssetId)
                            .Where(id => !string.IsNullOrWhiteSpace(id))
                            .Select(id => id!)
                            .ToList();
                        // The thumbnail is chosen in this order: the stored thumbnail if it was
                        // sent, then the first sent album asset, then the stored thumbnail even
                        // though unsent, then the first album asset, otherwise null. Example: the
                        // stored thumbnail X is unsent and the album is [Y, Z] with only Z sent,
                        // so Z is chosen.
                        string? thumbnailAssetId = null;
                        var normalizedThumbnailId = NormalizeSyncedAssetId(album.ThumbnailAssetId);
                        if (!string.IsNullOrWhiteSpace(normalizedThumbnailId) && sentAssetIds.Contains(normalizedThumbnailId))
                        {
                            thumbnailAssetId = normalizedThumbnailId;
                        }
                        else
                        {
                            var firstSent = syncedAlbumAssetIds.FirstOrDefault(sentAssetIds.Contains);
                            if (firstSent != null)
                                thumbnailAssetId = firstSent;
                            else if (!string.IsNullOrWhiteSpace(normalizedThumbnailId))
                                thumbnailAssetId = normalizedThumbnailId;
                            else
                            {
                                var firstSynced = syncedAlbumAssetIds.FirstOrDefault();
                                if (firstSynced != null)
                                    thumbnailAssetId = firstSynced;
                            }
                        }

                        await EmitAsync(new Dictionary<string, object>
                        {
                            ["type"] = "AlbumV1",
                            ["ack"] = $"AlbumV1:{album.Id}",
                            ["data"] = new Dictionary<string, object>
                            {
                                ["id"] = album.Id, ["ownerId"] = ownerUuid,
                                ["name"] = album.AlbumName, ["description"] = album.Description,
                                ["isActivityEnabled"] = album.IsActivityEnabled, ["order"] = album.Order,
                                ["thumbnailAssetId"] = thumbnailAssetId,
                                ["createdAt"] = album.CreatedAt.ToString("yyyy-MM-ddTHH:mm:ss.000Z"),
                                ["updatedAt"] = album.UpdatedAt.ToString("yyyy-MM-ddTHH:mm:ss.000Z")
                            }
                        });

                        // Shares with a blank UserId are skipped. A value containing '-' is taken
                        // as a UUID already; any other value is treated as a username and
                        // converted.
                        foreach (var share in album.SharedWith)
                        {
                            if (string.IsNullOrWhiteSpace(share.UserId)) continue;
                            var shareUserUuid = share.UserId.Contains('-') ? share.UserId : ImmichHandlerBase.UsernameToUuid(share.UserId);
                            await EmitAsync(new Dictionary<string, object>
                            {
                                ["type"] = "AlbumUserV1",
                                ["ack"] = $"AlbumUserV1:{album.Id}:{shareUserUuid}",
                                ["data"] = new Dictionary<string, object>
                                {
                                    ["albumId"] = album.Id, ["userId"] = shareUserUuid,
                                    ["role"] = NormalizeSyncAlbumUserRole(share.Role)
                                }
                            });
                        }
                        
                        // Emit AlbumAssetBackfillV1 for album assets not already sent
                        if (sharedAlbumBackfillAssets != null)
                        {
                        foreach (var sa in sharedAlbumBackfillAssets)
                        {
                            // A false result from Add means the asset was already emitted in this
                            // stream, so it is skipped. This also stops two albums from
                            // backfilling the same asset twice.
                            if (!sentAssetIds.Add(sa.Id))
                                continue;
                            await EmitAsync(new Dictionary<string, object>
                            {
                                ["type"] = "AlbumAssetBackfillV1",
                                ["ack"] = $"AlbumAssetBackfillV1:{sa.Id}",
                                ["data"] = new Dictionary<string, object>
                                {
                                    ["id"] = sa.Id, ["ownerId"] = ImmichHandlerBase.UsernameToUuid(sa.OwnerId),
                                    ["checksum"] = sa.Checksum,
                                    ["originalFileName"] = sa.OriginalFileName,
                                    ["fileCreatedAt"] = sa.FileCreatedAt.ToString("yyyy-MM-ddTHH:mm:ss.000Z"),
                                    ["fileModifiedAt"] = sa.FileModifiedAt.ToString("yyyy-MM-ddTHH:mm:ss.000Z"),
                                    ["localDateTime"] = sa.LocalDateTime.ToString("yyyy-MM-ddTHH:mm:ss.000Z"),
                                    ["deletedAt"] = null, ["type"] = sa.Type == "VIDEO" ? "VIDEO" : "IMAGE",
                                    ["visibility"] = sa.IsArchived ? "archive" : "timeline",
                                    ["isFavorite"] = sa.IsFavorite, ["isEdited"] = false,
                                    ["duration"] = ImmichHandlerBase.FormatImmichDuration(sa.DurationSeconds),
                                    ["thumbhash"] = null, ["libraryId"] = null, ["livePhotoVideoId"] = null,
                                    ["stackId"] = null, ["width"] = null, ["height"] = null
                                }
                            });
                        }
                        }

                        // A fresh set per album means an id repeated inside one album gets a
                        // single link event, while the same asset can still be linked to other
                        // albums.
                        var emittedAlbumAssetIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                        // Emit AlbumToAssetV1 link events
                        foreach (var assetId in syncedAlbumAssetIds)
                        {
                            // Links are emitted only for assets actually sent, which now includes
                            // this album's backfill because the backfill ran first.
                            if (sentAssetIds.Contains(assetId) && emittedAlbumAssetIds.Add(assetId))
                            {
                                await EmitAsync(new Dictionary<string, object>
                                {
                                    ["type"] = "AlbumToAssetV1",
                                    ["ack"] = $"AlbumToAssetV1:{album.Id}:{assetId}",
                                    ["data"] = new Dictionary<string, object>
                                    {
                                        ["albumId"] = album.Id, ["assetId"] = assetId
                                    }
                                });
                            }
                        }
                    }
                    // The count covers accessible albums, not all listed albums.
                    OnLog($"[SYNC] albums={accessibleAlbums.Count} user={user.Username}");

                    // Emit PartnerV1 for all partner relationships involving this user
                    await EnsurePartnersLoadedAsync();
                    // Partners are read from shared state after loading. No PartnerV1 event is
                    // written when the user has no entry or an empty one.
                    if (_state.PartnerRelations.TryGetValue(user.Username, out var myPartners) && myPartners.Count > 0)
                    {
                        var ownerUuid = ImmichHandlerBase.UsernameToUuid(user.Username);
                        foreach (var partnerEntry in myPartners)
                        {
                            var partnerUsername = partnerEntry.Key;
                            var partnerUuid = ImmichHandlerBase.UsernameToUuid(partnerUsername);
                            // The partner is the sharer and the current user the receiver, and the
                            // ack key puts the partner UUID first.
                            await EmitAsync(new Dictionary<string, object>
                            {
                                ["type"] = "PartnerV1",
                                ["ack"] = $"PartnerV1:{partnerUuid}:{ownerUuid}",
                                ["data"] = new Dictionary<string, object>
                                {
                                    ["sharedById"] = partnerUuid,
                                    ["sharedWithId"] = ownerUuid,
                                    ["inTimeline"] = true
                                }
                            });

                            // A partner with no indexed assets yields an empty list, so only the
                            // PartnerV1 event is sent for them.
                            syncAssetsByOwner.TryGetValue(partnerUsername, out var partnerRawAssets);
                            var partnerAssets = PrepareSyncFeedAssets(partnerRawAssets ?? Enumerable.Empty<AssetMeta>());
                            foreach (var pa in partnerAssets)
                            {
                                // Partner assets already sent as the user's own, or through album
                                // backfill, are skipped.
                                if (!sentAssetIds.Add(pa.Id))
                                    continue;
                                await EmitAsync(new Dictionary<string, object>
                                {
                                    ["type"] = "PartnerAssetBackfillV1",
                                    ["ack"] = $"PartnerAssetBackfillV1:{pa.Id}",
                                    ["data"] = new Dictionary<string, object>
                                    {
                                        ["id"] = pa.Id, ["ownerId"] = ImmichHandlerBase.UsernameToUuid(pa.OwnerId),
                                        ["checksum"] = pa.Checksum,
                                        ["originalFileName"] = pa.OriginalFileName,
                                        ["fileCreatedAt"] = pa.FileCreatedAt.ToString("yyyy-MM-ddTHH:mm:ss.000Z"),
                                        ["fileModifiedAt"] = pa.FileModifiedAt.ToString("yyyy-MM-ddTHH:mm:ss.000Z"),
                                        ["localDateTime"] = pa.LocalDateTime.ToString("yyyy-MM-ddTHH:mm:ss.000Z"),
                                        ["deletedAt"] = null, ["type"] = pa.Type == "VIDEO" ? "VIDEO" : "IMAGE",
                                        ["visibility"] = pa.IsArchived ? "archive" : "timeline",
                                        ["isFavorite"] = pa.IsFavorite, ["isEdited"] = false,
                                        ["duration"] = ImmichHandlerBase.FormatImmichDuration(pa.DurationSeconds),
                                        ["thumbhash"] = null, ["libraryId"] = null, ["livePhotoVideoId"] = null,
                                        ["stackId"] = null, ["width"] = null, ["height"] = null
                                    }
                                });
                            }
                        }
                        // Logs only when the user has at least one partner.
                        OnLog($"[SYNC] partners={myPartners.Count} user={user.Username}");
                    }
                }

                // Emit SyncCompleteV1 so client knows initial sync is done
                await EmitAsync(new Dictionary<string, object>
                    { ["type"] = "SyncCompleteV1", ["data"] = new Dictionary<string, object>(), ["ack"] = "SyncCompleteV1" });
                // SyncCompleteV1 is flushed to the client before the snapshot is committed, so a
                // slow commit does not delay the end of the stream.
                await writer.FlushAsync();

                // The commit happens only if capture survived every write and all keys and the
                // temp path are set, which excludes unauthenticated streams.
                if (captureSyncSnapshot && snapshotWriter != null && !string.IsNullOrWhiteSpace(syncSnapshotStableKey) && !string.IsNullOrWhiteSpace(syncSnapshotVersionKey) && !string.IsNullOrWhiteSpace(syncSnapshotTempJsonPath))
                {
                    await snapshotWriter.FlushAsync();
                    // Disposing closes the exclusively held file before the commit step uses the
                    // temp path.
                    await snapshotWriter.DisposeAsync();
                    // Nulling the writer stops finally from disposing it a second time.
                    snapshotWriter = null;
                    await CommitFileBackedSnapshotAsync("sync", syncSnapshotStableKey, syncSnapshotVersionKey, syncSnapshotTempJsonPath);
                    if (user != null)
                        OnLog($"[SYNC] snapshot-saved user={user.Username} ttl={(int)GetSyncStreamSnapshotTtl().TotalSeconds}s reset={clientWantsReset}");
                }
            }
            finally
            {
                // Both disposals swallow errors, so a failed flush to a closed connection cannot
                // skip the lock release or the response close below.
                if (writer != null) { try { await writer.DisposeAsync(); } catch { } }
                if (snapshotWriter != null) { try { await snapshotWriter.DisposeAsync(); } catch { } }
                // The temp file is deleted here only when capture had been switched off.
                if (!captureSyncSnapshot && !string.IsNullOrWhiteSpace(syncSnapshotTempJsonPath))
                {
                    try { File.Delete(syncSnapshotTempJsonPath); } catch { }
                }
                // The semaphore is released only when WaitAsync completed, so fast-path hits and
                // unauthenticated streams never release a lock they did not take.
                if (syncSnapshotBuildLockHeld && syncSnapshotBuildLock != null)
                    syncSnapshotBuildLock.Release();
                // Closing the response ends the chunked body. This runs on every stream path,
                // including snapshot hits.
                ctx.Response.Close();
            }
            return;
        }

        // Non-stream sync routes get a fixed empty object with an explicit length, not chunked
        // encoding.
        ctx.Response.ContentType = "application/json";
        var emptyJson = Encoding.UTF8.GetBytes("{}");
        ctx.Response.ContentLength64 = emptyJson.Length;
        await ctx.Response.OutputStream.WriteAsync(emptyJson);
        ctx.Response.Close();
    }

    /// <summary>
    /// Requires an authenticated user. A path ending in /bucket returns asset DTOs for one month;
    /// any other path returns per-month counts.
    /// </summary>
    public async Task HandleTimelineBucketsAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        // The path is lowercased before the suffix test, so route casing does not matter.
        var path = ctx.Request.Url?.AbsolutePath.ToLowerInvariant() ?? "";

        if (path.EndsWith("/bucket") || path.Contains("/bucket?"))
        {
            // A missing or shorter-than-7 parameter leaves the prefix empty, and then all of the
            // user's assets are returned. For example, "2026-02-01T00:00:00.000Z" yields the
            // prefix "2026-02".
            var timeBucket = ctx.Request.QueryString["timeBucket"] ?? "";
            // Extract YYYY-MM prefix from timeBucket value like "2026-02-01T00:00:00.000Z"
            var prefix = timeBucket.Length >= 7 ? timeBucket[..7] : "";
            // Matching compares each asset's FileCreatedAt formatted as yyyy-MM against the
            // prefix.
            var all = await _assetService.ListAssetsAsync(user.Username);
            var items = string.IsNullOrEmpty(prefix)
                ? all
                : all.Where(a => a.FileCreatedAt.ToString("yyyy-MM") == prefix).ToList();
            var assets = items
                .Select(a => BuildAssetDto(a))
                .ToList();
            await FileServerLib.Handlers.Immich.ImmichHandlerBase.SendJson(ctx.Response, assets);
            return;
        }
        // Month bucket aggregation
        var all2 = await _assetService.ListAssetsAsync(user.Username);
        // Keys such as "2026-02-01T00:00:00.000Z" share a fixed-width format, so sorting the
        // strings descending lists newest months first. For example, three February assets and one
        // March asset yield March with count 1, then February with count 3.
        var buckets = all2.GroupBy(a => a.FileCreatedAt.ToString("yyyy-MM-01T00:00:00.000Z"))
            .Select(g => new Dictionary<string, object> { ["timeBucket"] = g.Key, ["count"] = g.Count() })
            .OrderByDescending(b => b["timeBucket"])
            .Cast<object>().ToList();
        await FileServerLib.Handlers.Immich.ImmichHandlerBase.SendJson(ctx.Response, buckets);
    }
}
