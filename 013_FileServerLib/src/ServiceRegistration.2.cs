/*
 * Wires the file server's services and HTTP handler classes into a Microsoft dependency-injection
 * container, each as a singleton, so every consumer shares one instance per container. Most
 * entries use factory lambdas: the factory runs on first resolution and pulls its dependencies
 * from the provider then. This is why a service may depend on one registered further down, as
 * FileSystemService does on VersionService, TagService and EncryptedFolderService. Configuration
 * values such as the root directory are captured from the config argument and passed straight to
 * constructors. Handlers sit on top of the services, and Immich-compatible handlers also share one
 * ImmichCompatState.
 */
using FileServerLib.Handlers;
using FileServerLib.Handlers.Immich;
using FileServerLib.Models;
using FileServerLib.Services;
using Microsoft.Extensions.DependencyInjection;

namespace FileServerLib;

public static class ServiceRegistration
{
    /// <summary>
    /// Registers everything on the given collection and returns that same collection, so calls can
    /// be chained. Nothing is built here; each instance is created when it is first requested from
    /// the built provider.
    /// </summary>
    public static IServiceCollection AddFileServerServices(this IServiceCollection services, FileServerConfig config)
    {
        // Registers the caller's config object itself, so any type that asks the container for
        // FileServerConfig gets this exact instance, the same one the lambdas below capture.
        services.AddSingleton(config);
        services.AddSingleton(sp => new ShareService(config.RootDirectory));
        // FileSystemService is the hub that many handlers and services below resolve. If one of
        // its four dependencies is changed to require FileSystemService, the container will report
        // a circular dependency when the service is first resolved.
        services.AddSingleton(sp => new FileSystemService(config, sp.GetRequiredService<ShareService>(), sp.GetRequiredService<VersionService>(), sp.GetRequiredService<TagService>(), sp.GetRequiredService<EncryptedFolderService>()));
        services.AddSingleton(sp =>
        {
            // Both store files sit in the .mobile_assets folder under the root directory, and the
            // paths are set before the manager is returned, so every consumer sees a configured
            // instance.
            var um = new UserManager(config.AllowAnonymous);
            um.SetSessionStorePath(Path.Combine(config.RootDirectory, ".mobile_assets", "sessions.json"));
            um.SetUserStorePath(Path.Combine(config.RootDirectory, ".mobile_assets", "users.secure.txt"));
            return um;
        });
        // Type-only registration: the container picks CacheService's constructor and resolves its
        // parameters itself, unlike the explicit factories around it.
        services.AddSingleton<CacheService>();
        services.AddSingleton(sp => new SearchService(sp.GetRequiredService<FileSystemService>()));
        services.AddSingleton(sp => new PreviewService(config.RootDirectory));
        services.AddSingleton(sp => new PublicLinkService(config.RootDirectory));
        // The literal 10 is passed as VersionService's second constructor argument alongside the
        // config.
        services.AddSingleton(sp => new VersionService(config, 10));
        services.AddSingleton(sp => new ArchiveService(config.RootDirectory));
        services.AddSingleton(sp => new TagService(config.RootDirectory));
        services.AddSingleton<RealtimeService>();
        // The watcher receives both the Router exposed by FileSystemService and FileSystemService
        // itself; both come from the same singleton instance.
        services.AddSingleton(sp => new FileWatcherService(
            sp.GetRequiredService<FileSystemService>().Router,
            sp.GetRequiredService<FileSystemService>(),
            sp.GetRequiredService<RealtimeService>()));
        services.AddSingleton(sp => new DocumentIndexService(config.RootDirectory));
        services.AddSingleton(sp => new DocumentViewerService(config.RootDirectory, sp.GetRequiredService<EncryptedFolderService>()));
        services.AddSingleton(sp => new EncryptedFolderService(config.RootDirectory));
        services.AddSingleton(sp => new MobileAssetService(config.RootDirectory, sp.GetRequiredService<FileSystemService>().Router));
        // MemoryPressureService is built from the cache, document index and mobile asset services,
        // and most heavy handlers below take it as a dependency.
        services.AddSingleton(sp => new MemoryPressureService(config, sp.GetRequiredService<CacheService>(), sp.GetRequiredService<DocumentIndexService>(), sp.GetRequiredService<MobileAssetService>()));
        services.AddSingleton<FfmpegService>();

        services.AddSingleton(sp => new AuthHandlers(sp.GetRequiredService<UserManager>(), config));
        // FileHandlers resolves WebhookService, which is registered near the end of this method;
        // lazy resolution makes that order acceptable.
        services.AddSingleton(sp => new FileHandlers(sp.GetRequiredService<FileSystemService>(), sp.GetRequiredService<CacheService>(), sp.GetRequiredService<ShareService>(), sp.GetRequiredService<VersionService>(), sp.GetRequiredService<EncryptedFolderService>(), sp.GetRequiredService<MemoryPressureService>(), sp.GetRequiredService<WebhookService>()));
        services.AddSingleton(sp => new SearchAndPreviewHandlers(sp.GetRequiredService<FileSystemService>(), sp.GetRequiredService<SearchService>(), sp.GetRequiredService<PreviewService>(), sp.GetRequiredService<FfmpegService>(), sp.GetRequiredService<EncryptedFolderService>(), sp.GetRequiredService<MemoryPressureService>()));
        services.AddSingleton(sp => new FfmpegHandlers(sp.GetRequiredService<FfmpegService>(), sp.GetRequiredService<EncryptedFolderService>(), sp.GetRequiredService<UserManager>(), config.RootDirectory, sp.GetRequiredService<MemoryPressureService>()));
        // Bulk operations get the same FileHandlers singleton as the rest of the application
        // rather than a separate copy.
        services.AddSingleton(sp => new BulkOperationHandlers(sp.GetRequiredService<FileSystemService>(), sp.GetRequiredService<CacheService>(), sp.GetRequiredService<PublicLinkService>(), sp.GetRequiredService<FileHandlers>(), sp.GetRequiredService<EncryptedFolderService>(), sp.GetRequiredService<MemoryPressureService>()));
        services.AddSingleton(sp => new PublicLinkHandlers(sp.GetRequiredService<FileSystemService>(), sp.GetRequiredService<PublicLinkService>(), config, sp.GetRequiredService<EncryptedFolderService>()));
        services.AddSingleton(sp => new RecycleBinHandlers(sp.GetRequiredService<FileSystemService>(), config));
        services.AddSingleton(sp => new CacheHandlers(sp.GetRequiredService<CacheService>()));
        services.AddSingleton(sp => new DiffHandlers(sp.GetRequiredService<VersionService>(), sp.GetRequiredService<FileSystemService>(), sp.GetRequiredService<EncryptedFolderService>()));
        services.AddSingleton(sp => new ArchiveHandlers(sp.GetRequiredService<ArchiveService>(), sp.GetRequiredService<FileSystemService>(), sp.GetRequiredService<UserManager>(), sp.GetRequiredService<CacheService>(), sp.GetRequiredService<MemoryPressureService>()));
        services.AddSingleton(sp => new TagHandlers(sp.GetRequiredService<TagService>(), sp.GetRequiredService<FileSystemService>(), sp.GetRequiredService<UserManager>()));
        services.AddSingleton(sp => new RealtimeHandlers(sp.GetRequiredService<RealtimeService>(), sp.GetRequiredService<FileSystemService>(), sp.GetRequiredService<UserManager>()));
        services.AddSingleton(sp => new FullTextSearchHandlers(sp.GetRequiredService<DocumentIndexService>(), sp.GetRequiredService<FileSystemService>(), sp.GetRequiredService<UserManager>()));
        services.AddSingleton(sp => new DocumentViewerHandlers(sp.GetRequiredService<DocumentViewerService>(), sp.GetRequiredService<UserManager>()));
        services.AddSingleton(sp => new EncryptedFolderHandlers(sp.GetRequiredService<EncryptedFolderService>(), sp.GetRequiredService<FileSystemService>(), sp.GetRequiredService<CacheService>(), sp.GetRequiredService<UserManager>(), sp.GetRequiredService<MemoryPressureService>()));
        // ── Immich Server-Compatible API ──
        services.AddSingleton(sp =>
        {
            // The static pepper is set as a side effect of building the shared Immich state, and
            // it is set before the state is returned. It therefore runs only when
            // ImmichCompatState is first resolved, which happens when one of the six handlers that
            // take that state is constructed.
            UserManager.SetEncryptionPepper(config.MobileBackupEncryptionPepper);
            // Negative megabyte settings are clamped to 0, and the 1024L factors keep the product
            // in 64-bit arithmetic. For example, 512 gives 536870912 bytes, 4096 gives 4294967296
            // bytes without int overflow, and -5 gives 0.
            return new ImmichCompatState { SnapshotMemoryBudgetOverrideBytes = Math.Max(0, config.ImmichSnapshotMemoryBudgetMb) * 1024L * 1024L };
        });
        services.AddSingleton(sp => new ImmichAssetsHandlers(sp.GetRequiredService<MobileAssetService>(), sp.GetRequiredService<UserManager>(), config.RootDirectory, sp.GetRequiredService<FileSystemService>().Router, sp.GetRequiredService<FfmpegService>(), sp.GetRequiredService<MemoryPressureService>(), sp.GetRequiredService<TagService>(), sp.GetRequiredService<ImmichCompatState>()));
        services.AddSingleton(sp => new ImmichAlbumsHandlers(sp.GetRequiredService<MobileAssetService>(), sp.GetRequiredService<UserManager>(), config.RootDirectory, sp.GetRequiredService<FileSystemService>().Router, sp.GetRequiredService<FfmpegService>(), sp.GetRequiredService<MemoryPressureService>(), sp.GetRequiredService<TagService>(), sp.GetRequiredService<ImmichCompatState>()));
        services.AddSingleton(sp => new ImmichSearchHandlers(sp.GetRequiredService<MobileAssetService>(), sp.GetRequiredService<UserManager>(), config.RootDirectory, sp.GetRequiredService<FileSystemService>().Router, sp.GetRequiredService<FfmpegService>(), sp.GetRequiredService<MemoryPressureService>(), sp.GetRequiredService<TagService>(), sp.GetRequiredService<ImmichCompatState>()));
        // The shared-links handler receives the same ImmichAssetsHandlers singleton that serves
        // asset requests, in addition to the common Immich dependency list.
        services.AddSingleton(sp => new ImmichSharedLinksHandlers(sp.GetRequiredService<MobileAssetService>(), sp.GetRequiredService<UserManager>(), config.RootDirectory, sp.GetRequiredService<FileSystemService>().Router, sp.GetRequiredService<FfmpegService>(), sp.GetRequiredService<MemoryPressureService>(), sp.GetRequiredService<TagService>(), sp.GetRequiredService<ImmichCompatState>(), sp.GetRequiredService<ImmichAssetsHandlers>()));
        services.AddSingleton(sp => new ImmichSyncHandlers(sp.GetRequiredService<MobileAssetService>(), sp.GetRequiredService<UserManager>(), config.RootDirectory, sp.GetRequiredService<FileSystemService>().Router, sp.GetRequiredService<FfmpegService>(), sp.GetRequiredService<MemoryPressureService>(), sp.GetRequiredService<TagService>(), sp.GetRequiredService<ImmichCompatState>()));
        services.AddSingleton(sp => new ImmichActivityHandlers(sp.GetRequiredService<MobileAssetService>(), sp.GetRequiredService<UserManager>(), config.RootDirectory, sp.GetRequiredService<FileSystemService>().Router, sp.GetRequiredService<FfmpegService>(), sp.GetRequiredService<MemoryPressureService>(), sp.GetRequiredService<TagService>(), sp.GetRequiredService<ImmichCompatState>()));
        // The server-info handler takes only the asset service, user manager, root and Router,
        // without ImmichCompatState, so resolving it does not trigger the pepper setup above.
        services.AddSingleton(sp => new ImmichServerInfoHandlers(sp.GetRequiredService<MobileAssetService>(), sp.GetRequiredService<UserManager>(), config.RootDirectory, sp.GetRequiredService<FileSystemService>().Router));
        services.AddSingleton(sp => new ImmichAuthHandlers(sp.GetRequiredService<UserManager>()));
        services.AddSingleton(sp => new ImmichUsersHandlers(sp.GetRequiredService<UserManager>()));
        // The services and handlers from here on follow a service-then-handler pairing: each
        // handler is given the singleton service registered just before it.
        services.AddSingleton(sp => new SmartCollectionService(config.RootDirectory, sp.GetRequiredService<FileSystemService>()));
        services.AddSingleton(sp => new CollectionHandlers(sp.GetRequiredService<SmartCollectionService>()));
        services.AddSingleton(sp => new RetentionService(config, sp.GetRequiredService<FileSystemService>(), sp.GetRequiredService<PublicLinkService>()));
        services.AddSingleton(sp => new RetentionHandlers(sp.GetRequiredService<RetentionService>()));
        services.AddSingleton(sp => new PathPermissionService(config.RootDirectory));
        services.AddSingleton(sp => new RbacHandlers(sp.GetRequiredService<PathPermissionService>()));
        services.AddSingleton(sp => new WebhookService(config.RootDirectory));
        services.AddSingleton(sp => new WebhookHandlers(sp.GetRequiredService<WebhookService>()));
        services.AddSingleton(sp => new BackupService(config, sp.GetRequiredService<FileSystemService>().Router));
        services.AddSingleton(sp => new BackupHandlers(sp.GetRequiredService<BackupService>(), sp.GetRequiredService<MemoryPressureService>()));
        // TaskHandlers receives the raw root directory string plus the user manager rather than a
        // dedicated service.
        services.AddSingleton(sp => new TaskHandlers(config.RootDirectory, sp.GetRequiredService<UserManager>()));

        // Returning the same collection lets a host write
        // services.AddFileServerServices(config).AddSomething().
        return services;
    }
}
