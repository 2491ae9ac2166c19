/*
 * Turns a volume and a sampled arch curve into a panoramic HU image. For each curve sample Build
 * lays taps along the sample's normal across the slab, interpolates each tap bilinearly in every
 * axial slice and reduces the taps with Project according to the mode. Columns run in parallel and
 * each writes only its own output column.
 */
namespace EZ_DicomWatch.Dicom.PanoramicBuilder;

/// <summary>全景图（HU）：宽 = 曲线采样数，高 = 层数，第 0 行为头顶侧。</summary>
public sealed class PanoramicImage
{
    public int Width { get; init; }
    public int Height { get; init; }
    public float[] Pixels { get; init; } = Array.Empty<float>();
}

/// <summary>曲面重建（CPR）：沿牙弓曲线每个采样点的法向在 ±SlabHalfThicknessMm 内重采样，逐层按投影方式合成一列。</summary>
public static class CprPanoramicBuilder
{
    public const double SlabHalfThicknessMm = 8.0;
    /// <summary>
    /// Smaller temperatures bring SoftMip closer to a hard maximum, larger ones closer to a plain
    /// mean.
    /// </summary>
    private const double SoftMipTemperatureHu = 100.0;

    public static PanoramicImage Build(VolumeBuilder.VolumeData volume, IReadOnlyList<CurveSample> curve, ProjectionMode mode)
    {
        int w = volume.Width, h = volume.Height, d = volume.Depth, plane = w * h, columns = curve.Count;
        double step = Math.Min(volume.PixelSpacing[0], volume.PixelSpacing[1]); // 法向步长（mm），与曲线弧长步长相同
        // Example: 0.25 mm spacing gives half = 32 and 65 taps spanning ±8 mm; there is always at
        // least one tap on each side.
        int half = Math.Max(1, (int)Math.Ceiling(SlabHalfThicknessMm / step)), taps = 2 * half + 1;
        var weights = new double[taps];
        for (int k = 0; k < taps; k++)
        {
            // OPG：以曲线为中心的高斯加权（sigma = 半厚度 / 2），其他方式等权
            double offsetMm = (k - half) * step, sigma = SlabHalfThicknessMm / 2;
            // With sigma 4 mm, a tap 8 mm off the curve gets weight exp(−2) ≈ 0.14. Only the
            // averaging branch of Project reads these weights.
            weights[k] = mode == ProjectionMode.Opg ? Math.Exp(-0.5 * offsetMm * offsetMm / (sigma * sigma)) : 1;
        }

        var voxels = volume.Voxels;
        var pixels = new float[columns * d];
        Parallel.For(0, columns, i =>
        {
            var sample = curve[i];
            var index = new int[taps];
            var fx = new double[taps];
            var fy = new double[taps];
            var tapWeights = new double[taps];
            int valid = 0;
            // Tap positions depend only on the column, so they are computed once and reused for
            // every z; taps outside the image are dropped and the rest packed to the front.
            for (int k = 0; k < taps; k++)
            {
                double offsetMm = (k - half) * step;
                double x = sample.X + sample.NormalX * offsetMm, y = sample.Y + sample.NormalY * offsetMm;
                if (x < 0 || y < 0 || x > w - 1 || y > h - 1)
                {
                    continue;
                }

                // Clamping the base index to w−2 and h−2 keeps the +1 neighbours inside; at x =
                // w−1 this gives x0 = w−2 and fx = 1, the edge voxel itself.
                int x0 = Math.Max(0, Math.Min((int)x, w - 2)), y0 = Math.Max(0, Math.Min((int)y, h - 2));
                index[valid] = y0 * w + x0;
                fx[valid] = x - x0;
                fy[valid] = y - y0;
                tapWeights[valid++] = weights[k];
            }

            var values = new double[taps];
            // A column whose taps all fall outside the image gets −1000 in every row.
            for (int z = 0; z < d; z++)
            {
                int offset = z * plane;
                for (int k = 0; k < valid; k++)
                {
                    int p = offset + index[k];
                    // For a volume one voxel wide or high the neighbour offset is 0, so
                    // interpolation repeats the same voxel.
                    int right = w > 1 ? 1 : 0, down = h > 1 ? w : 0;
                    double top = voxels[p] + (voxels[p + right] - voxels[p]) * fx[k];
                    double bottom = voxels[p + down] + (voxels[p + down + right] - voxels[p + down]) * fx[k];
                    values[k] = top + (bottom - top) * fy[k];
                }

                // 体数据按 z 升序（IPP z 指向头侧），最上层放第 0 行
                pixels[(d - 1 - z) * columns + i] = valid == 0 ? -1000f : (float)Project(mode, values, tapWeights, valid);
            }
        });

        return new PanoramicImage { Width = columns, Height = d, Pixels = pixels };
    }

    private static double Project(ProjectionMode mode, double[] values, double[] weights, int count)
    {
        var span = values.AsSpan(0, count);
        switch (mode)
        {
            case ProjectionMode.Mip:
                return Max(span);
            case ProjectionMode.Min:
                double min = double.MaxValue;
                foreach (var v in span)
                {
                    min = Math.Min(min, v);
                }

                return min;
            // Subtracting the maximum keeps every exp at most 1, so nothing overflows. Example:
            // values 0 and 100 give 100 + 100·ln((e^−1 + 1)/2) ≈ 62.
            case ProjectionMode.SoftMip:
                // log-sum-exp 软最大值：m + T·ln(mean(exp((v - m) / T)))
                double m = Max(span), sum = 0;
                foreach (var v in span)
                {
                    sum += Math.Exp((v - m) / SoftMipTemperatureHu);
                }

                return m + SoftMipTemperatureHu * Math.Log(sum / count);
            // Weighted mean for Opg and any other mode; total is positive because every weight is
            // positive and Project is only called with at least one tap.
            default:
                double weighted = 0, total = 0;
                for (int k = 0; k < count; k++)
                {
                    weighted += values[k] * weights[k];
                    total += weights[k];
                }

                return weighted / total;
        }
    }

    private static double Max(ReadOnlySpan<double> values)
    {
        double max = double.MinValue;
        foreach (var v in values)
        {
            max = Math.Max(max, v);
        }

        return max;
    }
}
