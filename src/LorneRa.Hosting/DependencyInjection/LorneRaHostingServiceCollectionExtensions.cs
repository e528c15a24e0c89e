/*
 * Fills a Microsoft dependency injection container with the hosting services, with no UI types
 * involved. AddLorneRaHosting runs three private steps in a fixed order: support logging first,
 * then core discovery, proxy and tunnel services, then shared Cloudflare setup and custom domain
 * services. Most registrations are singletons. Several use factory lambdas that pick a Windows,
 * Linux, macOS or fallback implementation when the service is first resolved. Some interfaces are
 * forwarded to one existing singleton, and tunnel processes are transient and handed out through
 * Func delegates.
 */
using LorneRa.Core.Interfaces.Diagnostics;
using LorneRa.Core.Interfaces.Discovery;
using LorneRa.Core.Interfaces.Refresh;
using LorneRa.Core.Interfaces.Storage;
using LorneRa.Core.Interfaces.Tunnel;
using LorneRa.Core.Infrastructure.Storage;
using LorneRa.Core.Services.Diagnostics;
using LorneRa.Core.Services.Discovery;
using LorneRa.Core.Services.Discovery.Linux;
using LorneRa.Core.Services.Discovery.Windows;
using LorneRa.Core.Services.Host.Tunnel;
using LorneRa.Core.Services.Proxy;
using LorneRa.Core.Services.Refresh;
using LorneRa.Core.Services.Tunnel;
using LorneRa.Hosting.Interfaces.CustomDomains;
using LorneRa.Hosting.Interfaces.Sharing;
using LorneRa.Hosting.Interfaces.Setup;
using LorneRa.Hosting.Services.CustomDomains;
using LorneRa.Hosting.Services.CustomDomains.Cloudflare;
using LorneRa.Hosting.Services.Sharing;
using LorneRa.Hosting.Services.Setup;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Net.Http;

namespace LorneRa.Hosting.DependencyInjection;

/// <summary>
/// 無 UI 依賴的 Hosting 基礎服務登錄點。
/// </summary>
public static class LorneRaHostingServiceCollectionExtensions
{
    /// <summary>
    /// 註冊核心與共享 Hosting 服務路徑。
    /// </summary>
    /// <param name="services">服務集合。</param>
    /// <returns>同一個服務集合。</returns>
    public static IServiceCollection AddLorneRaHosting(this IServiceCollection services)
    {
        // 支援日誌必須先就緒，後續可能丟出的組態錯誤才可被寫入。
        services.AddLorneRaSupportLogging();
        // Resolution is lazy, so cross-step dependencies only need to be registered somewhere
        // before the provider is built. For example, the shared step's credential store needs
        // IAppDataPathProvider from this step. Call order matters only where one service type is
        // registered more than once.
        services.AddLorneRaCoreServices();
        // Adds the Cloudflare setup, credential storage and custom domain provisioning graph on
        // top of the core services.
        services.AddLorneRaSharedServices();
        // Returns the same collection so a host can keep chaining registrations.
        return services;
    }

    /// <summary>
    /// Builds the file-based logging pipeline. ILoggerFactory is added with AddSingleton rather
    /// than a TryAdd variant, so a later ILoggerFactory registration in the same collection would
    /// win for single resolution.
    /// </summary>
    private static IServiceCollection AddLorneRaSupportLogging(this IServiceCollection services)
    {
        // The directory provider is consulted only once, when SupportLogOptions is first built.
        services.AddSingleton<ISupportLogDirectoryProvider, CrossPlatformSupportLogDirectoryProvider>();
        // The options are created lazily and cached, so the log directory is fixed for the life of
        // the provider. They ask for at most 3 files of 1024 × 1024 = 1,048,576 bytes each, which
        // is about 3 MiB of retained logs.
        services.AddSingleton(
            provider => new SupportLogOptions
            {
                DirectoryPath = provider
                    .GetRequiredService<ISupportLogDirectoryProvider>()
                    .GetLogDirectory(),
                MaxFiles = 3,
                MaxFileSizeBytes = 1024L * 1024L,
                MinimumLevel = LogLevel.Information
            });
        // 長駐服務使用有界輪替檔案記錄。
        services.AddSingleton<ILoggerFactory>(provider => LoggerFactory.Create(builder =>
        {
            // This factory-level filter drops Trace and Debug before they reach the file provider.
            // It uses the same Information level as the options above, so changing one without the
            // other leaves a mismatch.
            builder.SetMinimumLevel(LogLevel.Information);
            // The file provider is built inside the factory lambda, so it exists only once
            // ILoggerFactory is first resolved. It reads the cached SupportLogOptions from the
            // container.
            builder.AddProvider(
                new BoundedFileLoggerProvider(provider.GetRequiredService<SupportLogOptions>()));
        }));
        // The open generic maps every ILogger<T> to Logger<T>, which wraps the ILoggerFactory
        // above. Typed loggers resolved later in this method therefore write through the bounded
        // file provider.
        services.AddSingleton(typeof(ILogger<>), typeof(Logger<>));
        return services;
    }

    /// <summary>
    /// Registers discovery, diagnostics, cloudflared binary management, proxy, public link and
    /// tunnel services. Platform checks run inside factory lambdas, not at registration time.
    /// </summary>
    private static IServiceCollection AddLorneRaCoreServices(this IServiceCollection services)
    {
        // Two DNS resolvers sit side by side: the system resolver and a separate comparison
        // resolver behind its own interface.
        services.AddSingleton<IDnsResolver, SystemDnsResolver>();
        services.AddSingleton<IComparisonDnsResolver, CloudflareComparisonDnsResolver>();
        services.AddSingleton<INetworkConnectivityProbe, NetworkConnectivityProbe>();
        services.AddSingleton<IProxySettingsProvider, ProxySettingsProvider>();
        services.AddSingleton<ILoopbackListenerProbe, LoopbackListenerProbe>();
        services.AddSingleton<INetworkConnectivityDiagnosticsService, NetworkConnectivityDiagnosticsService>();
        services.AddSingleton<IProxyDiagnosticsService, ProxyDiagnosticsService>();
        services.AddSingleton<ILoopbackDiagnosticsService, LoopbackDiagnosticsService>();
        services.AddSingleton<IStartupDiagnosticsService, StartupDiagnosticsService>();
        // 跨平台連接埠 owner 偵測分流至 Windows 與 Linux provider。
        services.AddSingleton<IListeningPortProvider>(provider =>
            OperatingSystem.IsWindows()
                ? new WindowsListeningPortProvider(
                    provider.GetRequiredService<
                        ILogger<WindowsListeningPortProvider>>())
                : OperatingSystem.IsLinux()
                    ? new LinuxListeningPortProvider(
                        provider.GetRequiredService<
                            ILogger<LinuxListeningPortProvider>>())
                    : new IpGlobalPropertiesListeningPortProvider());
        // Only Windows gets a real detector; every other OS gets the no-op type. The Windows
        // metadata provider resolves this same singleton.
        services.AddSingleton<IServiceProcessDetector>(provider =>
            OperatingSystem.IsWindows()
                ? new WindowsServiceProcessDetector(
                    provider.GetRequiredService<
                        ILogger<WindowsServiceProcessDetector>>())
                : new NoOpServiceProcessDetector());
        // The branching mirrors the port provider above: Windows, then Linux, then a no-op
        // fallback. Only the Windows branch depends on IServiceProcessDetector.
        services.AddSingleton<IProcessMetadataProvider>(provider =>
            OperatingSystem.IsWindows()
                ? new WindowsProcessMetadataProvider(
                    provider.GetRequiredService<IServiceProcessDetector>(),
                    provider.GetRequiredService<
                        ILogger<WindowsProcessMetadataProvider>>())
                : OperatingSystem.IsLinux()
                    ? new LinuxProcessMetadataProvider(
                        provider.GetRequiredService<
                            ILogger<LinuxProcessMetadataProvider>>())
                    : new NoOpProcessMetadataProvider());
        services.AddSingleton<IListeningPortEnricher, ListeningPortEnricher>();
        // 平台分流集中於 PortScannerFactory；此註冊只解析 IPortScanner 到它。
        services.AddSingleton<IPortScannerFactory, PortScannerFactory>();
        // The factory's Create runs once, on the first IPortScanner resolution. After that the
        // container returns the cached scanner and never calls Create again.
        services.AddSingleton<IPortScanner>(provider =>
            provider.GetRequiredService<IPortScannerFactory>().Create());
        services.AddSingleton<IDiscoveryBudgetPolicy, DiscoveryBudgetPolicy>();
        services.AddSingleton<IHttpProbeTransport, HttpProbeTransport>();
        services.AddSingleton<IHttpProbeFingerprintService, HttpProbeFingerprintService>();
        services.AddSingleton<IHttpProbeService, HttpProbeService>();
        services.AddSingleton<IHttpsFallbackPolicy, HttpsFallbackPolicy>();
        services.AddSingleton<ILocalEndpointProbeService, LocalEndpointProbeService>();
        services.AddSingleton<IApiProbePathPolicy, ApiProbePathPolicy>();
        services.AddSingleton<IApiProbeClassifier, ApiProbeClassifier>();
        services.AddSingleton<IApiDiscoveryService, ApiDiscoveryService>();
        services.AddSingleton<IAppConfidenceScorer, AppConfidenceScorer>();
        services.AddSingleton<IDiscoveryNoisePolicy, DiscoveryNoisePolicy>();
        services.AddSingleton<IPortSafetyPolicy, DefaultPortSafetyPolicy>();
        services.AddSingleton<IAppFilter, AppFilter>();
        services.AddSingleton<IPortPrioritizer, PortPrioritizer>();
        services.AddSingleton<ILocalAppNormalizer, LocalAppNormalizer>();
        // The deduplicator interface is implemented by AppMergeService.
        services.AddSingleton<IDiscoveredAppDeduplicator, AppMergeService>();
        services.AddSingleton<IDiscoveredAppVisibilityPolicy, DiscoveredAppVisibilityPolicy>();
        services.AddSingleton<IAppDataPathProvider, AppDataPathProvider>();
        services.AddSingleton<IPublishedPortHistoryStore, JsonPublishedPortHistoryStore>();
        services.AddSingleton<IPublishedPortHistoryService, PublishedPortHistoryService>();
        services.AddSingleton<IAppDiscoveryService, AppDiscoveryService>();
        services.AddSingleton<IAppRefreshService, AppRefreshService>();
        // TimeProvider.System is registered as an instance, so a later registration of
        // TimeProvider can substitute a controllable clock.
        services.AddSingleton(TimeProvider.System);
        // One HttpClient is shared by every consumer that resolves it, and its 60-second timeout
        // applies to each request, downloads included. HttpClient throws if Timeout is changed
        // after its first request, so this value must be set here.
        services.AddSingleton(_ => new HttpClient { Timeout = TimeSpan.FromSeconds(60) });
        // The cloudflared binary chain starts here: manifest, target resolution, hashing,
        // extraction, download and release lookup. The installer and manager below build on these.
        services.AddSingleton<ICloudflaredBinaryManifest, PinnedCloudflaredBinaryManifest>();
        services.AddSingleton<ICloudflaredTargetResolver, CloudflaredTargetResolver>();
        services.AddSingleton<IFileHashService, Sha256FileHashService>();
        services.AddSingleton<ICloudflaredPackageExtractor, CloudflaredPackageExtractor>();
        services.AddSingleton<ICloudflaredBinaryDownloader, CloudflaredBinaryDownloader>();
        services.AddSingleton<ICloudflaredReleaseClient, GitHubCloudflaredReleaseClient>();
        services.AddSingleton<ITunnelBinaryInstaller, CloudflareTunnelBinaryInstaller>();
        services.AddSingleton<ITunnelBinaryManager, TunnelBinaryManager>();
        services.AddSingleton<ITunnelProcessCleaner, CloudflareTunnelProcessCleaner>();
        services.AddSingleton<IManagedTunnelTokenFilePermissionService, ManagedTunnelTokenFilePermissionService>();
        services.AddSingleton<IManagedTunnelTokenFileService, ManagedTunnelTokenFileService>();
        services.AddSingleton<ITunnelProxyRouteStore, TunnelProxyRouteStore>();
        // A pre-built instance registered this way is not created by the container, so the
        // container does not dispose it.
        services.AddSingleton<IProxyTimeoutPolicy>(ProxyTimeoutPolicy.Default);
        services.AddSingleton<IProxyLogger, SupportProxyLogger>();
        services.AddSingleton<IProxyRequestEnricher, ForwardedHeadersEnricher>();
        services.AddSingleton<IProxyWebSocketRequestEnricher, ForwardedHeadersWebSocketEnricher>();
        services.AddSingleton<IProxyResponseHeaderWriter, ProxyResponseHeaderWriter>();
        services.AddSingleton<IProxyTrafficClassifier, ProxyTrafficClassifier>();
        services.AddSingleton<IProxyLocalResponseWriter, ProxyLocalResponseWriter>();
        services.AddSingleton<ITunnelPasswordPolicy, TunnelPasswordPolicy>();
        services.AddSingleton<ITunnelPasswordAttemptPolicy, TunnelPasswordAttemptPolicy>();
        services.AddSingleton<ITunnelPasswordSessionPolicy, TunnelPasswordSessionPolicy>();
        services.AddSingleton<ITunnelPasswordProtectionService, TunnelPasswordProtectionService>();
        services.AddSingleton<IPublicLinkExpirationPolicyParser, PublicLinkExpirationPolicyParser>();
        services.AddSingleton<IPublicLinkExpirationPolicyService, PublicLinkExpirationPolicyService>();
        services.AddSingleton<IPublicLinkExpirationScheduler, PublicLinkExpirationScheduler>();
        services.AddSingleton<IPublicLinkTrafficStatsService, PublicLinkTrafficStatsService>();
        services.AddSingleton<IPublicLinkReadinessService, PublicLinkReadinessService>();
        // The readiness service and logger are resolved once, when the delegate itself is first
        // resolved. Each call then builds a new monitor that shares those two objects. The
        // container does not track monitors made this way, so their lifetime belongs to the
        // caller.
        services.AddSingleton<Func<IPublicLinkHealthMonitor>>(provider =>
        {
            var readinessService = provider.GetRequiredService<IPublicLinkReadinessService>();
            var logger = provider.GetRequiredService<
                ILogger<PublicLinkHealthMonitor>>();
            return () => new PublicLinkHealthMonitor(readinessService, logger);
        });
        services.AddSingleton<IProxyClientIdentityProvider, ProxyClientIdentityProvider>();
        services.AddSingleton<IProxyPasswordAttemptLimiter, ProxyPasswordAttemptLimiter>();
        services.AddSingleton<IProxyAccessGate, ProxyPasswordAccessGate>();
        services.AddSingleton<IHttpProxyHandler, HttpProxyHandler>();
        services.AddSingleton<IWebSocketProxyHandler, WebSocketProxyHandler>();
        // IWebSocketProxy forwards to the IWebSocketProxyHandler singleton, so both interfaces
        // return the same WebSocketProxyHandler instance.
        services.AddSingleton<IWebSocketProxy>(provider => provider.GetRequiredService<IWebSocketProxyHandler>());
        services.AddSingleton<IPublicUrlReadinessProbe, DnsPublicUrlReadinessProbe>();
        // The explicit constructor call must match TunnelProxyService's parameter order. Any new
        // constructor dependency has to be added here by hand.
        services.AddSingleton<ITunnelProxyService>(provider => new TunnelProxyService(
            provider.GetRequiredService<ITunnelProxyRouteStore>(),
            provider.GetRequiredService<IHttpProxyHandler>(),
            provider.GetRequiredService<IWebSocketProxyHandler>(),
            provider.GetRequiredService<IProxyLogger>(),
            provider.GetRequiredService<IProxyLocalResponseWriter>(),
            provider.GetRequiredService<IProxyAccessGate>(),
            provider.GetRequiredService<ILogger<TunnelProxyService>>(),
            provider.GetRequiredService<IPublicLinkTrafficStatsService>(),
            provider.GetRequiredService<IProxyClientIdentityProvider>()));
        // Each resolution creates a new tunnel process. Disposable transients resolved from the
        // root provider stay tracked until the provider is disposed.
        services.AddTransient<ITunnelProcess, CloudflareTunnelProcess>();
        // The delegate captures the root provider, so each call returns a fresh ITunnelProcess.
        // The delegate itself is a singleton.
        services.AddSingleton<Func<ITunnelProcess>>(provider => () => provider.GetRequiredService<ITunnelProcess>());
        services.AddTransient<IManagedTunnelProcess, CloudflareManagedTunnelProcess>();
        services.AddSingleton<Func<IManagedTunnelProcess>>(provider => () => provider.GetRequiredService<IManagedTunnelProcess>());
        services.AddSingleton<IManagedTunnelService, ManagedTunnelService>();
        services.AddSingleton<ITunnelStartSerializer, TunnelStartSerializer>();
        services.AddSingleton<ITunnelStartFailureClassifier, TunnelStartFailureClassifier>();
        services.AddSingleton<ITunnelRateLimitStore, JsonTunnelRateLimitStore>();
        services.AddSingleton<ITunnelRateLimitService, TunnelRateLimitService>();
        services.AddSingleton<ITunnelService, TunnelService>();
        // IPublicTunnelRuntime is registered twice, each time forwarding to an existing singleton.
        // GetServices returns both, tunnel service first. GetRequiredService returns the last one,
        // the managed tunnel service.
        services.AddSingleton<IPublicTunnelRuntime>(provider => provider.GetRequiredService<ITunnelService>());
        services.AddSingleton<IPublicTunnelRuntime>(provider => provider.GetRequiredService<IManagedTunnelService>());
        services.AddSingleton<ITunnelLifecycleService, TunnelLifecycleService>();
        return services;
    }

    /// <summary>
    /// Registers Cloudflare setup, secure credential storage and custom domain services. These
    /// depend on IAppDataPathProvider from the core step.
    /// </summary>
    private static IServiceCollection AddLorneRaSharedServices(this IServiceCollection services)
    {
        services.AddSingleton<ICloudflareSetupService, CloudflareSetupService>();
        services.AddSingleton<IPublicLinkSessionService, PublicLinkSessionService>();
        services.AddSingleton<ISecureCredentialStorageCommandRunner, SecureCredentialStorageCommandRunner>();
        // The factory chooses the credential store implementation from the app data path provider
        // and the shared command runner.
        services.AddSingleton<ICustomDomainCredentialStore>(provider =>
        {
            var runner = provider.GetRequiredService<ISecureCredentialStorageCommandRunner>();
            return CustomDomainCredentialStoreFactory.Create(
                provider.GetRequiredService<IAppDataPathProvider>(),
                runner);
        });
        // 安全儲存診斷：依宿主 OS 分派至對應的具體型別。
        services.AddSingleton<ISecureCredentialStorageDiagnosticsService>(provider =>
        {
            // The runner is resolved on every platform, but only the Linux and macOS diagnostics
            // use it.
            var runner = provider.GetRequiredService<ISecureCredentialStorageCommandRunner>();
            return OperatingSystem.IsWindows()
                ? new WindowsSecureCredentialStorageDiagnosticsService()
                : OperatingSystem.IsLinux()
                    ? new LinuxSecureCredentialStorageDiagnosticsService(runner)
                    : OperatingSystem.IsMacOS()
                        ? new MacOsSecureCredentialStorageDiagnosticsService(runner)
                        : new UnsupportedSecureCredentialStorageDiagnosticsService();
        });
        services.AddSingleton<ICustomDomainSessionStore, InMemoryCustomDomainSessionStore>();
        services.AddSingleton<ICloudflareApiTransport, CloudflareApiTransport>();
        // The client is constructed by hand with only the transport singleton.
        services.AddSingleton<ICloudflareApiClient>(provider =>
            new CloudflareApiClient(provider.GetRequiredService<ICloudflareApiTransport>()));
        services.AddSingleton<ICloudflareAccountService, CloudflareAccountService>();
        services.AddSingleton<ICloudflareHostnameAvailabilityService, CloudflareHostnameAvailabilityService>();
        // Registering the concrete type as a singleton gives the two interface forwards below one
        // shared instance. Separate type mappings for each interface would create two instances.
        services.AddSingleton<CloudflareCustomDomainProvisioningService>();
        // 以下兩個介面皆解析到同一個具體 Singleton。
        services.AddSingleton<ICloudflareCustomDomainProvisioningService>(provider =>
            provider.GetRequiredService<CloudflareCustomDomainProvisioningService>());
        // Session cleanup goes through the same object that performs provisioning.
        services.AddSingleton<ICustomDomainSessionCleanupService>(provider =>
            provider.GetRequiredService<CloudflareCustomDomainProvisioningService>());
        // The custom domain provider is the Cloudflare implementation.
        services.AddSingleton<ICustomDomainProvider, CloudflareCustomDomainProvider>();
        return services;
    }
}
