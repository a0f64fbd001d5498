/*
 * Registers the file-server module's config, domain services and HTTP handler classes in a
 * Microsoft dependency-injection container, each one as a singleton. Most registrations are
 * factory lambdas that close over the passed FileServerConfig and pull their dependencies with
 * GetRequiredService, so each object is built on its first resolution and every consumer shares
 * that one instance. Because the factories run lazily, a service can depend on one registered
 * further down the method. Many services take FileSystemService.Router instead of the whole
 * service, and the Immich-compatible handlers share a single ImmichCompatState.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using FileServerLib.Models;
using FileServerLib.Services;
using FileServerLib.Handlers;
using FileServerLib.Services.S3;
using FileServerLib.Services.Passkeys;

namespace FileServerLib;

/// <summary>
/// Wires the file-server module's services + dispatcher-handler classes into a
/// host container.
/// </summary>
public static class ServiceRegistration
{
    /// <summary>
    /// Extension entry point the host calls with its config at startup; it only adds registrations,
    /// builds nothing itself, and returns the same collection so calls can be chained. Calling it
    /// twice would add a second registration for each type, and the container then resolves the one
    /// added last.
    /// </summary>
    public static IServiceCollection AddFileServerServices(this IServiceCollection services, FileServerConfig config)
    {
        // Makes the config resolvable by type for anything that asks the container for it; the
        // factories below do not resolve it but close over the parameter, so both routes yield the
        // same object.
        services.AddSingleton(config);

        // ShareService only needs the root directory; like every factory here, this lambda runs
        // once, when ShareService is first requested.
        services.AddSingleton(sp => new ShareService(config.RootDirectory));

        // FileSystemService resolves VersionService, TagService and EncryptedFolderService, all
        // registered further down; this works because the lambda runs only when FileSystemService
        // is first requested, and by then every registration in this method exists.
        services.AddSingleton(sp => new FileSystemService(
            config,
            sp.GetRequiredService<ShareService>(),
            sp.GetRequiredService<VersionService>(),
            sp.GetRequiredService<TagService>(),
            sp.GetRequiredService<EncryptedFolderService>()));

        // A block body is used so the password policy and both store paths are set on the instance
        // before the factory returns it and any other service can receive it.
        services.AddSingleton(sp =>
        {
            var um = new UserManager(config.AllowAnonymous);
            // The minimum length is clamped to at least one: a configured 0 or -5 becomes 1, while
            // 12 stays 12.
            um.PasswordPolicy.MinLength = Math.Max(1, config.MinPasswordLength);
            um.PasswordPolicy.RequireDigit = config.PasswordRequireDigit;
            um.PasswordPolicy.RequireMixedCase = config.PasswordRequireMixedCase;
            um.PasswordPolicy.RequireSymbol = config.PasswordRequireSymbol;
            // Sessions and users are stored in files under a .mobile_assets folder inside the root
            // directory, e.g. root /data gives /data/.mobile_assets/sessions.json.
            um.SetSessionStorePath(System.IO.Path.Combine(config.RootDirectory, ".mobile_assets", "sessions.json"));
            um.SetUserStorePath(System.IO.Path.Combine(config.RootDirectory, ".mobile_assets", "users.secure.txt"));
            return um;
        });

        // Registered by type, so the container builds CacheService itself and fills its
        // constructor parameters from registered services.
        services.AddSingleton<CacheService>();

        // SearchService gets the same FileSystemService singleton that the handlers use.
        services.AddSingleton(sp => new SearchService(sp.GetRequiredService<FileSystemService>()));
        services.AddSingleton(sp => new PreviewService(config.RootDirectory));
        services.AddSingleton(sp => new PublicLinkService(config.RootDirectory));
        // The version cap is fixed at 10 per file here, not read from the config.
        services.AddSingleton(sp => new VersionService(config, maxVersionsPerFile: 10));
        services.AddSingleton(sp => new ArchiveService(config.RootDirectory));
        services.AddSingleton(sp => new TagService(config.RootDirectory));

        services.AddSingleton<RealtimeService>();
        // FileWatcherService receives both the Router property and the FileSystemService that owns
        // it, so both refer to the same singleton's state; it also receives the shared
        // RealtimeService.
        services.AddSingleton(sp => new FileWatcherService(
            sp.GetRequiredService<FileSystemService>().Router,
            sp.GetRequiredService<FileSystemService>(),
            sp.GetRequiredService<RealtimeService>()));

        // DocumentIndexService gets the root directory and the whole config as separate arguments,
        // plus the shared Router.
        services.AddSingleton(sp => new DocumentIndexService(
            config.RootDirectory,
            config,
            sp.GetRequiredService<FileSystemService>().Router));
        // DocumentViewerService shares the EncryptedFolderService singleton with FileSystemService
        // and the handlers.
        services.AddSingleton(sp => new DocumentViewerService(
            config.RootDirectory,
            sp.GetRequiredService<EncryptedFolderService>()));
        services.AddSingleton(sp => new EncryptedFolderService(config.RootDirectory));
        services.AddSingleton(sp => new MobileAssetService(
            config.RootDirectory,
            sp.GetRequiredService<FileSystemService>().Router));
        // MemoryPressureService is given the cache, document index and mobile asset singletons, so
        // it works on the same instances the rest of the module uses.
        services.AddSingleton(sp => new MemoryPressureService(
            config,
            sp.GetRequiredService<CacheService>(),
            sp.GetRequiredService<DocumentIndexService>(),
            sp.GetRequiredService<MobileAssetService>()));
        // Registered by type, like CacheService; the container picks and fills its constructor.
        services.AddSingleton<FfmpegService>();

        // Host-facing HTTP endpoint classes.
        services.AddSingleton(sp => new AuthHandlers(
            sp.GetRequiredService<UserManager>(), config));
        // FileHandlers needs WebhookService, which is registered far below; resolution still
        // succeeds because this lambda runs only when FileHandlers is first requested.
        services.AddSingleton(sp => new FileHandlers(
            sp.GetRequiredService<FileSystemService>(),
            sp.GetRequiredService<CacheService>(),
            sp.GetRequiredService<ShareService>(),
            sp.GetRequiredService<VersionService>(),
            sp.GetRequiredService<EncryptedFolderService>(),
            sp.GetRequiredService<MemoryPressureService>(),
            sp.GetRequiredService<WebhookService>(),
            config));
        // Search, preview and ffmpeg services are combined with the encrypted-folder and
        // memory-pressure singletons in one handler class.
        services.AddSingleton(sp => new SearchAndPreviewHandlers(
            sp.GetRequiredService<FileSystemService>(),
            sp.GetRequiredService<SearchService>(),
            sp.GetRequiredService<PreviewService>(),
            sp.GetRequiredService<FfmpegService>(),
            sp.GetRequiredService<EncryptedFolderService>(),
            sp.GetRequiredService<MemoryPressureService>()));
        // FfmpegHandlers takes the root directory as a plain string instead of a service.
        services.AddSingleton(sp => new FfmpegHandlers(
            sp.GetRequiredService<FfmpegService>(),
            sp.GetRequiredService<EncryptedFolderService>(),
            sp.GetRequiredService<UserManager>(),
            config.RootDirectory,
            sp.GetRequiredService<MemoryPressureService>()));
        // BulkOperationHandlers gets the FileHandlers singleton itself, so it shares one
        // FileHandlers instance with every other handler that takes one.
        services.AddSingleton(sp => new BulkOperationHandlers(
            sp.GetRequiredService<FileSystemService>(),
            sp.GetRequiredService<CacheService>(),
            sp.GetRequiredService<PublicLinkService>(),
            sp.GetRequiredService<FileHandlers>(),
            sp.GetRequiredService<EncryptedFolderService>(),
            sp.GetRequiredService<MemoryPressureService>()));
        // Public link handlers get both the config and the UserManager alongside the link service.
        services.AddSingleton(sp => new PublicLinkHandlers(
            sp.GetRequiredService<FileSystemService>(),
            sp.GetRequiredService<PublicLinkService>(),
            config,
            sp.GetRequiredService<EncryptedFolderService>(),
            sp.GetRequiredService<UserManager>()));
        // RecycleBinHandlers needs only the file system and the config.
        services.AddSingleton(sp => new RecycleBinHandlers(
            sp.GetRequiredService<FileSystemService>(), config));
        // The cache handler class wraps the shared CacheService singleton.
        services.AddSingleton(sp => new CacheHandlers(
            sp.GetRequiredService<CacheService>()));
        // DiffHandlers reads through VersionService and FileSystemService, with
        // EncryptedFolderService passed alongside.
        services.AddSingleton(sp => new DiffHandlers(
            sp.GetRequiredService<VersionService>(),
            sp.GetRequiredService<FileSystemService>(),
            sp.GetRequiredService<EncryptedFolderService>()));
        // ArchiveHandlers pairs ArchiveService with the user, cache and memory-pressure
        // singletons.
        services.AddSingleton(sp => new ArchiveHandlers(
            sp.GetRequiredService<ArchiveService>(),
            sp.GetRequiredService<FileSystemService>(),
            sp.GetRequiredService<UserManager>(),
            sp.GetRequiredService<CacheService>(),
            sp.GetRequiredService<MemoryPressureService>()));
        // TagHandlers get the same TagService instance that FileSystemService was built with.
        services.AddSingleton(sp => new TagHandlers(
            sp.GetRequiredService<TagService>(),
            sp.GetRequiredService<FileSystemService>(),
            sp.GetRequiredService<UserManager>()));
        // RealtimeHandlers share the RealtimeService that FileWatcherService also receives.
        services.AddSingleton(sp => new RealtimeHandlers(
            sp.GetRequiredService<RealtimeService>(),
            sp.GetRequiredService<FileSystemService>(),
            sp.GetRequiredService<UserManager>(),
            config));
        // Full-text search handlers read the shared DocumentIndexService.
        services.AddSingleton(sp => new FullTextSearchHandlers(
            sp.GetRequiredService<DocumentIndexService>(),
            sp.GetRequiredService<FileSystemService>(),
            sp.GetRequiredService<UserManager>()));
        // Document viewer handlers need only the viewer service and UserManager.
        services.AddSingleton(sp => new DocumentViewerHandlers(
            sp.GetRequiredService<DocumentViewerService>(),
            sp.GetRequiredService<UserManager>()));
        // EncryptedFolderHandlers combine the encrypted-folder service with the file system,
        // cache, users and memory pressure.
        services.AddSingleton(sp => new EncryptedFolderHandlers(
            sp.GetRequiredService<EncryptedFolderService>(),
            sp.GetRequiredService<FileSystemService>(),
            sp.GetRequiredService<CacheService>(),
            sp.GetRequiredService<UserManager>(),
            sp.GetRequiredService<MemoryPressureService>()));

        // Immich-compat endpoints (*Handlers) sharing one compat state.
        services.AddSingleton(sp => {
            // This static pepper is set as a side effect of building the compat state, so it takes
            // effect only once ImmichCompatState is first resolved, for example when any Immich
            // handler below is built.
            UserManager.SetEncryptionPepper(config.MobileBackupEncryptionPepper);
            // The budget in megabytes becomes bytes, with negatives clamped to zero: 256 gives
            // 268,435,456, -1 gives 0; the long literals keep 4096 MB, i.e. 4,294,967,296, from
            // overflowing int arithmetic.
            return new ImmichCompatState
            {
                SnapshotMemoryBudgetOverrideBytes =
                    Math.Max(0, config.ImmichSnapshotMemoryBudgetMb) * 1024L * 1024L,
            };
        });
        // Every Immich handler below that takes ImmichCompatState gets the same singleton, so
        // state written by one is visible to the others.
        services.AddSingleton(sp => new ImmichAssetsHandlers(
            sp.GetRequiredService<MobileAssetService>(),
            sp.GetRequiredService<UserManager>(),
            config.RootDirectory,
            sp.GetRequiredService<FileSystemService>().Router,
            sp.GetRequiredService<FfmpegService>(),
            sp.GetRequiredService<MemoryPressureService>(),
            sp.GetRequiredService<TagService>(),
            sp.GetRequiredService<ImmichCompatState>()));
        // Same constructor arguments as ImmichAssetsHandlers, with the same shared compat state.
        services.AddSingleton(sp => new ImmichAlbumsHandlers(
            sp.GetRequiredService<MobileAssetService>(),
            sp.GetRequiredService<UserManager>(),
            config.RootDirectory,
            sp.GetRequiredService<FileSystemService>().Router,
            sp.GetRequiredService<FfmpegService>(),
            sp.GetRequiredService<MemoryPressureService>(),
            sp.GetRequiredService<TagService>(),
            sp.GetRequiredService<ImmichCompatState>()));
        // Same argument set again, sharing the compat state.
        services.AddSingleton(sp => new ImmichSearchHandlers(
            sp.GetRequiredService<MobileAssetService>(),
            sp.GetRequiredService<UserManager>(),
            config.RootDirectory,
            sp.GetRequiredService<FileSystemService>().Router,
            sp.GetRequiredService<FfmpegService>(),
            sp.GetRequiredService<MemoryPressureService>(),
            sp.GetRequiredService<TagService>(),
            sp.GetRequiredService<ImmichCompatState>()));
        // Shared-link handlers also take the ImmichAssetsHandlers singleton, so they call into
        // that same instance.
        services.AddSingleton(sp => new ImmichSharedLinksHandlers(
            sp.GetRequiredService<MobileAssetService>(),
            sp.GetRequiredService<UserManager>(),
            config.RootDirectory,
            sp.GetRequiredService<FileSystemService>().Router,
            sp.GetRequiredService<FfmpegService>(),
            sp.GetRequiredService<MemoryPressureService>(),
            sp.GetRequiredService<TagService>(),
            sp.GetRequiredService<ImmichCompatState>(),
            sp.GetRequiredService<ImmichAssetsHandlers>()));
        // Sync handlers use the same shared compat state as the asset handlers.
        services.AddSingleton(sp => new ImmichSyncHandlers(
            sp.GetRequiredService<MobileAssetService>(),
            sp.GetRequiredService<UserManager>(),
            config.RootDirectory,
            sp.GetRequiredService<FileSystemService>().Router,
            sp.GetRequiredService<FfmpegService>(),
            sp.GetRequiredService<MemoryPressureService>(),
            sp.GetRequiredService<TagService>(),
            sp.GetRequiredService<ImmichCompatState>()));
        // Activity handlers follow the same argument pattern.
        services.AddSingleton(sp => new ImmichActivityHandlers(
            sp.GetRequiredService<MobileAssetService>(),
            sp.GetRequiredService<UserManager>(),
            config.RootDirectory,
            sp.GetRequiredService<FileSystemService>().Router,
            sp.GetRequiredService<FfmpegService>(),
            sp.GetRequiredService<MemoryPressureService>(),
            sp.GetRequiredService<TagService>(),
            sp.GetRequiredService<ImmichCompatState>()));
        // Server-info handlers take a smaller set: asset service, users, root and Router, without
        // the compat state.
        services.AddSingleton(sp => new Handlers.Immich.ImmichServerInfoHandlers(
            sp.GetRequiredService<MobileAssetService>(),
            sp.GetRequiredService<UserManager>(),
            config.RootDirectory,
            sp.GetRequiredService<FileSystemService>().Router));
        // These two handler classes depend only on UserManager.
        services.AddSingleton(sp => new Handlers.Immich.ImmichAuthHandlers(
            sp.GetRequiredService<UserManager>()));
        services.AddSingleton(sp => new Handlers.Immich.ImmichUsersHandlers(
            sp.GetRequiredService<UserManager>()));

        // Smart collections + retention + RBAC + webhooks + backup + task queue.
        services.AddSingleton(sp => new Services.SmartCollectionService(
            config.RootDirectory, sp.GetRequiredService<FileSystemService>()));
        // The collection handlers wrap the SmartCollectionService singleton registered just above.
        services.AddSingleton(sp => new Handlers.CollectionHandlers(
            sp.GetRequiredService<Services.SmartCollectionService>()));
        // RetentionService gets the config, the file system and PublicLinkService.
        services.AddSingleton(sp => new Services.RetentionService(
            config,
            sp.GetRequiredService<FileSystemService>(),
            sp.GetRequiredService<PublicLinkService>()));
        // The retention handlers take only the service.
        services.AddSingleton(sp => new Handlers.RetentionHandlers(
            sp.GetRequiredService<Services.RetentionService>()));

        // PathPermissionService is later shared by RBAC, access-share, identity and S3 code.
        services.AddSingleton(sp => new Services.PathPermissionService(config.RootDirectory));
        services.AddSingleton(sp => new Handlers.RbacHandlers(
            sp.GetRequiredService<Services.PathPermissionService>()));

        // Whether webhooks may target private networks is passed straight from the config flag.
        services.AddSingleton(sp => new Services.WebhookService(
            config.RootDirectory, config.WebhookAllowPrivateNetworks));
        services.AddSingleton(sp => new Handlers.WebhookHandlers(
            sp.GetRequiredService<Services.WebhookService>()));

        // BackupService gets the config and Router; OpsModule and DataSafetyModule below receive
        // this same instance.
        services.AddSingleton(sp => new Services.BackupService(
            config,
            sp.GetRequiredService<FileSystemService>().Router));
        // Backup handlers also consult MemoryPressureService.
        services.AddSingleton(sp => new Handlers.BackupHandlers(
            sp.GetRequiredService<Services.BackupService>(),
            sp.GetRequiredService<MemoryPressureService>()));
        // TaskHandlers take the root directory as a string and UserManager.
        services.AddSingleton(sp => new Handlers.TaskHandlers(
            config.RootDirectory, sp.GetRequiredService<UserManager>()));

        // Security + ops + quotas + shared access + resumable uploads
        services.AddSingleton<ServerEventHub>();

        // SecurityHandlers get UserManager and the config.
        services.AddSingleton(sp => new SecurityHandlers(
            sp.GetRequiredService<UserManager>(), config));

        // OpsModule is handed the ServerEventHub, which QuotaService, IdentityModule, S3 and
        // data-safety code also receive.
        services.AddSingleton(sp => new Services.OpsModule(
            config,
            sp.GetRequiredService<ServerEventHub>(),
            sp.GetRequiredService<FileSystemService>().Router,
            sp.GetRequiredService<UserManager>(),
            sp.GetRequiredService<Services.BackupService>()));
        // The ops handlers take the module and UserManager.
        services.AddSingleton(sp => new Handlers.OpsHandlers(
            sp.GetRequiredService<Services.OpsModule>(),
            sp.GetRequiredService<UserManager>()));

        // The user list is passed as a delegate: each call fetches the UserManager and calls
        // GetAllUsers again, so it returns the users present at that moment rather than a list
        // captured when QuotaService was built.
        services.AddSingleton(sp => new Services.QuotaService(
            config,
            sp.GetRequiredService<FileSystemService>().Router,
            () => sp.GetRequiredService<UserManager>().GetAllUsers(),
            sp.GetRequiredService<Services.ServerEventHub>()));
        // Quota handlers take the quota service and UserManager.
        services.AddSingleton(sp => new Handlers.QuotaHandlers(
            sp.GetRequiredService<Services.QuotaService>(),
            sp.GetRequiredService<UserManager>()));

        // User lookup is passed as a delegate, so each name is looked up in UserManager when the
        // delegate is called.
        services.AddSingleton(sp => new Services.SharedAccessService(
            config.RootDirectory,
            name => sp.GetRequiredService<UserManager>().GetUser(name)));
        // Access-share handlers reuse the FileHandlers and PathPermissionService singletons.
        services.AddSingleton(sp => new Handlers.AccessShareHandlers(
            sp.GetRequiredService<Services.SharedAccessService>(),
            sp.GetRequiredService<UserManager>(),
            sp.GetRequiredService<FileSystemService>(),
            sp.GetRequiredService<PathPermissionService>(),
            sp.GetRequiredService<Handlers.FileHandlers>()));

        // Resumable upload sessions use the same file system, version and encrypted-folder
        // singletons as direct uploads.
        services.AddSingleton(sp => new Services.UploadSessionService(
            config,
            sp.GetRequiredService<FileSystemService>(),
            sp.GetRequiredService<VersionService>(),
            sp.GetRequiredService<EncryptedFolderService>()));
        // The resumable upload handlers also take the FileHandlers singleton.
        services.AddSingleton(sp => new Handlers.ResumableUploadHandlers(
            sp.GetRequiredService<Services.UploadSessionService>(),
            sp.GetRequiredService<CacheService>(),
            sp.GetRequiredService<Handlers.FileHandlers>()));

        // LinkAccessLog is registered as its own singleton, rooted at the root directory.
        services.AddSingleton(sp => new LinkAccessLog(config.RootDirectory));

        // Dedupe + content hashing + perceptual hash
        services.AddSingleton(sp => new Services.ContentHashIndex(
            config.RootDirectory,
            sp.GetRequiredService<FileSystemService>().Router,
            500000));
        // Passed the same 500000 literal as ContentHashIndex, fixed in code rather than read from
        // the config.
        services.AddSingleton(sp => new Services.PerceptualHashService(config.RootDirectory, 500000));
        // DedupeService combines the content-hash and perceptual-hash indexes with the Router.
        services.AddSingleton(sp => new Services.DedupeService(
            sp.GetRequiredService<Services.ContentHashIndex>(),
            sp.GetRequiredService<Services.PerceptualHashService>(),
            sp.GetRequiredService<FileSystemService>().Router));
        // Dedupe handlers receive the two indexes directly as well as through DedupeService, plus
        // the file, share, cache and encrypted-folder singletons.
        services.AddSingleton(sp => new Handlers.DedupeHandlers(
            sp.GetRequiredService<Services.DedupeService>(),
            sp.GetRequiredService<Services.ContentHashIndex>(),
            sp.GetRequiredService<Services.PerceptualHashService>(),
            sp.GetRequiredService<FileSystemService>(),
            sp.GetRequiredService<ShareService>(),
            sp.GetRequiredService<CacheService>(),
            sp.GetRequiredService<EncryptedFolderService>()));

        // PWA assets + handler
        services.AddSingleton(sp => new Services.PwaAssets(config));
        // PwaHandlers take the FileHandlers singleton along with the PWA assets and the core
        // services.
        services.AddSingleton(sp => new Handlers.PwaHandlers(
            config,
            sp.GetRequiredService<Services.PwaAssets>(),
            sp.GetRequiredService<FileSystemService>(),
            sp.GetRequiredService<UserManager>(),
            sp.GetRequiredService<CacheService>(),
            sp.GetRequiredService<Handlers.FileHandlers>()));

        // Data-safety module.
        services.AddSingleton(sp => new Services.DataSafetyModule(
            config,
            sp.GetRequiredService<FileSystemService>().Router,
            sp.GetRequiredService<Services.FileWatcherService>(),
            sp.GetRequiredService<Services.ContentHashIndex>(),
            sp.GetRequiredService<Services.DocumentIndexService>(),
            sp.GetRequiredService<Services.QuotaService>(),
            sp.GetRequiredService<Services.BackupService>(),
            sp.GetRequiredService<VersionService>(),
            sp.GetRequiredService<ServerEventHub>(),
            sp.GetRequiredService<MemoryPressureService>()));
        // SafetyHandlers take the data-safety module, which was built from the watcher, indexes,
        // quota, backup, version and event hub singletons.
        services.AddSingleton(sp => new Handlers.SafetyHandlers(
            sp.GetRequiredService<Services.DataSafetyModule>(),
            sp.GetRequiredService<MemoryPressureService>()));

        // Identity module.
        services.AddSingleton(sp => new Services.IdentityModule(
            config,
            sp.GetRequiredService<UserManager>(),
            sp.GetRequiredService<PathPermissionService>(),
            sp.GetRequiredService<ServerEventHub>(),
            sp.GetRequiredService<QuotaService>()));

        // S3 module — API keys + gateway + key handlers
        services.AddSingleton(sp => new S3KeyService(
            config.RootDirectory,
            name => sp.GetRequiredService<UserManager>().GetUser(name)));
        // S3Gateway uses the same permission, key, cache and version singletons as the rest of the
        // module.
        services.AddSingleton(sp => new S3Gateway(
            config,
            sp.GetRequiredService<FileSystemService>(),
            sp.GetRequiredService<UserManager>(),
            sp.GetRequiredService<PathPermissionService>(),
            sp.GetRequiredService<S3KeyService>(),
            sp.GetRequiredService<ServerEventHub>(),
            sp.GetRequiredService<CacheService>(),
            sp.GetRequiredService<VersionService>()));
        // S3 key handlers take the key service, UserManager, file system and event hub.
        services.AddSingleton(sp => new S3KeyHandlers(
            config,
            sp.GetRequiredService<S3KeyService>(),
            sp.GetRequiredService<UserManager>(),
            sp.GetRequiredService<FileSystemService>(),
            sp.GetRequiredService<ServerEventHub>()));

        // Immich upload rule-matching.
        services.AddSingleton(sp => new ImmichUploadRules(
            config,
            sp.GetRequiredService<FileSystemService>(),
            sp.GetRequiredService<DataSafetyModule>(),
            sp.GetRequiredService<ServerEventHub>()));

        // Passkeys (WebAuthn).
        services.AddSingleton(sp => new PasskeyStore(config.RootDirectory));
        // PasskeyService receives the PasskeyStore singleton registered just above.
        services.AddSingleton(sp => new PasskeyService(
            config,
            sp.GetRequiredService<UserManager>(),
            sp.GetRequiredService<PasskeyStore>()));
        // Passkey handlers take the config, UserManager and PasskeyService.
        services.AddSingleton(sp => new PasskeyHandlers(
            config,
            sp.GetRequiredService<UserManager>(),
            sp.GetRequiredService<PasskeyService>()));

        // Returns the same collection that was passed in.
        return services;
    }
}
