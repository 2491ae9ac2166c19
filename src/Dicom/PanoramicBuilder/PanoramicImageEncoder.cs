/*
 * Turns panoramic images and axial projections into output bytes: 8-bit JPEGs and an int16 NumPy
 * .npy file. Both JPEG paths send float pixels through Window, which maps the 1st to 99.5th
 * percentile of finite values linearly onto 0..255, and then through Encode at quality 90.
 * ToArchGuideJpeg turns the gray bytes into RGB and paints the arch curve and 3x3 control points
 * straight into the row-major pixel array before encoding. ToNpyInt16 builds the v1.0 header by
 * hand and rounds each value into the int16 range.
 */
using System.Text;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;

namespace EZ_DicomWatch.Dicom.PanoramicBuilder;

/// <summary>全景图与牙弓标定底图的输出：8 位窗宽窗位 JPEG、int16 .npy。</summary>
public static class PanoramicImageEncoder
{
    private const int JpegQuality = 90;

    public static byte[] ToJpeg(PanoramicImage image)
    {
        // L8 stores one byte per pixel, so the windowed byte array serves directly as the
        // grayscale image.
        using var jpeg = Image.LoadPixelData<L8>(Window(image.Pixels), image.Width, image.Height);
        return Encode(jpeg);
    }

    /// <summary>NumPy .npy v1.0：'&lt;i2'，shape (height, width)，C 顺序，值为 HU。</summary>
    public static byte[] ToNpyInt16(PanoramicImage image)
    {
        // This is a Python dict literal that NumPy parses; Height comes before Width to give a
        // row-major (rows, columns) shape.
        var header = $"{{'descr': '<i2', 'fortran_order': False, 'shape': ({image.Height}, {image.Width}), }}";
        // The 10 fixed bytes (magic, version, length), the header and its closing newline must
        // together fill a multiple of 64 bytes. For a 64-character header, (10 + 64 + 1 + 63) / 64
        // * 64 - 10 = 118, so the header is padded with spaces to 117 characters plus "\n" and the
        // data starts at byte 128.
        int padded = (10 + header.Length + 1 + 63) / 64 * 64 - 10;
        header = header.PadRight(padded - 1) + "\n";

        // The capacity is the exact output size: prefix, padded header and two bytes per pixel.
        using var stream = new MemoryStream(10 + header.Length + image.Pixels.Length * 2);
        using var writer = new BinaryWriter(stream);
        // The .npy magic string, followed by format version 1.0.
        writer.Write(new byte[] { 0x93, (byte)'N', (byte)'U', (byte)'M', (byte)'P', (byte)'Y', 1, 0 });
        // BinaryWriter writes little-endian, which matches the 2-byte little-endian header length
        // that format version 1.0 uses.
        writer.Write((ushort)header.Length);
        writer.Write(Encoding.ASCII.GetBytes(header));
        foreach (var v in image.Pixels)
        {
            // Math.Round rounds halves to even, so 2.5 becomes 2. Values beyond the int16 range
            // are saturated instead of wrapped, and the little-endian output matches '<i2'.
            writer.Write((short)Math.Clamp(Math.Round(v), short.MinValue, short.MaxValue));
        }

        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>轴位投影灰度图，叠加牙弓曲线（黄）与控制点（红，3x3），逐像素绘制。</summary>
    public static byte[] ToArchGuideJpeg(AxialProjection projection, IReadOnlyList<CurveSample> curve, IReadOnlyList<ArchPoint> points)
    {
        int w = projection.Width, h = projection.Height;
        var gray = Window(projection.Pixels);
        var rgb = gray.Select(g => new Rgb24(g, g, g)).ToArray();

        // Rounds to the nearest pixel and skips anything outside the image, so curve and
        // control-point pixels near the border are clipped.
        void Plot(double x, double y, Rgb24 color)
        {
            int px = (int)Math.Round(x), py = (int)Math.Round(y);
            if (px >= 0 && py >= 0 && px < w && py < h)
            {
                rgb[py * w + px] = color;
            }
        }

        // 相邻采样点间距不超过 1 体素；仍按半像素步长连线，避免断点
        for (int i = 1; i < curve.Count; i++)
        {
            double dx = curve[i].X - curve[i - 1].X, dy = curve[i].Y - curve[i - 1].Y;
            // Takes two steps per pixel along the longer axis. For dx = 0.8 and dy = 0.3,
            // ceil(1.6) = 2 steps, plotted at offsets 0, 0.4 and 0.8. Max(1, …) keeps a
            // zero-length segment from dividing by zero.
            int steps = Math.Max(1, (int)Math.Ceiling(Math.Max(Math.Abs(dx), Math.Abs(dy)) * 2));
            for (int s = 0; s <= steps; s++)
            {
                Plot(curve[i - 1].X + dx * s / steps, curve[i - 1].Y + dy * s / steps, new Rgb24(255, 220, 0));
            }
        }

        // Control points are drawn after the curve, so red overwrites yellow where the two
        // overlap.
        foreach (var point in points)
        {
            for (int oy = -1; oy <= 1; oy++)
            {
                for (int ox = -1; ox <= 1; ox++)
                {
                    Plot(point.X + ox, point.Y + oy, new Rgb24(255, 40, 40));
                }
            }
        }

        using var image = Image.LoadPixelData(rgb, w, h);
        return Encode(image);
    }

    private static byte[] Window(float[] values)
    {
        // 自动窗：第 1 到 99.5 百分位线性映射到 0..255
        var sorted = values.Where(float.IsFinite).ToArray();
        Array.Sort(sorted);
        // Percentile indexes are truncated: 10,000 finite values give lo = sorted[100] and hi =
        // sorted[9950]. With no finite values the window falls back to 0..1.
        float lo = sorted.Length > 0 ? sorted[(int)(sorted.Length * 0.01)] : 0;
        float hi = sorted.Length > 0 ? sorted[Math.Min(sorted.Length - 1, (int)(sorted.Length * 0.995))] : 1;
        // A flat image (hi == lo) would divide by zero. Widening the window by one unit maps every
        // value equal to lo to 0.
        if (hi <= lo)
        {
            hi = lo + 1;
        }

        // Values below lo clamp to 0 and values above hi clamp to 255. The output has one byte per
        // input value, in the same order.
        return values.Select(v => (byte)Math.Clamp((v - lo) / (hi - lo) * 255f, 0f, 255f)).ToArray();
    }

    private static byte[] Encode<TPixel>(Image<TPixel> image)
        where TPixel : unmanaged, IPixel<TPixel>
    {
        using var stream = new MemoryStream();
        image.SaveAsJpeg(stream, new JpegEncoder { Quality = JpegQuality });
        return stream.ToArray();
    }
}
