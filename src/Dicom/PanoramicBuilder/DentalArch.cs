/*
 * Finds the dental arch in a volume and samples it as a curve for CprPanoramicBuilder.
 * BuildAxialProjection picks the slab of axial slices richest in bright voxels and projects it to
 * one MIP image; DetectAutoPoints turns that image into up to 12 control points in voxel
 * coordinates; SampleCurve, also usable with hand-placed points, fits a spline through them in mm
 * and returns evenly spaced samples with normals scaled for voxel steps. Working in mm keeps
 * anisotropic spacing from distorting distances and angles.
 */
namespace EZ_DicomWatch.Dicom.PanoramicBuilder;

/// <summary>牙弓标定点，体素（轴位图像）坐标：X = 列，Y = 行。</summary>
public readonly record struct ArchPoint(double X, double Y);

/// <summary>曲线上一点（体素坐标）及其法向；法向单位为 体素/mm，乘以 mm 偏移即得体素偏移。</summary>
public readonly record struct CurveSample(double X, double Y, double NormalX, double NormalY);

/// <summary>牙齿/骨最亮层块的轴位 MIP（HU），与体数据同一体素网格。</summary>
public sealed class AxialProjection
{
    public int Width { get; init; }
    public int Height { get; init; }
    public float[] Pixels { get; init; } = Array.Empty<float>();
    public float Threshold { get; init; }
    public double SpacingX { get; init; }
    public double SpacingY { get; init; }
    public int SlabStart { get; init; }
    public int SlabEnd { get; init; }
}

/// <summary>牙弓曲线：轴位投影上自动检测，或经标定点的向心 Catmull-Rom 样条，按等弧长采样。</summary>
public static class DentalArch
{
    /// <summary>
    /// 2° per angle bin.
    /// </summary>
    private const int AngleBins = 180;
    /// <summary>
    /// Radius smoothing averages up to 2·3 + 1 = 7 bins, fewer at the ends.
    /// </summary>
    private const int SmoothBins = 3;
    private const int AutoControlPoints = 12;
    private const int SplineSubdivisions = 32;

    public static AxialProjection BuildAxialProjection(VolumeBuilder.VolumeData volume)
    {
        int w = volume.Width, h = volume.Height, d = volume.Depth, plane = w * h;
        var voxels = volume.Voxels;
        var threshold = BrightThreshold(voxels);

        // 每层高于阈值的体素数；取峰值层及其两侧不低于峰值一半的连续层（牙冠/牙槽骨所在层块）
        var score = new int[d];
        Parallel.For(0, d, z =>
        {
            int count = 0;
            for (int i = z * plane, end = i + plane; i < end; i++)
            {
                if (voxels[i] >= threshold)
                {
                    count++;
                }
            }

            score[z] = count;
        });

        int peak = Array.IndexOf(score, score.Max());
        int z0 = peak, z1 = peak;
        // With no bright voxel anywhere, the whole depth is projected.
        if (score[peak] == 0)
        {
            (z0, z1) = (0, d - 1);
        }

        // Example: with a peak count of 5000, a neighbour with 2600 joins the slab while one with
        // 2400 ends it.
        while (z0 > 0 && score[z0 - 1] * 2 >= score[peak])
        {
            z0--;
        }

        while (z1 < d - 1 && score[z1 + 1] * 2 >= score[peak])
        {
            z1++;
        }

        var mip = new float[plane];
        // Starting at float.MinValue lets the first slab slice's values win the max.
        Array.Fill(mip, float.MinValue);
        for (int z = z0; z <= z1; z++)
        {
            for (int i = 0; i < plane; i++)
            {
                mip[i] = Math.Max(mip[i], voxels[z * plane + i]);
            }
        }

        // Spacing index 1 is the column (x) spacing and index 0 the row (y) spacing, as in DICOM
        // PixelSpacing.
        return new AxialProjection
        {
            Width = w,
            Height = h,
            Pixels = mip,
            Threshold = threshold,
            SpacingX = volume.PixelSpacing[1],
            SpacingY = volume.PixelSpacing[0],
            SlabStart = z0,
            SlabEnd = z1
        };
    }

    /// <summary>
    /// 阈值化 → 最大连通区（先膨胀 2 mm 以连接相邻牙齿）→ 以质心为原点按角度分箱取平均半径（mm 空间）；
    /// 最大的空角度段为牙弓后方开口。平滑后按弧长取控制点。未找到时返回空表。
    /// </summary>
    public static IReadOnlyList<ArchPoint> DetectAutoPoints(AxialProjection projection)
    {
        int w = projection.Width, h = projection.Height;
        double sx = projection.SpacingX, sy = projection.SpacingY;
        var img = projection.Pixels;
        var mask = img.Select(v => v >= projection.Threshold).ToArray();
        // Dilation radius is 2 mm in pixels of the finer axis: 0.3 mm spacing gives round(6.67) =
        // 7.
        var pixels = LargestComponent(mask, w, h, Math.Max(1, (int)Math.Round(2.0 / Math.Min(sx, sy))));
        if (pixels.Count < 10)
        {
            return Array.Empty<ArchPoint>();
        }

        // Centroid and all radii are in mm, so anisotropic spacing does not skew the angles.
        double cx = pixels.Average(i => i % w * sx), cy = pixels.Average(i => i / w * sy);
        var radiusSum = new double[AngleBins];
        var weightSum = new double[AngleBins];
        foreach (var i in pixels)
        {
            double dx = i % w * sx - cx, dy = i / w * sy - cy;
            // Atan2 plus π lies in [0, 2π] and is split into 180 bins; the modulo folds exactly 2π
            // back to bin 0. A pixel straight along +x lands in bin 90.
            int bin = (int)((Math.Atan2(dy, dx) + Math.PI) / (2 * Math.PI) * AngleBins) % AngleBins;
            // Every kept pixel is at or above the threshold, so the weight is at least 1 and
            // brighter pixels count more in the mean radius.
            double weight = img[i] - projection.Threshold + 1;
            radiusSum[bin] += Math.Sqrt(dx * dx + dy * dy) * weight;
            weightSum[bin] += weight;
        }

        // 最长的连续空箱段（环形）= 开口；牙弓从其后一箱走到其前一箱
        int gapStart = 0, gapLength = 0;
        // For each start bin, count the run of empty bins forward with wraparound; strict > keeps
        // the first of equally long runs. If no bin is empty, gapLength stays 0 and the arch
        // covers all 180 bins from bin 0.
        for (int b = 0; b < AngleBins; b++)
        {
            int length = 0;
            while (length < AngleBins && weightSum[(b + length) % AngleBins] == 0)
            {
                length++;
            }

            if (length > gapLength)
            {
                (gapStart, gapLength) = (b, length);
            }
        }

        int first = (gapStart + gapLength) % AngleBins, count = AngleBins - gapLength;
        var radii = new double[count];
        for (int k = 0; k < count; k++)
        {
            int b = (first + k) % AngleBins;
            radii[k] = weightSum[b] > 0 ? radiusSum[b] / weightSum[b] : double.NaN;
        }

        FillGaps(radii);
        var polyline = new List<(double X, double Y)>(count);
        for (int k = 0; k < count; k++)
        {
            // Moving average over neighbouring radii, truncated at the ends instead of wrapping,
            // so the two sides of the opening are never mixed.
            int from = Math.Max(0, k - SmoothBins), to = Math.Min(count - 1, k + SmoothBins);
            double r = 0;
            for (int j = from; j <= to; j++)
            {
                r += radii[j];
            }

            r /= to - from + 1;
            // Bin centre angle, the inverse of the binning above, so each point lies on the ray of
            // its bin.
            double angle = ((first + k) % AngleBins + 0.5) / AngleBins * 2 * Math.PI - Math.PI;
            polyline.Add((cx + r * Math.Cos(angle), cy + r * Math.Sin(angle)));
        }

        return ResampleByArcLength(polyline, Math.Min(AutoControlPoints, polyline.Count))
            .Select(p => new ArchPoint(p.X / sx, p.Y / sy))
            .ToList();
    }

    /// <summary>
    /// 过控制点（体素坐标）的向心 Catmull-Rom 样条，在 mm 空间按 step = min(spacing) mm 等弧长采样。
    /// 方向统一为 X 从小到大（患者右 → 左，与全景片观片方向一致）。
    /// </summary>
    public static IReadOnlyList<CurveSample> SampleCurve(IReadOnlyList<ArchPoint> points, double spacingX, double spacingY)
    {
        var p = new List<(double X, double Y)>();
        foreach (var point in points)
        {
            var mm = (X: point.X * spacingX, Y: point.Y * spacingY);
            // Consecutive points closer than 1e-6 mm are dropped so the spline has no zero-length
            // segments.
            if (p.Count == 0 || Distance(p[^1], mm) > 1e-6)
            {
                p.Add(mm);
            }
        }

        if (p.Count < 2)
        {
            return Array.Empty<CurveSample>();
        }

        if (p[0].X > p[^1].X)
        {
            p.Reverse();
        }

        var dense = new List<(double X, double Y)>();
        int n = p.Count;
        for (int i = 0; i < n - 1; i++)
        {
            // End segments lack an outer neighbour, so a phantom point is reflected through the
            // end point, 2·p0 − p1.
            var p0 = i == 0 ? (2 * p[0].X - p[1].X, 2 * p[0].Y - p[1].Y) : p[i - 1];
            var p3 = i == n - 2 ? (2 * p[n - 1].X - p[n - 2].X, 2 * p[n - 1].Y - p[n - 2].Y) : p[i + 2];
            for (int s = 0; s < SplineSubdivisions; s++)
            {
                dense.Add(CatmullRom(p0, p[i], p[i + 1], p3, (double)s / SplineSubdivisions));
            }
        }

        // Each segment contributes u = 0 to 31/32, so the last control point is appended
        // explicitly.
        dense.Add(p[^1]);
        double step = Math.Min(spacingX, spacingY);
        double length = 0;
        for (int i = 1; i < dense.Count; i++)
        {
            length += Distance(dense[i - 1], dense[i]);
        }

        // Example: a 100 mm curve with 0.25 mm step gives floor(400) + 1 = 401 samples, 0.25 mm
        // apart; at least 2 samples are always returned.
        var samples = ResampleByArcLength(dense, Math.Max(2, (int)Math.Floor(length / step) + 1));
        var result = new CurveSample[samples.Count];
        for (int i = 0; i < samples.Count; i++)
        {
            var prev = samples[Math.Max(0, i - 1)];
            var next = samples[Math.Min(samples.Count - 1, i + 1)];
            double tx = next.X - prev.X, ty = next.Y - prev.Y, norm = Math.Sqrt(tx * tx + ty * ty);
            (tx, ty) = norm > 0 ? (tx / norm, ty / norm) : (1, 0);
            // The normal is the unit tangent turned 90°, (−ty, tx), divided per axis by spacing so
            // that mm offset times normal gives voxels: tangent (1, 0) yields (0, 1/spacingY).
            result[i] = new CurveSample(samples[i].X / spacingX, samples[i].Y / spacingY, -ty / spacingX, tx / spacingY);
        }

        return result;
    }

    private static float BrightThreshold(short[] voxels)
    {
        // 牙齿/骨：不低于 300 HU，且为体数据 99.9 百分位的一半
        var histogram = new long[65536];
        foreach (var v in voxels)
        {
            // Offset 32768 maps the short range −32768…32767 to bins 0…65535.
            histogram[v + 32768]++;
        }

        // The loop stops at the first value whose cumulative count reaches 99.9% of voxels.
        // Example: a 99.9th percentile of 2400 HU gives 1200; one of 500 HU gives 250, raised to
        // 300.
        long target = (long)(voxels.Length * 0.999), seen = 0;
        int bin = 0;
        while (bin < histogram.Length - 1 && (seen += histogram[bin]) < target)
        {
            bin++;
        }

        return Math.Max(300f, (bin - 32768) / 2f);
    }

    private static List<int> LargestComponent(bool[] mask, int w, int h, int radius)
    {
        // 可分离的方形膨胀，再按 4 邻域标记；返回原掩膜中落在最大区域内的像素
        var rows = new bool[mask.Length];
        var dilated = new bool[mask.Length];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // The row pass marks a pixel if any mask pixel lies within radius in its row; the
                // column pass over that result completes a (2r+1)-square dilation. Each inner loop
                // stops at the first hit.
                for (int k = Math.Max(0, x - radius); k <= Math.Min(w - 1, x + radius) && !rows[y * w + x]; k++)
                {
                    rows[y * w + x] = mask[y * w + k];
                }
            }
        }

        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                for (int k = Math.Max(0, y - radius); k <= Math.Min(h - 1, y + radius) && !dilated[y * w + x]; k++)
                {
                    dilated[y * w + x] = rows[k * w + x];
                }
            }
        }

        var label = new int[mask.Length];
        var best = new List<int>();
        var queue = new Queue<int>();
        int next = 0;
        // Breadth-first labelling over the dilated mask, but members keeps only originally set
        // pixels, so dilation links teeth without adding area; components are compared by those
        // members, strict > keeping the first of equal size.
        for (int seed = 0; seed < mask.Length; seed++)
        {
            if (!dilated[seed] || label[seed] != 0)
            {
                continue;
            }

            var members = new List<int>();
            label[seed] = ++next;
            queue.Enqueue(seed);
            while (queue.Count > 0)
            {
                int i = queue.Dequeue();
                if (mask[i])
                {
                    members.Add(i);
                }

                int x = i % w, y = i / w;
                foreach (var j in new[] { x > 0 ? i - 1 : -1, x < w - 1 ? i + 1 : -1, y > 0 ? i - w : -1, y < h - 1 ? i + w : -1 })
                {
                    if (j >= 0 && dilated[j] && label[j] == 0)
                    {
                        label[j] = next;
                        queue.Enqueue(j);
                    }
                }
            }

            if (members.Count > best.Count)
            {
                best = members;
            }
        }

        return best;
    }

    private static void FillGaps(double[] values)
    {
        for (int k = 0; k < values.Length; k++)
        {
            if (!double.IsNaN(values[k]))
            {
                continue;
            }

            int a = k - 1, b = k + 1;
            while (b < values.Length && double.IsNaN(values[b]))
            {
                b++;
            }

            // 首尾箱必有值（开口两侧），这里只会是内部空箱：线性插值
            for (int j = k; j < b; j++)
            {
                // Example: value 20 at a = 4 and 26 at b = 7 give 22 and 24 for bins 5 and 6.
                values[j] = values[a] + (values[b] - values[a]) * (j - a) / (b - a);
            }

            k = b;
        }
    }

    /// <summary>
    /// Returns count points evenly spaced by arc length, the first and last on the line's ends.
    /// Example: a 30 mm line with count 4 targets 0, 10, 20 and 30 mm.
    /// </summary>
    private static List<(double X, double Y)> ResampleByArcLength(IReadOnlyList<(double X, double Y)> line, int count)
    {
        var cumulative = new double[line.Count];
        for (int i = 1; i < line.Count; i++)
        {
            cumulative[i] = cumulative[i - 1] + Distance(line[i - 1], line[i]);
        }

        var result = new List<(double X, double Y)>(count);
        int segment = 1;
        for (int k = 0; k < count; k++)
        {
            double target = count == 1 ? 0 : cumulative[^1] * k / (count - 1);
            // Targets only increase, so segment only moves forward and one pass covers all
            // samples.
            while (segment < line.Count - 1 && cumulative[segment] < target)
            {
                segment++;
            }

            if (line.Count == 1)
            {
                result.Add(line[0]);
                continue;
            }

            double span = cumulative[segment] - cumulative[segment - 1];
            double f = span > 0 ? Math.Clamp((target - cumulative[segment - 1]) / span, 0, 1) : 0;
            var a = line[segment - 1];
            var b = line[segment];
            result.Add((a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f));
        }

        return result;
    }

    private static (double X, double Y) CatmullRom((double X, double Y) p0, (double X, double Y) p1, (double X, double Y) p2, (double X, double Y) p3, double u)
    {
        // 向心参数化（alpha = 0.5），Barry-Goldman 金字塔求值
        double t0 = 0;
        // The 1e-6 floor keeps the knot gaps nonzero so the divisions below stay finite.
        double t1 = t0 + Math.Max(Math.Sqrt(Distance(p0, p1)), 1e-6);
        double t2 = t1 + Math.Max(Math.Sqrt(Distance(p1, p2)), 1e-6);
        double t3 = t2 + Math.Max(Math.Sqrt(Distance(p2, p3)), 1e-6);
        // u = 0 maps to t1 and returns p1; u = 1 would return p2.
        double t = t1 + (t2 - t1) * u;
        var a1 = Lerp(p0, p1, (t - t0) / (t1 - t0));
        var a2 = Lerp(p1, p2, (t - t1) / (t2 - t1));
        var a3 = Lerp(p2, p3, (t - t2) / (t3 - t2));
        var b1 = Lerp(a1, a2, (t - t0) / (t2 - t0));
        var b2 = Lerp(a2, a3, (t - t1) / (t3 - t1));
        return Lerp(b1, b2, (t - t1) / (t2 - t1));
    }

    private static (double X, double Y) Lerp((double X, double Y) a, (double X, double Y) b, double f)
        => (a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f);

    private static double Distance((double X, double Y) a, (double X, double Y) b)
        => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}
