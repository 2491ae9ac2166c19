// Stand-in for fo-dicom 5 (FellowOakDicom), which no package registry here serves.
// Only the setup calls Program.cs makes; no image manager and no transcoder stand behind them (DicomPixelData decodes
// compressed frames itself, DicomCodecs.cs).
using Microsoft.Extensions.DependencyInjection;

namespace FellowOakDicom
{
    public sealed class DicomSetupBuilder
    {
        private readonly IServiceCollection _services = new ServiceCollection();

        public DicomSetupBuilder RegisterServices(Action<IServiceCollection> register)
        {
            register(_services);
            return this;
        }

        public void Build()
        {
            _services.BuildServiceProvider();
        }
    }

    public static class DicomServiceCollectionExtensions
    {
        public static IServiceCollection AddFellowOakDicom(this IServiceCollection services) => services;

        public static IServiceCollection AddTranscoderManager<T>(this IServiceCollection services)
            where T : class
            => services.AddSingleton<T>();

        public static IServiceCollection AddImageManager<T>(this IServiceCollection services)
            where T : class
            => services.AddSingleton<T>();
    }
}

namespace FellowOakDicom.Imaging
{
    /// <summary>Stand-in: no image rendering lives here; the project renders through ImageSharp itself.</summary>
    public sealed class ImageSharpImageManager
    {
    }
}

namespace FellowOakDicom.Imaging.NativeCodec
{
    /// <summary>Stand-in: no native codecs; DicomPixelData decodes compressed frames through managed packages (DicomCodecs.cs).</summary>
    public sealed class NativeTranscoderManager
    {
    }
}
