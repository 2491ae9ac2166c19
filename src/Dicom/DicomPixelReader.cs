/*
 * Converts the first frame's stored samples to HU shorts, supporting 8- and 16-bit allocation and
 * throwing InvalidOperationException when pixel data is absent or the bit depth is unsupported.
 */
using FellowOakDicom;
using FellowOakDicom.Imaging;

namespace EZ_DicomWatch.Dicom;

public static class DicomPixelReader
{
    /// <summary>第一帧的 HU 值：存储值（按 BitsStored 截取，按 PixelRepresentation 取符号）× RescaleSlope + RescaleIntercept。</summary>
    public static short[] ReadHuValues(DicomDataset dataset)
    {
        if (!dataset.Contains(DicomTag.PixelData))
        {
            throw new InvalidOperationException("DICOM 文件缺少像素数据 (PixelData)。");
        }

        var pixelData = DicomPixelData.Create(dataset);
        var bytesPerSample = pixelData.BitsAllocated / 8;
        if (bytesPerSample is not (1 or 2))
        {
            throw new InvalidOperationException($"不支持的像素位深: BitsAllocated={pixelData.BitsAllocated}。");
        }

        var count = pixelData.Width * pixelData.Height;
        var frame = pixelData.GetFrame(0).Data;

        var bitsStored = pixelData.BitsStored > 0 ? pixelData.BitsStored : pixelData.BitsAllocated;
        var mask = (1 << bitsStored) - 1;
        var signBit = 1 << (bitsStored - 1);
        var signed = pixelData.PixelRepresentation == PixelRepresentation.Signed;
        var slope = dataset.GetSingleValueOrDefault(DicomTag.RescaleSlope, 1.0);
        var intercept = dataset.GetSingleValueOrDefault(DicomTag.RescaleIntercept, 0.0);

        var hu = new short[count];
        for (var i = 0; i < count; i++)
        {
            // Two-byte samples are combined low byte first. Example: 12 bits stored and signed,
            // raw 0xFFF: mask 0xFFF, sign bit set, so raw becomes 4095 − 4096 = −1.
            var raw = (bytesPerSample == 1 ? frame[i] : frame[2 * i] | (frame[2 * i + 1] << 8)) & mask;
            if (signed && (raw & signBit) != 0)
            {
                raw -= mask + 1;
            }

            // Rounded, then clamped to the short range so large slopes cannot wrap: raw 2000 with
            // slope 1 and intercept −1024 gives 976.
            hu[i] = (short)Math.Clamp(Math.Round(raw * slope + intercept), short.MinValue, short.MaxValue);
        }

        return hu;
    }
}
