/*
 * Renders DICOM pixels as grayscale JPEG bytes. Both public methods obtain a flat array of HU
 * values, one from a single file through DicomPixelReader and one from a plane of a volume built
 * by VolumeBuilder, and hand it to EncodeJpeg, which maps the window to 0–255 and encodes a
 * single-channel JPEG through ImageSharp.
 */
using System.IO;
using FellowOakDicom;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;

namespace EZ_DicomWatch.Dicom;

public sealed class DicomImageRenderer
{
    /// <summary>单张切片按窗宽窗位（参数 → 文件 → 最小/最大值）渲染为灰度 JPEG；MONOCHROME1 反相。</summary>
    public byte[] RenderInstanceToJpeg(string filePath, double? windowCenter, double? windowWidth, int quality)
    {
        var dataset = DicomFile.Open(filePath).Dataset;
        var hu = DicomPixelReader.ReadHuValues(dataset);
        // ??= only fills a value the caller left null, using the first value of the file's tag; if
        // just one of center and width ends up set, EncodeJpeg falls back to min/max.
        windowCenter ??= dataset.Contains(DicomTag.WindowCenter) ? dataset.GetValueOrDefault(DicomTag.WindowCenter, 0, 0.0) : null;
        windowWidth ??= dataset.Contains(DicomTag.WindowWidth) ? dataset.GetValueOrDefault(DicomTag.WindowWidth, 0, 0.0) : null;
        var invert = dataset.GetSingleValueOrDefault(DicomTag.PhotometricInterpretation, string.Empty).Trim() == "MONOCHROME1";

        return EncodeJpeg(
            hu,
            dataset.GetSingleValue<int>(DicomTag.Columns),
            dataset.GetSingleValue<int>(DicomTag.Rows),
            windowCenter,
            windowWidth,
            invert,
            quality);
    }

    /// <summary>由这些切片重建体数据，取指定平面（axial/coronal/sagittal）的一层渲染为 JPEG。</summary>
    public byte[] RenderMprSlice(IReadOnlyList<string> instancePaths, string plane, int sliceIndex, double? windowCenter, double? windowWidth, int quality)
    {
        // The volume is rebuilt from every path on each call; MPR slices take no window from the
        // files and are never inverted.
        var volume = VolumeBuilder.BuildVolume(instancePaths);
        var slice = VolumeBuilder.ExtractMprSlice(volume, plane, sliceIndex);
        return EncodeJpeg(slice.Data, slice.Width, slice.Height, windowCenter, windowWidth, false, quality);
    }

    private static byte[] EncodeJpeg(short[] hu, int width, int height, double? windowCenter, double? windowWidth, bool invert, int quality)
    {
        double low;
        double high;
        if (windowCenter.HasValue && windowWidth.HasValue)
        {
            // Example: center 40, width 400 gives low −160, high 240 and scale 255/400; HU 40 maps
            // to 128, and values outside the window clip to 0 or 255.
            low = windowCenter.Value - windowWidth.Value / 2;
            high = windowCenter.Value + windowWidth.Value / 2;
        }
        else
        {
            low = hu.Min();
            high = hu.Max();
        }

        // Max(…, 1) avoids dividing by zero when the range is flat.
        var scale = 255.0 / Math.Max(high - low, 1);
        var gray = new byte[width * height];
        for (var i = 0; i < gray.Length; i++)
        {
            var value = (byte)Math.Clamp(Math.Round((hu[i] - low) * scale), 0, 255);
            gray[i] = invert ? (byte)(255 - value) : value;
        }

        using var image = Image.LoadPixelData<L8>(gray, width, height);
        using var stream = new MemoryStream();
        image.SaveAsJpeg(stream, new JpegEncoder { Quality = quality, ColorType = JpegColorType.Luminance });
        return stream.ToArray();
    }
}
