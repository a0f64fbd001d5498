/*
 * Gathers mutable in-memory state for the Immich-compatible handlers into one sealed object with
 * public fields, so any code holding the instance reads and writes them directly. Thread-safety
 * differs per group: some use ConcurrentDictionary, others a plain Dictionary beside a dedicated
 * lock object, and some use SemaphoreSlim, which can be awaited where a lock statement cannot.
 */
using System.Collections.Concurrent;
using FileServerLib.Handlers;

namespace FileServerLib.Handlers;

/// <summary>
/// Holds all in-memory compatibility state for the Immich-compat endpoints.
/// </summary>
public sealed class ImmichCompatState
{
    // ── Thumb generation progress ────────────────────────────────────────────
    public readonly ConcurrentDictionary<string, ImmichCompatModels.ThumbGenerationProgress> ThumbProgressByUser = new();

    // ── Snapshot prewarm ─────────────────────────────────────────────────────
    public int SnapshotPrewarmActive;
    /// <summary>
    /// Starts as an already-completed task, so awaiting it before any prewarm has run returns at
    /// once instead of failing on null; volatile makes a newly assigned task visible to other
    /// threads without a lock.
    /// </summary>
    public volatile Task SnapshotPrewarmTask = Task.CompletedTask;

    // ── Search index prewarm ─────────────────────────────────────────────────
    public int SearchIndexPrewarmActive;
    /// <summary>
    /// Same completed-task default and volatile visibility as the snapshot prewarm task.
    /// </summary>
    public volatile Task SearchIndexPrewarmTask = Task.CompletedTask;

    // ── Snapshot memory cache ────────────────────────────────────────────────
    public readonly object SnapshotMemoryCacheLock = new();
    /// <summary>
    /// Keys compare ordinally, so names differing only in case are separate entries; Dictionary
    /// does no locking of its own, unlike the ConcurrentDictionary fields.
    /// </summary>
    public readonly Dictionary<string, ImmichCompatModels.SnapshotMemoryEntry> SnapshotMemoryCache = new(StringComparer.Ordinal);
    public long SnapshotMemoryBudgetOverrideBytes;
    /// <summary>
    /// DateTime.MinValue stands for a policy never captured, and it sorts before any real
    /// timestamp.
    /// </summary>
    public System.DateTime SnapshotMemoryPolicyCapturedUtc = System.DateTime.MinValue;
    public long SnapshotMemoryCacheBytes;
    public long SnapshotMemoryBudgetBytes;
    public readonly object SnapshotMemoryPolicyLock = new();

    // ── Search index ─────────────────────────────────────────────────────────
    public readonly SemaphoreSlim SearchIndexLock = new(1, 1);
    /// <summary>
    /// Null until an index dictionary is assigned, so readers must handle the not-yet-built case.
    /// </summary>
    public Dictionary<string, ImmichCompatModels.SearchIndexEntry>? SearchIndexEntries;
    /// <summary>
    /// MinValue means no prewarm has started; the completed timestamp below uses the same sentinel.
    /// </summary>
    public System.DateTime SearchIndexLastPrewarmStartedUtc = System.DateTime.MinValue;
    public System.DateTime SearchIndexLastPrewarmCompletedUtc = System.DateTime.MinValue;
    public long SearchIndexLastPrewarmDurationMs;
    public int SearchIndexLastPrewarmAssetCount;
    public int SearchIndexLastPrewarmEntryCount;
    public string? SearchIndexLastPrewarmError;
    public readonly object SearchIndexStatusLock = new();

    // ── Memory states ────────────────────────────────────────────────────────
    public readonly ConcurrentDictionary<string, ImmichCompatModels.MemoryState> MemoryStates = new(StringComparer.OrdinalIgnoreCase);

    // ── Session / sync state ─────────────────────────────────────────────────
    public readonly ConcurrentDictionary<string, bool> SessionPendingSyncReset = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The ignore-case comparer makes group ids that differ only in letter case the same key.
    /// </summary>
    public readonly ConcurrentDictionary<string, bool> DismissedDuplicateGroups = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds a separate semaphore per key, so work guarded for one key need not wait on another.
    /// </summary>
    public readonly ConcurrentDictionary<string, SemaphoreSlim> SyncSnapshotBuildLocks = new(StringComparer.OrdinalIgnoreCase);

    // ── Upload pipeline ───────────────────────────────────────────────────────
    public readonly SemaphoreSlim UploadPipelineGate = new(2, 2);
    /// <summary>
    /// Admits one holder at a time, whereas UploadPipelineGate above, created with count 2 and
    /// maximum 2, lets two proceed together.
    /// </summary>
    public readonly SemaphoreSlim UploadPipelineSerialGate = new(1, 1);

    // ── Stack states ──────────────────────────────────────────────────────────
    public readonly object StackStateLock = new();
    public readonly Dictionary<string, ImmichCompatModels.StackState> StackStates = new(StringComparer.OrdinalIgnoreCase);
    public bool StackStatesLoaded;
    public int StackStateVersion;

    // ── Compat states (notification, activity, job) ───────────────────────────
    public readonly object CompatStateLock = new();
    public readonly Dictionary<string, ImmichCompatModels.NotificationState> NotificationStates = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, ImmichCompatModels.ActivityState> ActivityStates = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, ImmichCompatModels.JobState> JobStates = new(StringComparer.OrdinalIgnoreCase);
    public bool CompatStateLoaded;

    // ── Admin / server state ──────────────────────────────────────────────────
    public bool AdminOnboardingComplete = true;
    /// <summary>
    /// Null here and in the fields below means no value has been recorded.
    /// </summary>
    public string? ReverseGeocodingLastImportFileName;
    public System.DateTime? ReverseGeocodingLastUpdateUtc;
    public System.DateTime? VersionCheckCheckedAtUtc;
    public string? VersionCheckReleaseVersion;

    // ── Session presence ──────────────────────────────────────────────────────
    public readonly ConcurrentDictionary<string, (DateTime Created, bool Confirmed)> SioSessions = new();

    // ── Partners ──────────────────────────────────────────────────────────────
    public readonly ConcurrentDictionary<string, ConcurrentDictionary<string, bool>> PartnerRelations = new();
    public readonly SemaphoreSlim PartnerLoadLock = new(1, 1);
    /// <summary>
    /// Volatile so a true written by one thread is seen by others without taking PartnerLoadLock.
    /// </summary>
    public volatile bool PartnersLoaded;
}
