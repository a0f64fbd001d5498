/*
 * Gathers the state of one file server instance: an HttpListener, its configuration, the domain
 * services and the handler groups built over them, two route tables, and runtime flags. Readonly
 * fields can be assigned only in a constructor. The nullable optional modules (Bitwarden, data
 * safety, quotas, ops, identity, S3 and others) are writable and may stay null, so code that uses
 * them has to check first. Shared runtime state includes a semaphore gate for requests, an event
 * hub, a memory telemetry timer, a cancellation source and the loopback proxy settings. Selected
 * services are exposed through read-only properties.
 */
using System.Net;
using System.Text.Json;
using FileServerLib.Handlers;
using FileServerLib.Handlers.Immich;
using FileServerLib.Services;
using FileServerLib.Services.S3;
using FileServerLib.Bitwarden;
using FileServerLib.Http;
using FileServerLib.Models;
using Jalvolor.ProxyProtocol;

namespace FileServerLib;

public partial class FileServer : IDisposable
{
    /// <summary>
    /// Evaluates to 16 × 1024 × 1024 = 16,777,216 bytes; the long suffixes keep the arithmetic in
    /// 64 bits.
    /// </summary>
    private const long MaxMemoryTelemetryFileBytes = 16L * 1024L * 1024L;
    /// <summary>
    /// Evaluates to 2 × 1024³ = 2,147,483,648, one more than int.MaxValue, so without the L
    /// suffixes the constant expression would overflow int and fail to compile.
    /// </summary>
    private const long AutoLowMemoryThresholdBytes = 2L * 1024L * 1024L * 1024L;
    private readonly HttpListener _listener;
    private readonly FileServerConfig _config;
    private readonly FileSystemService _fileService;
    private readonly ShareService _shareService;
    private readonly UserManager _userManager;
    private readonly CacheService _cacheService;
    private readonly SearchService _searchService;
    private readonly PreviewService _previewService;
    private readonly PublicLinkService _publicLinkService;
    private readonly VersionService _versionService;
    private readonly ArchiveService _archiveService;
    private readonly TagService _tagService;
    private readonly RealtimeService _realtimeService;
    private readonly FileWatcherService _fileWatcherService;
    private readonly DocumentIndexService _documentIndexService;
    private readonly DocumentViewerService _documentViewerService;
    private readonly MemoryPressureService _memoryPressureService;
    private readonly AuthHandlers _authHandlers;
    private readonly FileHandlers _fileHandlers;
    private readonly SearchAndPreviewHandlers _searchAndPreviewHandlers;
    private readonly BulkOperationHandlers _bulkHandlers;
    private readonly PublicLinkHandlers _publicLinkHandlers;
    private readonly RecycleBinHandlers _recycleBinHandlers;
    private readonly CacheHandlers _cacheHandlers;
    private readonly DiffHandlers _diffHandlers;
    private readonly ArchiveHandlers _archiveHandlers;
    private readonly TagHandlers _tagHandlers;
    private readonly RealtimeHandlers _realtimeHandlers;
    private readonly FullTextSearchHandlers _fullTextSearchHandlers;
    private readonly DocumentViewerHandlers _documentViewerHandlers;
    private readonly EncryptedFolderHandlers _encryptedFolderHandlers;
    private readonly EncryptedFolderService _encryptedFolderService;
    private readonly ImmichAssetsHandlers _immichAssetsHandlers;
    private readonly ImmichAlbumsHandlers _immichAlbumsHandlers;
    private readonly ImmichSearchHandlers _immichSearchHandlers;
    private readonly ImmichSharedLinksHandlers _immichSharedLinksHandlers;
    private readonly ImmichSyncHandlers _immichSyncHandlers;
    private readonly ImmichActivityHandlers _immichActivityHandlers;
    private readonly ImmichCompatState _immichCompatState;
    private readonly ImmichServerInfoHandlers _immichServerInfoHandlers;
    private readonly Handlers.Immich.ImmichAuthHandlers _immichAuthHandlers;
    private readonly ImmichUsersHandlers _immichUsersHandlers;
    private readonly MobileAssetService _mobileAssetService;
    private readonly FfmpegService _ffmpegService;
    private readonly FfmpegHandlers _ffmpegHandlers;
    private readonly SmartCollectionService _smartCollectionService;
    private readonly CollectionHandlers _collectionHandlers;
    private readonly RetentionService _retentionService;
    private readonly RetentionHandlers _retentionHandlers;
    private readonly PathPermissionService _pathPermissionService;
    private readonly RbacHandlers _rbacHandlers;
    private readonly WebhookService _webhookService;
    private readonly WebhookHandlers _webhookHandlers;
    private readonly BackupService _backupService;
    private readonly BackupHandlers _backupHandlers;
    private readonly TaskHandlers _taskHandlers;
    /// <summary>
    /// Not readonly, so it can be assigned or replaced after construction and is null until then.
    /// </summary>
    private BitwardenModule? _bitwardenModule;
    private readonly RouteTable _localApiRoutes;
    private readonly RouteTable _immichRoutes;
    private PwaHandlers? _pwaHandlers;
    private DataSafetyModule? _dataSafety;
    private SafetyHandlers? _safetyHandlers;
    /// <summary>
    /// Gate shared by concurrent request processing; every successful wait must be paired with a
    /// release, or the permits run out and later waiters block.
    /// </summary>
    private readonly SemaphoreSlim _requestGate;
    private readonly ServerEventHub _events;
    private QuotaService? _quotaService;
    private QuotaHandlers? _quotaHandlers;
    private SharedAccessService? _sharedAccessService;
    private AccessShareHandlers? _accessShareHandlers;
    private OpsModule? _ops;
    private OpsHandlers? _opsHandlers;
    private MetricsService? _metrics;
    private ContentHashIndex? _contentHashIndex;
    private PerceptualHashService? _perceptualHashService;
    private DedupeHandlers? _dedupeHandlers;
    private ResumableUploadHandlers? _resumableUploadHandlers;
    private IdentityModule? _identity;
    private S3Gateway? _s3Gateway;
    private S3KeyHandlers? _s3KeyHandlers;
    private PasskeyHandlers? _passkeyHandlers;
    private readonly Timer _memoryTelemetryTimer;
    private bool _hasExplicitLowMemoryModePreference;
    private bool _hasExplicitImmichSnapshotMemoryBudgetPreference;
    private bool _isRunning;
    /// <summary>
    /// Nullable because a source exists only while there is something to cancel, so callers must
    /// check it before cancelling or reading its token.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    /// <summary>
    /// Readonly, so the JSON body size limit is fixed once the constructor finishes and cannot
    /// change while requests are being served.
    /// </summary>
    private readonly long _maxJsonBodyBytes;

    /// <summary>
    /// Volatile so that a write on one thread is visible to reads on other threads without taking a
    /// lock.
    /// </summary>
    private volatile bool _loopbackOnly;
    private LoopbackProxyFrontend? _proxyFrontend;
    /// <summary>
    /// Plain int that stays zero until it is assigned.
    /// </summary>
    private int _innerPort;

    /// <summary>
    /// Both events are null when nothing has subscribed, so raising either one needs a null check.
    /// </summary>
    public event EventHandler<string>? LogMessage;
    public event EventHandler<Exception>? ErrorOccurred;
    /// <summary>
    /// These properties return the same references the fields hold, so callers share the live
    /// service instances rather than copies, and state changed through them is seen by the server.
    /// </summary>
    public bool IsRunning => _isRunning;
    public FileServerConfig Config => _config;
    public UserManager UserManager => _userManager;
    public CacheService CacheService => _cacheService;
    public PublicLinkService PublicLinkService => _publicLinkService;
    public ArchiveService ArchiveService => _archiveService;
    public TagService TagService => _tagService;
    public DocumentIndexService DocumentIndexService => _documentIndexService;
    public DocumentViewerService DocumentViewerService => _documentViewerService;
    public MemoryPressureService MemoryPressureService => _memoryPressureService;
    public IdentityModule? Identity => _identity;
}
