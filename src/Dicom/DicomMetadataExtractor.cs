/*
 * Reads DICOM headers into DicomMetadata and builds a JSON dump of a dataset on demand.
 * ExtractAsync runs the synchronous Extract on the thread pool; Extract opens the file without
 * large tags, requires the three UIDs and copies trimmed text and numbers into the result, keeping
 * the dataset. DicomMetadata.MetadataJson later hands that dataset to BuildMetadataJson, which
 * walks it recursively through WriteDataset.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using FellowOakDicom;

namespace EZ_DicomWatch.Dicom;

public sealed class DicomMetadataExtractor
{
    /// <summary>
    /// Binary value representations; elements with these VRs are left out of the JSON.
    /// </summary>
    private static readonly HashSet<string> BulkValueRepresentations = new(StringComparer.Ordinal)
    {
        "OB", "OD", "OF", "OL", "OV", "OW", "UN"
    };

    private static readonly JsonWriterOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
    };

    /// <summary>读取文件头（跳过大标签）；非 DICOM 或缺少 Study/Series/SOP UID 时返回 null，读文件失败（占用/写入中）时抛出。</summary>
    public Task<DicomMetadata?> ExtractAsync(string filePath, CancellationToken cancellationToken = default)
    {
        // The token only prevents the work from starting; a read already running is not
        // interrupted.
        return Task.Run(() => Extract(filePath), cancellationToken);
    }

    private static DicomMetadata? Extract(string filePath)
    {
        DicomDataset ds;
        try
        {
            ds = DicomFile.Open(filePath, FileReadOption.SkipLargeTags).Dataset;
        }
        catch (DicomFileException ex) when (ex.InnerException is not IOException)
        {
            return null;
        }

        var studyUid = GetText(ds, DicomTag.StudyInstanceUID);
        var seriesUid = GetText(ds, DicomTag.SeriesInstanceUID);
        var sopUid = GetText(ds, DicomTag.SOPInstanceUID);
        if (studyUid.Length == 0 || seriesUid.Length == 0 || sopUid.Length == 0)
        {
            return null;
        }

        // Text fields are trimmed and empty when absent; geometry strings become null when empty;
        // numbers default to 0, BitsAllocated to 16; SliceLocation is parsed with invariant
        // culture and is null when absent or unparsable.
        return new DicomMetadata
        {
            StudyInstanceUid = studyUid,
            SeriesInstanceUid = seriesUid,
            SopInstanceUid = sopUid,
            PatientId = GetText(ds, DicomTag.PatientID),
            PatientName = GetText(ds, DicomTag.PatientName),
            StudyDate = GetText(ds, DicomTag.StudyDate),
            Modality = GetText(ds, DicomTag.Modality),
            InstanceNumber = ds.GetSingleValueOrDefault(DicomTag.InstanceNumber, 0),
            ImagePositionPatient = GetOptionalText(ds, DicomTag.ImagePositionPatient),
            ImageOrientationPatient = GetOptionalText(ds, DicomTag.ImageOrientationPatient),
            PixelSpacing = GetOptionalText(ds, DicomTag.PixelSpacing),
            Rows = ds.GetSingleValueOrDefault(DicomTag.Rows, 0),
            Columns = ds.GetSingleValueOrDefault(DicomTag.Columns, 0),
            BitsAllocated = ds.GetSingleValueOrDefault(DicomTag.BitsAllocated, 16),
            SliceLocation = double.TryParse(GetText(ds, DicomTag.SliceLocation), NumberStyles.Float, CultureInfo.InvariantCulture, out var sliceLocation)
                ? sliceLocation
                : null,
            Dataset = ds
        };
    }

    private static string GetText(DicomDataset ds, DicomTag tag)
    {
        // A failed read or a null value becomes empty, so callers test Length rather than null.
        return ds.TryGetString(tag, out var value) && value != null ? value.Trim() : string.Empty;
    }

    private static string? GetOptionalText(DicomDataset ds, DicomTag tag)
    {
        var value = GetText(ds, tag);
        return value.Length == 0 ? null : value;
    }

    /// <summary>头信息 JSON：关键字（无关键字时为 "(gggg,eeee)"）→ 字符串值，序列为对象数组，像素及其他大块二进制不输出。</summary>
    internal static string BuildMetadataJson(DicomDataset ds)
    {
        using var stream = new MemoryStream();
        // The writer is disposed in its own block so it flushes into the stream before ToArray
        // reads it; reading inside the block could miss buffered output.
        using (var writer = new Utf8JsonWriter(stream, JsonOptions))
        {
            WriteDataset(writer, ds);
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static void WriteDataset(Utf8JsonWriter writer, DicomDataset ds)
    {
        writer.WriteStartObject();
        foreach (var item in ds)
        {
            var keyword = item.Tag.DictionaryEntry.Keyword;
            var key = string.IsNullOrEmpty(keyword) ? item.Tag.ToString() : keyword;
            switch (item)
            {
                // Sequences become arrays with one object per item, recursing to any depth.
                case DicomSequence sequence:
                    writer.WriteStartArray(key);
                    foreach (var child in sequence.Items)
                    {
                        WriteDataset(writer, child);
                    }

                    writer.WriteEndArray();
                    break;
                // Pixel data and bulk-VR elements fall through the switch and are skipped, as is
                // any item that is neither a sequence nor an element; a value that cannot be read
                // as a string is written empty.
                case DicomElement when item.Tag != DicomTag.PixelData
                                       && !BulkValueRepresentations.Contains(item.ValueRepresentation.Code):
                    writer.WriteString(key, ds.TryGetString(item.Tag, out var value) ? value : string.Empty);
                    break;
            }
        }

        writer.WriteEndObject();
    }
}

public sealed class DicomMetadata
{
    /// <summary>
    /// Cache for MetadataJson, filled on first access.
    /// </summary>
    private string? _metadataJson;

    public string StudyInstanceUid { get; init; } = string.Empty;
    public string SeriesInstanceUid { get; init; } = string.Empty;
    public string SopInstanceUid { get; init; } = string.Empty;
    public string PatientId { get; init; } = string.Empty;
    public string PatientName { get; init; } = string.Empty;
    public string StudyDate { get; init; } = string.Empty;
    public string Modality { get; init; } = string.Empty;
    public int InstanceNumber { get; init; }
    public string? ImagePositionPatient { get; init; }
    public string? ImageOrientationPatient { get; init; }
    public string? PixelSpacing { get; init; }
    public int Rows { get; init; }
    public int Columns { get; init; }
    public int BitsAllocated { get; init; }
    public double? SliceLocation { get; init; }
    internal DicomDataset Dataset { get; init; } = null!;

    /// <summary>头信息 JSON，按需生成（入库用不到）。</summary>
    public string MetadataJson => _metadataJson ??= DicomMetadataExtractor.BuildMetadataJson(Dataset);
}
