/*
 * Assembles the application's generic host. It binds options from configuration, registers the
 * services as singletons, and adds the hosted services listed in BuildHost, ending with the API.
 * The HTTP and WebSocket API runs in a second WebApplication that ApiHostedService builds at
 * start. That inner app copies selected singletons from the outer container, so both containers
 * hand out the same instances. Options consumers reach settings through RuntimeOptionsProvider,
 * which is registered as the IOptions implementation.
 */
using EZ_DicomWatch.Api;
using EZ_DicomWatch.Configuration;
using EZ_DicomWatch.Data;
using EZ_DicomWatch.Discovery;
using EZ_DicomWatch.Dicom;
using EZ_DicomWatch.Monitoring;
using EZ_DicomWatch.Notifications;
using EZ_DicomWatch.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace EZ_DicomWatch.Hosting;

public static class EzDicomWatchHost
{
    /// <summary>
    /// Registration order here does not affect dependency resolution, because type and factory
    /// singletons are created on first request.
    /// </summary>
    public static IHost BuildHost(string[] args)
    {
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(args);

        // Binds the configuration section named by EzDicomWatchOptions.SectionName as the base
        // options values.
        builder.Services.Configure<EzDicomWatchOptions>(builder.Configuration.GetSection(EzDicomWatchOptions.SectionName));
        builder.Services.AddSingleton<SettingsService>();
        builder.Services.AddSingleton<RuntimeOptionsProvider>();
        // This closed registration is what resolves for IOptions<EzDicomWatchOptions>, ahead of
        // the generic options wrapper that Configure sets up. Anyone asking for IOptions therefore
        // gets the same RuntimeOptionsProvider singleton.
        builder.Services.AddSingleton<Microsoft.Extensions.Options.IOptions<EzDicomWatchOptions>>(
            sp => sp.GetRequiredService<RuntimeOptionsProvider>());
        // Load runs once while the host is being built, not on first request, so an exception from
        // it makes BuildHost throw.
        builder.Services.AddSingleton(CtSoftwareCatalog.Load());
        builder.Services.AddSingleton<RegistryDirectoryScanner>();
        builder.Services.AddSingleton<ConfigFileDirectoryScanner>();
        builder.Services.AddSingleton<DicomFolderScanner>();
        builder.Services.AddSingleton<EffectiveWatchDirectoryProvider>();
        builder.Services.AddSingleton<CtMonitorDirectoryService>();
        builder.Services.AddSingleton<SqliteDatabase>();
        builder.Services.AddSingleton<DicomMetadataExtractor>();
        builder.Services.AddSingleton<DicomWatchFileInspector>();
        builder.Services.AddSingleton<DicomImageRenderer>();
        builder.Services.AddSingleton<WebSocketNotificationService>();
        builder.Services.AddSingleton<WatchDirectoryCoordinator>();
        builder.Services.AddSingleton<WatchDirectoryEventDebouncer>();
        builder.Services.AddSingleton<WatchFileProcessingCoordinator>();
        // The stability window handed to the constructor is read from the effective options once,
        // when the checker is first resolved.
        builder.Services.AddSingleton(sp =>
            new FileStabilityChecker(TimeSpan.FromSeconds(
                sp.GetRequiredService<SettingsService>().GetEffectiveOptions().FileStabilitySeconds)));
        // Constructed by an explicit factory, which also passes IServiceScopeFactory from the
        // container.
        builder.Services.AddSingleton(sp =>
            new StudyArchiveService(
                sp.GetRequiredService<SettingsService>(),
                sp.GetRequiredService<SqliteDatabase>(),
                sp.GetRequiredService<IServiceScopeFactory>(),
                sp.GetRequiredService<WebSocketNotificationService>(),
                sp.GetRequiredService<DicomWatchFileInspector>(),
                sp.GetRequiredService<EffectiveWatchDirectoryProvider>(),
                sp.GetRequiredService<ILogger<StudyArchiveService>>()));
        builder.Services.AddSingleton<InstancePathResolver>();
        builder.Services.AddSingleton<VolumeCacheService>();
        builder.Services.AddSingleton<StudyPhotoExportService>();
        builder.Services.AddSingleton<VolumeConversionBenchmarkService>();
        builder.Services.AddSingleton<MediaInfoListService>();
        builder.Services.AddSingleton<DicomPackageService>();
        builder.Services.AddSingleton<NetworkStatusService>();
        builder.Services.AddSingleton<WatchDirectoryIntegrityService>();
        builder.Services.AddSingleton<WatchEngineResetCoordinator>();
        builder.Services.AddSingleton<DataResetService>();
        builder.Services.AddSingleton<WatchIngestGate>();

        // Hosted services start one after another in this order and stop in reverse.
        // ApiHostedService is added last, so the HTTP server starts after the others and stops
        // first.
        builder.Services.AddHostedService<DicomWatchEngine>();
        builder.Services.AddHostedService<CtDirectoryDiscoveryHostedService>();
        builder.Services.AddHostedService<MdnsAdvertiser>();
        builder.Services.AddHostedService<CbctUdpDiscoveryService>();
        builder.Services.AddHostedService<WebSocketHeartbeatService>();
        builder.Services.AddHostedService<NetworkMonitorService>();
        builder.Services.AddHostedService<ApiHostedService>();

        return builder.Build();
    }

    /// <summary>
    /// Hosts the API as its own WebApplication with a separate container, so its lifetime follows
    /// the outer host's start and stop calls.
    /// </summary>
    private sealed class ApiHostedService : IHostedService
    {
        private readonly SettingsService _settingsService;
        private readonly WebSocketNotificationService _notifications;
        private readonly IServiceProvider _services;
        /// <summary>
        /// Stays null until StartAsync builds it, and StopAsync checks for that, so a stop without
        /// a start does nothing.
        /// </summary>
        private WebApplication? _app;

        public ApiHostedService(
            SettingsService settingsService,
            WebSocketNotificationService notifications,
            IServiceProvider services)
        {
            _settingsService = settingsService;
            _notifications = notifications;
            _services = services;
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            var options = _settingsService.GetEffectiveOptions();
            // Created without arguments, so the command-line args given to BuildHost do not reach
            // this builder.
            var webBuilder = WebApplication.CreateBuilder();
            // Bind address and port are read once here, which fixes the listening endpoint for
            // this WebApplication instance.
            webBuilder.WebHost.UseUrls($"http://{options.BindAddress}:{options.HttpPort}");
            // Each service is registered as an existing instance taken from the outer container,
            // so endpoints share objects and state with the hosted services. The inner container
            // cannot see the outer one, so any service an endpoint needs must be copied here.
            webBuilder.Services.AddSingleton(_services.GetRequiredService<SqliteDatabase>());
            webBuilder.Services.AddSingleton(_services.GetRequiredService<DicomMetadataExtractor>());
            webBuilder.Services.AddSingleton(_services.GetRequiredService<DicomImageRenderer>());
            webBuilder.Services.AddSingleton(_services.GetRequiredService<SettingsService>());
            webBuilder.Services.AddSingleton(_services.GetRequiredService<StudyArchiveService>());
            webBuilder.Services.AddSingleton(_services.GetRequiredService<DicomPackageService>());
            webBuilder.Services.AddSingleton(_services.GetRequiredService<InstancePathResolver>());
            webBuilder.Services.AddSingleton(_services.GetRequiredService<VolumeCacheService>());
            webBuilder.Services.AddSingleton(_services.GetRequiredService<StudyPhotoExportService>());
            webBuilder.Services.AddSingleton(_services.GetRequiredService<VolumeConversionBenchmarkService>());
            webBuilder.Services.AddSingleton(_services.GetRequiredService<MediaInfoListService>());
            webBuilder.Services.AddSingleton(_services.GetRequiredService<NetworkStatusService>());
            webBuilder.Services.AddSingleton(_services.GetRequiredService<WebSocketNotificationService>());
            webBuilder.Services.AddSingleton(_services.GetRequiredService<DataResetService>());
            webBuilder.Services.AddSingleton(_services.GetRequiredService<WatchDirectoryIntegrityService>());
            webBuilder.Services.AddSingleton(_services.GetRequiredService<FileStabilityChecker>());
            webBuilder.Services.AddSingleton(_services.GetRequiredService<CtMonitorDirectoryService>());
            webBuilder.Services.AddSingleton(_services.GetRequiredService<EffectiveWatchDirectoryProvider>());

            _app = webBuilder.Build();
            // Added before the endpoint maps so the WebSocket middleware can accept upgrade
            // requests for /ws/notifications.
            _app.UseWebSockets();

            var networkStatusService = _services.GetRequiredService<NetworkStatusService>();

            _app.MapHealthEndpoint(networkStatusService);
            _app.MapStudyEndpoints();
            _app.MapInstanceEndpoints();
            _app.MapVolumeEndpoints();
            _app.MapSettingsEndpoints();
            _app.MapDirectoryManifestEndpoints();
            _app.MapArchiveEndpoints();
            _app.MapPhotoEndpoints();
            _app.MapMediaInfoEndpoints();
            _app.MapNetworkEndpoints();
            _app.MapAdminEndpoints();
            _app.MapWatchEndpoints();
            _app.MapCtDirectoryEndpoints();

            // WebSocket clients are handled by the same notification service instance that the
            // outer host uses.
            _app.Map("/ws/notifications", _notifications.HandleWebSocketAsync);

            // Returns once the server is listening, so an error while binding the address throws
            // here and fails the host's start.
            await _app.StartAsync(cancellationToken);
            // Runs a network status check right after the server starts listening.
            networkStatusService.CheckNow();
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            if (_app != null)
            {
                await _app.StopAsync(cancellationToken);
                // Instances registered as existing objects are not disposed by the inner
                // container, so the shared singletons remain owned by the outer host.
                await _app.DisposeAsync();
            }
        }
    }
}
