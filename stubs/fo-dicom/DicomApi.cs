// Stand-in for fo-dicom 5 (FellowOakDicom), which no package registry here serves.
// Public names and signatures are fo-dicom 5's and are a fixed contract; the bodies are this project's own,
// written from DICOM PS3.5/PS3.10 (the file reader is DicomReader.cs).
using System.Collections;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace FellowOakDicom
{
    public enum FileReadOption
    {
        Default,
        SkipLargeTags
    }

    public class DicomFileException : Exception
    {
        internal DicomFileException(string message) : base(message) { }
        internal DicomFileException(string message, Exception inner) : base(message, inner) { }
    }

    public sealed class DicomFile
    {
        internal DicomFileMetaInformation FileMetaInfo { get; } = new();
        public DicomDataset Dataset { get; } = new();

        public static DicomFile Open(string fileName) => Open(fileName, FileReadOption.Default);
        public static DicomFile Open(string fileName, FileReadOption readOption) => DicomReader.Read(fileName, readOption);
    }

    internal sealed class DicomFileMetaInformation
    {
        public DicomTransferSyntax TransferSyntax { get; internal set; } = DicomTransferSyntax.ImplicitVRLittleEndian;

        // The group 0002 elements as read (fo-dicom exposes them as a dataset; here they stay internal).
        internal DicomDataset Elements { get; } = new();
    }

    internal sealed class DicomTransferSyntax
    {
        /// <summary>
        /// Only these two syntaxes are predefined here. fo-dicom declares a static field for every
        /// standard transfer syntax.
        /// </summary>
        public static readonly DicomTransferSyntax ImplicitVRLittleEndian = new("1.2.840.10008.1.2", false);
        public static readonly DicomTransferSyntax ExplicitVRLittleEndian = new("1.2.840.10008.1.2.1", false);

        public DicomTransferSyntax(string uid, bool isEncapsulated)
        {
            UID = new DicomUID(uid);
            IsEncapsulated = isEncapsulated;
        }

        public DicomUID UID { get; }
        public bool IsEncapsulated { get; }
        public override string ToString() => UID.UID;
    }

    internal sealed class DicomUID
    {
        public DicomUID(string uid) => UID = uid;
        public string UID { get; }
        public override string ToString() => UID;
    }

    public sealed class DicomVR
    {
        internal DicomVR(string code) => Code = code;
        public string Code { get; }
        public override string ToString() => Code;
    }

    public abstract class DicomItem
    {
        protected DicomItem(DicomTag tag, DicomVR vr)
        {
            Tag = tag;
            ValueRepresentation = vr;
        }

        public DicomTag Tag { get; }
        public DicomVR ValueRepresentation { get; }
    }

    public class DicomElement : DicomItem
    {
        // Binary VRs and the type of one value; every other VR is text. UN is read as text unless bytes are asked for.
        private static readonly Dictionary<string, Type> BinaryVrs = new()
        {
            ["OB"] = typeof(byte), ["UN"] = typeof(byte), ["US"] = typeof(ushort), ["OW"] = typeof(ushort), ["SS"] = typeof(short),
            ["UL"] = typeof(uint), ["OL"] = typeof(uint), ["AT"] = typeof(uint), ["SL"] = typeof(int), ["FL"] = typeof(float),
            ["OF"] = typeof(float), ["FD"] = typeof(double), ["OD"] = typeof(double), ["SV"] = typeof(long), ["UV"] = typeof(ulong),
            ["OV"] = typeof(ulong)
        };
        private static readonly HashSet<string> SingleValuedTextVrs = ["LT", "ST", "UR", "UT"];
        private static readonly Regex Iso2022Escape = new(@"\u001B[\u0020-\u002F]*[\u0030-\u007E]");

        internal DicomElement(DicomTag tag, DicomVR vr, byte[] data) : base(tag, vr) => Buffer = new MemoryByteBuffer(data);
        internal IO.Buffer.IByteBuffer Buffer { get; }

        private bool IsBinary => BinaryVrs.ContainsKey(ValueRepresentation.Code) && ValueRepresentation.Code != "UN";

        internal string GetString(Encoding encoding) =>
            IsBinary || ValueRepresentation.Code is "DS" or "IS" or "UI"
                ? string.Join("\\", GetStrings(encoding))
                : Decode(encoding).TrimEnd(' ', '\0');

        internal string[] GetStrings(Encoding encoding)
        {
            string vr = ValueRepresentation.Code;
            var data = Buffer.Data;
            if (vr == "AT")
            {
                var words = MemoryMarshal.Cast<byte, ushort>(data).ToArray();
                return Enumerable.Range(0, words.Length / 2).Select(i => new DicomTag(words[2 * i], words[2 * i + 1]).ToString()).ToArray();
            }
            if (IsBinary)
            {
                return Reinterpret(data, BinaryVrs[vr]).Cast<object>().Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)!).ToArray();
            }
            string text = Decode(encoding);
            if (text.Trim(' ', '\0').Length == 0)
            {
                return [];
            }
            return SingleValuedTextVrs.Contains(vr)
                ? [text.TrimEnd(' ', '\0')]
                : text.Split('\\').Select(v => vr is "DS" or "IS" or "UI" ? v.Trim(' ', '\0') : v.TrimEnd(' ', '\0')).ToArray();
        }

        internal T[] GetValues<T>(Encoding encoding)
        {
            var target = typeof(T);
            string vr = ValueRepresentation.Code;
            if (target == typeof(string) || vr == "AT" || !BinaryVrs.TryGetValue(vr, out var native)
                || (vr == "UN" && target != typeof(byte) && target != typeof(sbyte)))
            {
                return GetStrings(encoding).Select(ConvertValue<T>).ToArray();
            }
            // Same-size integers are reinterpreted (OW as short); bytes of bulk data (OW in implicit VR) are handed over raw.
            bool sameSizeIntegers = IsInteger(native) && IsInteger(target) && !target.IsEnum && Marshal.SizeOf(native) == Marshal.SizeOf(target);
            bool rawBytes = vr[0] == 'O' && (target == typeof(byte) || target == typeof(sbyte));
            return native == target || sameSizeIntegers || rawBytes
                ? (T[])Reinterpret(Buffer.Data, target)
                : Reinterpret(Buffer.Data, native).Cast<object>().Select(ConvertValue<T>).ToArray();
        }

        private string Decode(Encoding encoding)
        {
            string text = encoding.GetString(Buffer.Data);
            return text.Contains('\u001B') ? Iso2022Escape.Replace(text, string.Empty) : text;
        }

        private static bool IsInteger(Type type) => Type.GetTypeCode(type) is >= TypeCode.SByte and <= TypeCode.UInt64;

        private static Array Reinterpret(byte[] data, Type type)
        {
            int size = Marshal.SizeOf(type);
            var values = Array.CreateInstance(type, data.Length / size);
            System.Buffer.BlockCopy(data, 0, values, 0, values.Length * size);
            return values;
        }

        private static T ConvertValue<T>(object value)
        {
            var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            var code = Type.GetTypeCode(target);
            if (value is string text && code is >= TypeCode.SByte and <= TypeCode.Decimal)
            {
                text = text.Trim(' ', '\0');
                value = code is TypeCode.Single or TypeCode.Double
                    ? double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture)
                    : decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            if (target.IsEnum)
            {
                return (T)Enum.ToObject(target, Convert.ChangeType(value, Enum.GetUnderlyingType(target), CultureInfo.InvariantCulture));
            }
            return target == typeof(string)
                ? (T)(object)Convert.ToString(value, CultureInfo.InvariantCulture)!
                : (T)Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
    }

    public sealed class DicomSequence : DicomItem
    {
        internal DicomSequence(DicomTag tag, IEnumerable<DicomDataset> items) : base(tag, new DicomVR("SQ")) => Items = items.ToList();
        public IList<DicomDataset> Items { get; }
    }

    public sealed class DicomDataset : IEnumerable<DicomItem>
    {
        private static readonly Encoding Gb18030 = CodePagesEncodingProvider.Instance.GetEncoding(54936)!;
        private readonly SortedDictionary<DicomTag, DicomItem> _items = new();

        internal DicomTransferSyntax InternalTransferSyntax { get; set; } = DicomTransferSyntax.ExplicitVRLittleEndian;

        // The enclosing dataset of a sequence item, whose Specific Character Set the item inherits.
        internal DicomDataset? Parent { get; init; }

        // Tags seen in the file but not loaded (FileReadOption.SkipLargeTags).
        internal HashSet<DicomTag> SkippedTags { get; } = new();

        internal Encoding TextEncoding
        {
            get
            {
                if (!_items.TryGetValue(DicomTag.SpecificCharacterSet, out var item) || item is not DicomElement element)
                {
                    return Parent?.TextEncoding ?? Encoding.UTF8;
                }
                string charset = Encoding.ASCII.GetString(element.Buffer.Data).ToUpperInvariant();
                // Only GB18030/GBK and Latin-1 are told apart here; every other Specific Character
                // Set decodes as UTF-8. fo-dicom maps each defined term to its own encoding and
                // switches sets at ISO 2022 escapes, where this stub strips the escapes.
                return charset.Contains("GB18030") || charset.Contains("GBK") || charset.Contains("IR 58") ? Gb18030
                    : charset.Contains("IR 100") ? Encoding.Latin1
                    : Encoding.UTF8;
            }
        }

        public bool Contains(DicomTag tag) => _items.ContainsKey(tag);

        public bool TryGetString(DicomTag tag, out string value)
        {
            bool found = _items.TryGetValue(tag, out var item) && item is DicomElement;
            value = found ? ((DicomElement)item!).GetString(TextEncoding) : string.Empty;
            return found;
        }

        public T[] GetValues<T>(DicomTag tag) => GetElement(tag).GetValues<T>(TextEncoding);

        public T GetSingleValue<T>(DicomTag tag)
        {
            var values = GetValues<T>(tag);
            return values.Length > 0 ? values[0] : throw new InvalidOperationException($"DICOM tag {Describe(tag)} has no value.");
        }

        public T GetSingleValueOrDefault<T>(DicomTag tag, T defaultValue) => GetValueOrDefault(tag, 0, defaultValue);

        public T GetValueOrDefault<T>(DicomTag tag, int index, T defaultValue)
        {
            if (!_items.ContainsKey(tag) || index < 0)
            {
                return defaultValue;
            }
            try
            {
                var values = GetValues<T>(tag);
                return index < values.Length ? values[index] : defaultValue;
            }
            catch (Exception e) when (e is FormatException or OverflowException or InvalidCastException or InvalidOperationException or ArgumentException)
            {
                return defaultValue;
            }
        }

        public IEnumerator<DicomItem> GetEnumerator() => _items.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal void Add(DicomItem item) => _items[item.Tag] = item;
        internal DicomItem? GetItem(DicomTag tag) => _items.GetValueOrDefault(tag);

        private DicomElement GetElement(DicomTag tag)
        {
            if (!_items.TryGetValue(tag, out var item))
            {
                throw new KeyNotFoundException(SkippedTags.Contains(tag)
                    ? $"DICOM tag {Describe(tag)} was skipped when the file was read (FileReadOption.SkipLargeTags)."
                    : $"DICOM tag {Describe(tag)} not found in dataset.");
            }
            return item as DicomElement ?? throw new InvalidOperationException($"DICOM tag {Describe(tag)} is a sequence.");
        }

        private static string Describe(DicomTag tag) => $"{tag} {tag.DictionaryEntry.Keyword}".TrimEnd();
    }

    internal sealed class MemoryByteBuffer : IO.Buffer.IByteBuffer
    {
        public MemoryByteBuffer(byte[] data) => Data = data;
        public byte[] Data { get; }
    }
}

namespace FellowOakDicom.IO.Buffer
{
    public interface IByteBuffer
    {
        byte[] Data { get; }
    }
}

namespace FellowOakDicom.Imaging
{
    public sealed class DicomPixelData
    {
        public int Width { get; private set; }
        public int Height { get; private set; }
        public int BitsAllocated { get; private set; }
        public int BitsStored { get; private set; }
        public PixelRepresentation PixelRepresentation { get; private set; }
        private int NumberOfFrames { get; init; }
        private int SamplesPerPixel { get; init; }

        private DicomDataset? _dataset;

        private DicomPixelData()
        {
        }

        public static DicomPixelData Create(DicomDataset dataset)
        {
            var syntax = dataset.InternalTransferSyntax;
            // fo-dicom's Create accepts any transfer syntax, and its GetFrame on encapsulated data
            // returns the compressed fragment bytes. This stub refuses syntaxes it has no decoder
            // for, and its GetFrame returns decoded pixels.
            if ((syntax.IsEncapsulated || dataset.GetItem(DicomTag.PixelData) is EncapsulatedPixelData) && !DicomFrameDecoder.CanDecode(syntax.UID.UID))
            {
                throw new NotSupportedException(
                    $"压缩像素数据（传输语法 {syntax.UID.UID}）无可用解码器 / no decoder for compressed pixel data (transfer syntax {syntax.UID.UID}).");
            }
            int bitsAllocated = dataset.GetSingleValueOrDefault(DicomTag.BitsAllocated, 0);
            return new DicomPixelData
            {
                _dataset = dataset,
                Width = dataset.GetSingleValueOrDefault(DicomTag.Columns, 0),
                Height = dataset.GetSingleValueOrDefault(DicomTag.Rows, 0),
                NumberOfFrames = Math.Max(1, dataset.GetSingleValueOrDefault(DicomTag.NumberOfFrames, 1)),
                BitsAllocated = bitsAllocated,
                BitsStored = dataset.GetSingleValueOrDefault(DicomTag.BitsStored, bitsAllocated),
                SamplesPerPixel = dataset.GetSingleValueOrDefault(DicomTag.SamplesPerPixel, 1),
                PixelRepresentation = dataset.GetSingleValueOrDefault(DicomTag.PixelRepresentation, PixelRepresentation.Unsigned)
            };
        }

        public IO.Buffer.IByteBuffer GetFrame(int frame)
        {
            if (frame < 0 || frame >= NumberOfFrames)
            {
                throw new ArgumentOutOfRangeException(nameof(frame), frame, $"Frame index must be in [0, {NumberOfFrames}).");
            }
            var dataset = _dataset ?? throw new InvalidOperationException("This DicomPixelData was not created from a dataset.");
            if (dataset.SkippedTags.Contains(DicomTag.PixelData))
            {
                throw new InvalidOperationException("PixelData was skipped when the file was read with FileReadOption.SkipLargeTags; open it with FileReadOption.Default to read pixels.");
            }
            if (dataset.GetItem(DicomTag.PixelData) is not DicomElement element)
            {
                throw new InvalidOperationException("The dataset has no PixelData (7FE0,0010).");
            }
            if (element is EncapsulatedPixelData encapsulated)
            {
                var compressed = encapsulated.Frame(frame, NumberOfFrames);
                return new MemoryByteBuffer(DicomFrameDecoder.Decode(dataset.InternalTransferSyntax.UID.UID, compressed, Width, Height, SamplesPerPixel, BitsAllocated));
            }
            long frameSize = (long)Width * Height * SamplesPerPixel * BitsAllocated / 8;
            var data = element.Buffer.Data;
            if (frameSize <= 0 || (frame + 1) * frameSize > data.Length)
            {
                throw new InvalidOperationException(
                    $"PixelData holds {data.Length} bytes; frame {frame} of {Width}x{Height}x{SamplesPerPixel} at {BitsAllocated} bits needs {frameSize} bytes from offset {frame * frameSize}.");
            }
            return frameSize == data.Length ? element.Buffer : new MemoryByteBuffer(data.AsSpan((int)(frame * frameSize), (int)frameSize).ToArray());
        }
    }

    public enum PixelRepresentation : ushort
    {
        Unsigned = 0,
        Signed = 1
    }
}
