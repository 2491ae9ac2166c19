/*
 * Builds HU Int16 volumes either from a set of DICOM slice files or from a raw binary blob. It
 * then cuts axial, sagittal or coronal planes from them, or serializes them into a length-prefixed
 * package. BuildVolume reads slice positions in parallel, sorts them, optionally keeps every Nth
 * slice, then decodes pixels in parallel into one flat buffer. That buffer is indexed
 * z*Width*Height + y*Width + x, and the extractors and package writer read it with that same
 * layout through VolumeData.
 */
using System.IO;
using FellowOakDicom;

namespace EZ_DicomWatch.Dicom;

/// <summary>
/// Rebuild a volume from an ordered series of DICOM slices.
/// Volumes are kept as HU Int16 buffers.
/// </summary>
public static class VolumeBuilder
{
    /// <summary>
    /// Build a volume from ordered DICOM file paths. Slices are sorted by
    /// ImagePositionPatient Z, falling back to InstanceNumber. Downsampling skips slices
    /// and pixels to keep memory manageable.
    /// </summary>
    public static VolumeData BuildVolume(IReadOnlyList<string> instancePaths, int downsample = 1)
    {
        // Out-of-range factors are pinned rather than rejected, so 0 becomes 1 and 8 becomes 4.
        downsample = Math.Clamp(downsample, 1, 4);

        if (instancePaths.Count == 0)
        {
            throw new InvalidOperationException("No DICOM instances available for volume reconstruction.");
        }

        // Each parallel iteration writes only its own slot i, so no locking is needed.
        var headers = new (string path, double zPos)[instancePaths.Count];
        Parallel.For(0, instancePaths.Count, i =>
        {
            var path = instancePaths[i];
            var file = DicomFile.Open(path, FileReadOption.SkipLargeTags);
            var ds = file.Dataset;
            double[] ippVals = ds.Contains(DicomTag.ImagePositionPatient)
                ? ds.GetValues<double>(DicomTag.ImagePositionPatient)
                : Array.Empty<double>();
            // Without a three-value ImagePositionPatient, the sort key falls back to
            // InstanceNumber, which defaults to 0 when absent.
            double pos = ippVals.Length >= 3 ? ippVals[2] : ds.GetSingleValueOrDefault<int>(DicomTag.InstanceNumber, 0);
            headers[i] = (path, pos);
        });

        // Slices are ordered by ascending position.
        var slices = headers.OrderBy(h => h.zPos).ToList();

        if (downsample > 1)
        {
            // Keeps sorted indices 0, d, 2d, and so on; for example 10 slices with downsample 2
            // leaves indices 0, 2, 4, 6 and 8.
            slices = slices.Where((_, index) => index % downsample == 0).ToList();
        }

        if (slices.Count == 0)
        {
            throw new InvalidOperationException("No DICOM instances available for volume reconstruction.");
        }

        // The first sorted slice supplies the width, height and pixel spacing used for the whole
        // volume.
        var first = DicomFile.Open(slices[0].path, FileReadOption.SkipLargeTags);
        var firstDs = first.Dataset;
        int width = firstDs.GetSingleValueOrDefault<int>(DicomTag.Columns, 0);
        int height = firstDs.GetSingleValueOrDefault<int>(DicomTag.Rows, 0);
        int depth = slices.Count;
        double[] pixelSpacingTag = firstDs.Contains(DicomTag.PixelSpacing)
            ? firstDs.GetValues<double>(DicomTag.PixelSpacing)
            : new double[] { 1.0, 1.0 };
        double sliceThickness;
        if (slices.Count >= 2)
        {
            // Uses the gap between the first two kept slices, so downsampling widens it: z
            // positions 10.0 and 12.5 give 2.5.
            sliceThickness = Math.Abs(slices[1].zPos - slices[0].zPos);
        }
        else
        {
            // With a single slice, SpacingBetweenSlices is used, falling back to the first pixel
            // spacing value.
            sliceThickness = firstDs.GetSingleValueOrDefault<double>(DicomTag.SpacingBetweenSlices, pixelSpacingTag[0]);
        }

        // Integer division drops remainders, for example 512 / 3 gives 170, and Max keeps each
        // dimension at least 1.
        int dsWidth = Math.Max(1, width / downsample);
        int dsHeight = Math.Max(1, height / downsample);
        int dsDepth = depth;
        var voxels = new short[dsWidth * dsHeight * dsDepth];
        int sliceStride = dsWidth * dsHeight;

        Parallel.For(0, dsDepth, z =>
        {
            // This opens the file without SkipLargeTags because the pixel data is needed here.
            var file = DicomFile.Open(slices[z].path);
            var ds = file.Dataset;
            short[] huSlice = DicomPixelReader.ReadHuValues(ds);
            // Each slice's own dimensions are used for source indexing, defaulting to the first
            // slice's values.
            int origW = ds.GetSingleValueOrDefault<int>(DicomTag.Columns, width);
            int origH = ds.GetSingleValueOrDefault<int>(DicomTag.Rows, height);
            int destOffset = z * sliceStride;

            for (int row = 0; row < dsHeight; row++)
            {
                for (int col = 0; col < dsWidth; col++)
                {
                    // Nearest-neighbour sampling takes every downsample-th pixel; with downsample
                    // 4, column 127 reads source column 508. Min keeps the index inside a slice
                    // that is narrower than the first one.
                    int srcCol = Math.Min(col * downsample, origW - 1);
                    int srcRow = Math.Min(row * downsample, origH - 1);
                    int srcIndex = srcRow * origW + srcCol;
                    // Each z writes only its own sliceStride range, so the parallel loop's writes
                    // never overlap.
                    voxels[destOffset + row * dsWidth + col] = huSlice[srcIndex];
                }
            }
        });

        // In-plane spacings are multiplied by downsample to match the skipped pixels. A one-value
        // PixelSpacing tag is reused for both axes.
        return new VolumeData
        {
            Voxels = voxels,
            Width = dsWidth,
            Height = dsHeight,
            Depth = dsDepth,
            PixelSpacing = new[]
            {
                pixelSpacingTag[0] * downsample,
                pixelSpacingTag.Length > 1 ? pixelSpacingTag[1] * downsample : pixelSpacingTag[0] * downsample,
                sliceThickness
            }
        };
    }

    /// <summary>
    /// Build a VolumeData directly from a CBCT preprocessor HU_INT16 .bin blob.
    /// Bypasses DICOM parsing entirely. Throws if the byte length is too short for the dimensions.
    /// </summary>
    public static VolumeData FromHuInt16Bin(byte[] binData, int dimX, int dimY, int dimZ, double pixelSpacingX, double pixelSpacingY, double sliceThickness)
    {
        if (dimX <= 0 || dimY <= 0 || dimZ <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(dimX), "体数据维度无效。");
        }

        // The size is computed in long at 2 bytes per voxel so large dimensions don't overflow.
        // Longer blobs are accepted, and their extra bytes are ignored.
        long expectedBytes = (long)dimX * dimY * dimZ * 2;
        if (binData.Length < expectedBytes)
        {
            throw new InvalidOperationException(
                $"体数据二进制长度不足: 期望 {expectedBytes} 字节，实际 {binData.Length}。");
        }

        int totalVoxels = dimX * dimY * dimZ;
        var voxels = new short[totalVoxels];
        Buffer.BlockCopy(binData, 0, voxels, 0, (int)expectedBytes);

        // Spacing is stored Y first, then X, matching the row-then-column order BuildVolume copies
        // from the PixelSpacing tag. Non-positive values become 1.0, 1.0 and 0.5.
        return new VolumeData
        {
            Voxels = voxels,
            Width = dimX,
            Height = dimY,
            Depth = dimZ,
            PixelSpacing = new[]
            {
                pixelSpacingY > 0 ? pixelSpacingY : 1.0,
                pixelSpacingX > 0 ? pixelSpacingX : 1.0,
                sliceThickness > 0 ? sliceThickness : 0.5
            }
        };
    }

    /// <summary>
    /// Try to build a VolumeData from the preprocessor .bin + metadata. Returns null on mismatch.
    /// </summary>
    public static VolumeData? TryFromVolumeMetadata(byte[] binData, CbctVolumePreprocessor.VolumeMetadata metadata)
    {
        // Any exception from FromHuInt16Bin, including bad dimensions or a short blob, is turned
        // into null.
        try
        {
            return FromHuInt16Bin(
                binData,
                metadata.DimX,
                metadata.DimY,
                metadata.DimZ,
                metadata.PixelSpacingX,
                metadata.PixelSpacingY,
                metadata.SliceThickness);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Extract a 2D MPR slice from the volume as HU Int16 data.
    /// </summary>
    public static MprSlice ExtractMprSlice(VolumeData volume, string plane, int sliceIndex)
    {
        // Any plane other than sagittal or coronal, including unknown names, produces an axial
        // slice.
        plane = plane.ToLowerInvariant();
        return plane switch
        {
            "sagittal" => ExtractSagittal(volume, sliceIndex),
            "coronal" => ExtractCoronal(volume, sliceIndex),
            _ => ExtractAxial(volume, sliceIndex)
        };
    }

    /// <summary>
    /// Build the compact volume package.
    /// Format: [width:int32][height:int32][depth:int32][spacingCount:int32][spacings...][pixelDataLen:int32][pixelData...]
    /// </summary>
    public static byte[] BuildVolumePackage(VolumeData volume)
    {
        // BinaryWriter writes little-endian ints and 8-byte doubles. With three spacings, the
        // header is 12 + 4 + 24 + 4 = 44 bytes before the voxel bytes.
        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms);
        writer.Write(volume.Width);
        writer.Write(volume.Height);
        writer.Write(volume.Depth);
        writer.Write(volume.PixelSpacing.Length);
        foreach (var s in volume.PixelSpacing) writer.Write(s);
        var rawBytes = ToBytes(volume.Voxels);
        writer.Write(rawBytes.Length);
        writer.Write(rawBytes);
        return ms.ToArray();
    }

    private static MprSlice ExtractAxial(VolumeData volume, int sliceIndex)
    {
        // An out-of-range index is pinned to the nearest valid slice instead of throwing.
        sliceIndex = Math.Clamp(sliceIndex, 0, volume.Depth - 1);
        var data = new short[volume.Width * volume.Height];
        Array.Copy(volume.Voxels, sliceIndex * volume.Width * volume.Height, data, 0, data.Length);
        return new MprSlice { Data = data, Width = volume.Width, Height = volume.Height };
    }

    private static MprSlice ExtractSagittal(VolumeData volume, int sliceIndex)
    {
        sliceIndex = Math.Clamp(sliceIndex, 0, volume.Width - 1);
        var data = new short[volume.Height * volume.Depth];
        for (int z = 0; z < volume.Depth; z++)
        {
            for (int y = 0; y < volume.Height; y++)
            {
                // Sagittal fixes x at sliceIndex. Output rows are z and columns are y, which is
                // why Width is the volume Height.
                data[z * volume.Height + y] = volume.Voxels[z * volume.Width * volume.Height + y * volume.Width + sliceIndex];
            }
        }
        return new MprSlice { Data = data, Width = volume.Height, Height = volume.Depth };
    }

    private static MprSlice ExtractCoronal(VolumeData volume, int sliceIndex)
    {
        sliceIndex = Math.Clamp(sliceIndex, 0, volume.Height - 1);
        var data = new short[volume.Width * volume.Depth];
        for (int z = 0; z < volume.Depth; z++)
        {
            for (int x = 0; x < volume.Width; x++)
            {
                // Coronal fixes y at sliceIndex. Output rows are z and columns are x.
                data[z * volume.Width + x] = volume.Voxels[z * volume.Width * volume.Height + sliceIndex * volume.Width + x];
            }
        }
        return new MprSlice { Data = data, Width = volume.Width, Height = volume.Depth };
    }

    private static byte[] ToBytes(short[] values)
    {
        var bytes = new byte[values.Length * 2];
        Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    /// <summary>
    /// Voxels holds Width*Height*Depth HU values in z-major, then row-major order. PixelSpacing
    /// holds row spacing, column spacing and slice spacing.
    /// </summary>
    public sealed class VolumeData
    {
        public int Width { get; init; }
        public int Height { get; init; }
        public int Depth { get; init; }
        public short[] Voxels { get; init; } = Array.Empty<short>();
        public double[] PixelSpacing { get; init; } = new[] { 1.0, 1.0, 1.0 };
    }

    /// <summary>
    /// Data is row-major with Width columns and Height rows.
    /// </summary>
    public sealed class MprSlice
    {
        public int Width { get; init; }
        public int Height { get; init; }
        public short[] Data { get; init; } = Array.Empty<short>();
    }
}
