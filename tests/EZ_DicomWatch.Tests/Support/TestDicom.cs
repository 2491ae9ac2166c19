// Writes small DICOM Part 10 files byte by byte for tests (explicit or implicit VR little endian, optional
// undefined-length sequence, optional encapsulated pixel data: RLE Lossless coded here, 8-bit JPEG Baseline through
// Sdcb.SimdCodecs.Jpeg, any other syntax holding the raw bytes). Independent of FellowOakDicom on purpose.
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Sdcb.SimdCodecs.Jpeg;

namespace EZ_DicomWatch.Tests.Support;

/// <summary>
/// Describes one DICOM image for Build. The defaults give a 16x16 signed 16-bit MONOCHROME2 CT
/// image with 0.5 spacing. Each new instance draws its own study, series and SOP instance uids, so
/// two specs share a study only if the uid is copied.
/// </summary>
public sealed class ImageSpec
{
    public string PatientId { get; set; } = "P001";
    public string PatientName { get; set; } = "TEST^PATIENT";
    public string StudyDate { get; set; } = "20261201";
    public string Modality { get; set; } = "CT";
    public string StudyInstanceUid { get; set; } = TestDicom.NewUid();
    public string SeriesInstanceUid { get; set; } = TestDicom.NewUid();
    public string SopInstanceUid { get; set; } = TestDicom.NewUid();
    public int InstanceNumber { get; set; } = 1;
    /// <summary>
    /// When null, Build places the image at z = InstanceNumber × SliceThickness.
    /// </summary>
    public double[]? ImagePositionPatient { get; set; }
    public double[] ImageOrientationPatient { get; set; } = [1, 0, 0, 0, 1, 0];
    public double[] PixelSpacing { get; set; } = [0.5, 0.5];
    public double SliceThickness { get; set; } = 0.5;
    public int Rows { get; set; } = 16;
    public int Columns { get; set; } = 16;
    public int BitsAllocated { get; set; } = 16;
    public bool Signed { get; set; } = true;
    public double RescaleSlope { get; set; } = 1;
    public double RescaleIntercept { get; set; } = 0;
    public double? WindowCenter { get; set; }
    public double? WindowWidth { get; set; }
    public string PhotometricInterpretation { get; set; } = "MONOCHROME2";
    /// <summary>
    /// When null, Build writes an all-zero image. Otherwise it must hold exactly Rows × Columns
    /// values, row by row.
    /// </summary>
    public short[]? Pixels { get; set; }
    public bool ExplicitVr { get; set; } = true;
    /// <summary>
    /// When set, pixel data is written encapsulated under this transfer syntax, and ExplicitVr is
    /// ignored.
    /// </summary>
    public string? EncapsulatedTransferSyntax { get; set; }
    public bool WithSequence { get; set; }

    /// <summary>
    /// Shallow copy: array properties such as Pixels and PixelSpacing stay shared with the
    /// original.
    /// </summary>
    internal ImageSpec Copy() => (ImageSpec)MemberwiseClone();
}

/// <summary>
/// Builds Part 10 files: a 128-byte preamble, the magic, an explicit-VR meta group with its group
/// length, then the dataset in ascending tag order, with pixel data last.
/// </summary>
public static class TestDicom
{
    private const string ImplementationClassUid = "2.25.329800735698586629295641978511506172918";

    /// <summary>
    /// 128 random bits written in decimal under the 2.25 root, so each call gives a new uid.
    /// </summary>
    public static string NewUid() =>
        "2.25." + new BigInteger(RandomNumberGenerator.GetBytes(16), isUnsigned: true).ToString(CultureInfo.InvariantCulture);

    public static byte[] Build(ImageSpec spec)
    {
        if (spec.BitsAllocated is not (8 or 16))
        {
            throw new ArgumentException("BitsAllocated must be 8 or 16.", nameof(spec));
        }
        var pixels = spec.Pixels ?? new short[spec.Rows * spec.Columns];
        if (pixels.Length != spec.Rows * spec.Columns)
        {
            throw new ArgumentException($"Pixels holds {pixels.Length} values, Rows*Columns is {spec.Rows * spec.Columns}.", nameof(spec));
        }
        // Without encapsulation, the syntax is explicit or implicit VR little endian, following
        // ExplicitVr.
        string syntax = spec.EncapsulatedTransferSyntax ?? (spec.ExplicitVr ? "1.2.840.10008.1.2.1" : "1.2.840.10008.1.2");
        // Encapsulated syntaxes always use explicit VR, whatever ExplicitVr says.
        bool explicitVr = spec.EncapsulatedTransferSyntax is not null || spec.ExplicitVr;
        // The SOP class follows the modality. Any modality not listed, such as PX, falls back to
        // the last class.
        string sopClass = spec.Modality switch
        {
            "CT" => "1.2.840.10008.5.1.4.1.1.2",
            "CR" => "1.2.840.10008.5.1.4.1.1.1",
            "DX" => "1.2.840.10008.5.1.4.1.1.1.1",
            _ => "1.2.840.10008.5.1.4.1.1.7"
        };

        // The meta group is always explicit VR. Its length is counted separately so that the
        // group-length element can be written before it.
        var meta = new MemoryStream();
        Element(meta, true, 0x00020001, "OB", [0, 1]);
        Element(meta, true, 0x00020002, "UI", Text(sopClass, "UI"));
        Element(meta, true, 0x00020003, "UI", Text(spec.SopInstanceUid, "UI"));
        Element(meta, true, 0x00020010, "UI", Text(syntax, "UI"));
        Element(meta, true, 0x00020012, "UI", Text(ImplementationClassUid, "UI"));

        var ds = new MemoryStream();
        // Local helpers that encode text through Text, padding it to even length, and US values as
        // two little-endian bytes. Both follow the dataset's VR mode.
        void Put(uint tag, string vr, string value) => Element(ds, explicitVr, tag, vr, Text(value, vr));
        void PutUs(uint tag, int value) => Element(ds, explicitVr, tag, "US", BitConverter.GetBytes((ushort)value));

        var position = spec.ImagePositionPatient ?? [0, 0, spec.InstanceNumber * spec.SliceThickness];
        // A specific character set is declared only when the patient name or id holds non-ASCII
        // text. Text always writes UTF-8 bytes.
        if (!Ascii.IsValid(spec.PatientName + spec.PatientId))
        {
            Put(0x00080005, "CS", "ISO_IR 192");
        }
        Put(0x00080016, "UI", sopClass);
        Put(0x00080018, "UI", spec.SopInstanceUid);
        Put(0x00080020, "DA", spec.StudyDate);
        Put(0x00080060, "CS", spec.Modality);
        if (spec.WithSequence)
        {
            // Undefined-length sequence holding one undefined-length item. It ends with an item
            // delimiter and then a sequence delimiter, both of length 0.
            Header(ds, explicitVr, 0x00081140, "SQ", uint.MaxValue);
            // Items and delimiters carry no VR even in explicit-VR data, so they always use the
            // eight-byte implicit form.
            Header(ds, false, 0xFFFEE000, "", uint.MaxValue);
            Put(0x00081150, "UI", sopClass);
            Put(0x00081155, "UI", NewUid());
            Header(ds, false, 0xFFFEE00D, "", 0);
            Header(ds, false, 0xFFFEE0DD, "", 0);
        }
        Put(0x00100010, "PN", spec.PatientName);
        Put(0x00100020, "LO", spec.PatientId);
        Put(0x00180050, "DS", Ds(spec.SliceThickness));
        Put(0x0020000D, "UI", spec.StudyInstanceUid);
        Put(0x0020000E, "UI", spec.SeriesInstanceUid);
        Put(0x00200013, "IS", spec.InstanceNumber.ToString(CultureInfo.InvariantCulture));
        Put(0x00200032, "DS", Ds(position));
        Put(0x00200037, "DS", Ds(spec.ImageOrientationPatient));
        // Slice location repeats the z of the image position.
        Put(0x00201041, "DS", Ds(position[2]));
        PutUs(0x00280002, 1);
        Put(0x00280004, "CS", spec.PhotometricInterpretation);
        PutUs(0x00280010, spec.Rows);
        PutUs(0x00280011, spec.Columns);
        Put(0x00280030, "DS", Ds(spec.PixelSpacing));
        // Bits allocated and bits stored are equal, and the high bit is one below. For example, 16
        // gives high bit 15.
        PutUs(0x00280100, spec.BitsAllocated);
        PutUs(0x00280101, spec.BitsAllocated);
        PutUs(0x00280102, spec.BitsAllocated - 1);
        PutUs(0x00280103, spec.Signed ? 1 : 0);
        if (spec.WindowCenter is { } center)
        {
            Put(0x00281050, "DS", Ds(center));
        }
        if (spec.WindowWidth is { } width)
        {
            Put(0x00281051, "DS", Ds(width));
        }
        Put(0x00281052, "DS", Ds(spec.RescaleIntercept));
        Put(0x00281053, "DS", Ds(spec.RescaleSlope));

        // Rounds the byte count up to even. For example, 15 pixels at 8 bits give 15 bytes, and
        // (15 + 1) & ~1 = 16, with one trailing zero.
        var pixelBytes = new byte[(pixels.Length * spec.BitsAllocated / 8 + 1) & ~1];
        for (int i = 0; i < pixels.Length; i++)
        {
            if (spec.BitsAllocated == 8)
            {
                // At 8 bits only the low byte of each short is kept, so values outside 0–255 (or
                // −128–127) wrap.
                pixelBytes[i] = (byte)pixels[i];
            }
            else
            {
                // At 16 bits each value is written little endian at offset 2i.
                BinaryPrimitives.WriteInt16LittleEndian(pixelBytes.AsSpan(2 * i), pixels[i]);
            }
        }
        if (spec.EncapsulatedTransferSyntax is null)
        {
            // Native pixel data uses OB for 8-bit and OW for 16-bit, in the dataset's own VR mode.
            Element(ds, explicitVr, 0x7FE00010, spec.BitsAllocated == 8 ? "OB" : "OW", pixelBytes);
        }
        else
        {
            // Encapsulated pixel data is always written with explicit OB and undefined length.
            Header(ds, true, 0x7FE00010, "OB", uint.MaxValue);
            // An empty basic offset table item, followed by exactly one fragment holding the whole
            // frame.
            Header(ds, false, 0xFFFEE000, "", 0);
            byte[] fragment = spec.EncapsulatedTransferSyntax switch
            {
                "1.2.840.10008.1.2.5" => Rle(pixelBytes[..(pixels.Length * spec.BitsAllocated / 8)], spec.BitsAllocated / 8),
                "1.2.840.10008.1.2.4.50" => JpegEncoder.Encode(pixelBytes, spec.Columns, spec.Rows, 1, new JpegEncodeOptions { Quality = 100 }),
                _ => pixelBytes
            };
            // Fragments must have even length, so an odd one gets a trailing zero.
            fragment = fragment.Length % 2 == 0 ? fragment : [.. fragment, 0];
            Header(ds, false, 0xFFFEE000, "", (uint)fragment.Length);
            ds.Write(fragment);
            Header(ds, false, 0xFFFEE0DD, "", 0);
        }

        var file = new MemoryStream();
        file.Write(new byte[128]);
        file.Write("DICM"u8);
        // The group length covers every meta element after this one, which is why meta was built
        // in its own stream.
        Element(file, true, 0x00020000, "UL", BitConverter.GetBytes((uint)meta.Length));
        meta.WriteTo(file);
        ds.WriteTo(file);
        return file.ToArray();
    }

    public static string Write(string path, ImageSpec spec)
    {
        // Creates the parent folder first, so a series folder such as watch/cbct need not exist
        // yet.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllBytes(path, Build(spec));
        return path;
    }

    /// <summary>
    /// Writes sliceCount files named slice_000.dcm and upward. They share the template's study and
    /// series uids, each gets a new SOP uid and the instance number i+1.
    /// </summary>
    public static IReadOnlyList<string> WriteSeries(string directory, ImageSpec template, int sliceCount, Func<int, short[]>? pixelsForSlice = null)
    {
        var paths = new List<string>();
        for (int i = 0; i < sliceCount; i++)
        {
            var spec = template.Copy();
            spec.SopInstanceUid = NewUid();
            spec.InstanceNumber = i + 1;
            // Slice i sits at z = i × SliceThickness, keeping the template's x and y (0 if it has
            // no position). For example, with 0.5 thickness, slice 3 lands at z = 1.5.
            spec.ImagePositionPatient = [template.ImagePositionPatient?[0] ?? 0, template.ImagePositionPatient?[1] ?? 0, i * template.SliceThickness];
            // If the callback returns null, or there is none, the template's pixels are reused.
            spec.Pixels = pixelsForSlice?.Invoke(i) ?? template.Pixels;
            paths.Add(Write(Path.Combine(directory, $"slice_{i:D3}.dcm"), spec));
        }
        return paths;
    }

    // PS3.5 G.3: a 64-byte header, then one PackBits segment per byte of a sample, most significant byte first.
    private static byte[] Rle(byte[] pixels, int bytesPerSample)
    {
        var segments = new List<byte[]>();
        for (int b = bytesPerSample - 1; b >= 0; b--)
        {
            // For 16-bit data, b runs 1 then 0. Because pixelBytes is little endian, the odd-index
            // high bytes form the first segment.
            var plane = pixels.Where((_, i) => i % bytesPerSample == b).ToArray();
            var segment = new List<byte>();
            for (int i = 0; i < plane.Length;)
            {
                int run = 1, literal = 1;
                // Counts how often plane[i] repeats, up to 128 bytes.
                while (i + run < plane.Length && run < 128 && plane[i + run] == plane[i])
                {
                    run++;
                }
                // A literal grows only when there is no run at i. It stops before a byte that
                // equals its successor, so that pair can start a run, and at 128 bytes.
                while (run == 1 && i + literal < plane.Length && literal < 128 && (i + literal + 1 == plane.Length || plane[i + literal] != plane[i + literal + 1]))
                {
                    literal++;
                }
                // Worked example: [7,7,7,1,2] gives a run of 3, written as (byte)(1−3) = 0xFE and
                // then 7. Then the literal 1,2 is written as header 1 and then both bytes, giving
                // FE 07 01 01 02.
                segment.AddRange(run > 1 ? [(byte)(1 - run), plane[i]] : [(byte)(literal - 1), .. plane.AsSpan(i, literal)]);
                i += run > 1 ? run : literal;
            }
            // Odd segments are padded with 0x80, which PackBits decoders skip as a no-op.
            segments.Add(segment.Count % 2 == 0 ? [.. segment] : [.. segment, 0x80]);
        }
        var header = new byte[64];
        // The 64-byte header holds the segment count and then up to fifteen offsets. The first
        // offset is 64, and each later one adds the previous segment's length.
        BinaryPrimitives.WriteInt32LittleEndian(header, segments.Count);
        for (int k = 0, offset = 64; k < segments.Count; offset += segments[k++].Length)
        {
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4 + 4 * k), offset);
        }
        return [.. header, .. segments.SelectMany(segment => segment)];
    }

    /// <summary>
    /// DICOM values must have even length, so odd text gets one pad byte: NUL for UI and a space
    /// for everything else.
    /// </summary>
    private static byte[] Text(string value, string vr)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        return bytes.Length % 2 == 0 ? bytes : [.. bytes, vr == "UI" ? (byte)0 : (byte)' '];
    }

    /// <summary>
    /// Each number takes the most significant digits that still fit in 16 characters. For example,
    /// 1/3 gives 17 characters at G15, so G14's 0.33333333333333 is used. Multiple values are
    /// joined with backslashes.
    /// </summary>
    private static string Ds(params double[] values) => string.Join('\\', values.Select(v =>
        Enumerable.Range(1, 15).Reverse().Select(p => v.ToString("G" + p, CultureInfo.InvariantCulture)).First(s => s.Length <= 16)));

    private static void Element(Stream stream, bool explicitVr, uint tag, string vr, byte[] value)
    {
        Header(stream, explicitVr, tag, vr, (uint)value.Length);
        stream.Write(value);
    }

    /// <summary>
    /// Implicit VR writes the tag and a 4-byte length (8 bytes). Explicit OB, OW, SQ, UN and UT
    /// write the tag, the VR, two reserved bytes and a 4-byte length (12 bytes). Other explicit VRs
    /// write the tag, the VR and a 2-byte length (8 bytes). The tag is split into group and
    /// element, each little endian.
    /// </summary>
    private static void Header(Stream stream, bool explicitVr, uint tag, string vr, uint length)
    {
        Span<byte> header = stackalloc byte[12];
        BinaryPrimitives.WriteUInt16LittleEndian(header, (ushort)(tag >> 16));
        BinaryPrimitives.WriteUInt16LittleEndian(header[2..], (ushort)tag);
        if (!explicitVr)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(header[4..], length);
            stream.Write(header[..8]);
        }
        else if (vr is "OB" or "OW" or "SQ" or "UN" or "UT")
        {
            Encoding.ASCII.GetBytes(vr, header[4..]);
            BinaryPrimitives.WriteUInt32LittleEndian(header[8..], length);
            stream.Write(header);
        }
        else
        {
            Encoding.ASCII.GetBytes(vr, header[4..]);
            // The short form has a 16-bit length field, so a longer value would be truncated by
            // the cast.
            BinaryPrimitives.WriteUInt16LittleEndian(header[6..], (ushort)length);
            stream.Write(header[..8]);
        }
    }
}
