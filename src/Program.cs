using System;
using EZ_DicomWatch.Services;
using EZ_DicomWatch.Tray;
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
            RandomStartupService.TryHandleDelayedStart(args);

            if (!RandomStartupService.TryAcquireSingleInstance(out var mutex))
                return; // another instance is already running

            using (mutex)
            {
                new DicomSetupBuilder()
                    .RegisterServices(s => s
                        .AddFellowOakDicom()
                        .AddTranscoderManager<NativeTranscoderManager>()
                        .AddImageManager<FellowOakDicom.Imaging.ImageSharpImageManager>())
                    .Build();

                TrayBootstrap.Run(args);
            }
        }
    }
}
