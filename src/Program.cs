using System;
using EZ_DicomWatch.Services;
#if WINDOWS
using EZ_DicomWatch.Tray;
#else
using EZ_DicomWatch.Data;
using EZ_DicomWatch.Hosting;
using EZ_DicomWatch.Monitoring;
#endif
using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.Imaging.NativeCodec;

namespace EZ_DicomWatch
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
#if WINDOWS
            RandomStartupService.TryHandleDelayedStart(args);

            if (!RandomStartupService.TryAcquireSingleInstance(out var mutex))
                return; // another instance is already running

            using (mutex)
#endif
            {
                new DicomSetupBuilder()
                    .RegisterServices(s => s
                        .AddFellowOakDicom()
                        .AddTranscoderManager<NativeTranscoderManager>()
                        .AddImageManager<ImageSharpImageManager>())
                    .Build();

#if WINDOWS
                TrayBootstrap.Run(args);
#else
                RunWithoutTray(args);
#endif
            }
        }

#if !WINDOWS
        /// <summary>非 Windows：与 TrayBootstrap 相同的无界面启动步骤，Ctrl+C / SIGTERM 退出。</summary>
        private static void RunWithoutTray(string[] args)
        {
            using var host = EzDicomWatchHost.BuildHost(args);
            host.StartAsync().GetAwaiter().GetResult();
            host.Services.GetRequiredService<CtMonitorDirectoryService>().DisableUnsafeMonitorRootsAsync().GetAwaiter().GetResult();
            var watchDirs = host.Services.GetRequiredService<EffectiveWatchDirectoryProvider>().GetEffectiveWatchDirectories();
            host.Services.GetRequiredService<WatchIngestGate>()
                .CompleteStartupAsync(host.Services.GetRequiredService<SqliteDatabase>(), watchDirs).GetAwaiter().GetResult();
            host.WaitForShutdown();
        }
#endif
    }
}
