// Stand-in for fo-dicom 5 (FellowOakDicom), which no package registry here serves.
// The reader behind DicomFile.Open, written from DICOM PS3.5/PS3.10: explicit and implicit VR little endian, nested
// sequences and items of defined and undefined length; the fragments of encapsulated pixel data are kept for
// DicomPixelData, which decodes them (DicomCodecs.cs).
using System.Buffers.Binary;
using System.Text;

namespace FellowOakDicom
{
    internal sealed class DicomReader
    {
        private const uint UndefinedLength = 0xFFFFFFFF;
        private const long LargeValueSize = 64 * 1024;

        private static readonly HashSet<string> KnownVrs =
        [
            "AE", "AS", "AT", "CS", "DA", "DS", "DT", "FD", "FL", "IS", "LO", "LT", "OB", "OD", "OF", "OL", "OV",
            "OW", "PN", "SH", "SL", "SQ", "SS", "ST", "SV", "TM", "UC", "UI", "UL", "UN", "UR", "US", "UT", "UV"
        ];

        // PS3.5 7.1.2: in explicit VR these have 2 reserved bytes and a 4-byte length; the others a 2-byte length.
        private static readonly HashSet<string> LongLengthVrs = ["OB", "OD", "OF", "OL", "OV", "OW", "SQ", "SV", "UC", "UN", "UR", "UT", "UV"];

        private readonly Stream _stream;
        private readonly string _path;
        private readonly bool _skipLarge;
        private readonly long _length;
        private readonly byte[] _scratch = new byte[4];

        private DicomReader(Stream stream, string path, FileReadOption option)
        {
            _stream = stream;
            _path = path;
            _skipLarge = option == FileReadOption.SkipLargeTags;
            _length = stream.Length;
        }

        private long Position => _stream.Position;

        public static DicomFile Read(string path, FileReadOption option)
        {
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536);
                return new DicomReader(stream, path, option).ReadFile();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                throw new DicomFileException($"{path}: cannot read file: {e.Message}", e);
            }
        }

        private DicomFile ReadFile()
        {
            if (_length >= 132 && ReadAsciiAt(128, 4) == "DICM")
            {
                _stream.Position = 132;
            }
            else if (!StartsWithPlausibleElement())
            {
                throw Error("not a DICOM file: no \"DICM\" prefix at offset 128 and no group 0002/0008 element at offset 0.");
            }

            var file = new DicomFile();
            var meta = file.FileMetaInfo.Elements;
            bool metaImplicit = !VrAt(Position + 4);
            while (_length - Position >= 4 && BinaryPrimitives.ReadUInt16LittleEndian(ReadBytesAt(Position, 2)) == 0x0002)
            {
                ReadElement(meta, metaImplicit);
            }

            string uid = meta.TryGetString(DicomTag.TransferSyntaxUID, out var value) ? value : string.Empty;
            bool implicitVr = uid == "1.2.840.10008.1.2" || (uid.Length == 0 && !VrAt(Position + 4));
            // In this stub, explicit VR big endian and deflated explicit VR little endian are
            // refused with a DicomFileException; fo-dicom reads both of these transfer syntaxes.
            var syntax = uid switch
            {
                "1.2.840.10008.1.2.2" or "1.2.840.10008.1.2.1.99" => throw Error($"transfer syntax not supported: {uid}"),
                _ when implicitVr => DicomTransferSyntax.ImplicitVRLittleEndian,
                "" or "1.2.840.10008.1.2.1" => DicomTransferSyntax.ExplicitVRLittleEndian,
                _ => new DicomTransferSyntax(uid, isEncapsulated: true)
            };
            file.FileMetaInfo.TransferSyntax = syntax;
            file.Dataset.InternalTransferSyntax = syntax;

            ParseDataset(file.Dataset, _length, implicitVr);
            return file.Dataset.Any() || file.Dataset.SkippedTags.Count > 0
                ? file
                : throw Error("no data set elements follow the file meta information (truncated?).");
        }

        // Reads elements up to `end`, or up to an item delimitation item when end < 0 (undefined-length item).
        private void ParseDataset(DicomDataset dataset, long end, bool implicitVr)
        {
            while (end < 0 || Position < end)
            {
                if (!ReadElement(dataset, implicitVr))
                {
                    if (end < 0)
                    {
                        return;
                    }
                    throw Error($"unexpected item delimitation item at offset {Position - 8}.");
                }
            }
            if (Position > end)
            {
                throw Error($"an element runs past the end of its item (offset {end}).");
            }
        }

        // Returns false when it read an item delimitation item (FFFE,E00D) instead of an element.
        private bool ReadElement(DicomDataset dataset, bool implicitVr)
        {
            long start = Position;
            ushort group = ReadUInt16(), element = ReadUInt16();
            if (group == 0xFFFE)
            {
                ReadUInt32();
                return element == 0xE00D ? false : throw Error($"unexpected ({group:X4},{element:X4}) at offset {start}.");
            }

            var tag = new DicomTag(group, element);
            string vr = implicitVr ? DicomTag.ImplicitVr(group, element) : ReadAsciiAt(Position, 2);
            if (!implicitVr && !KnownVrs.Contains(vr))
            {
                Need(2, tag);
                throw Error($"{tag}: invalid VR \"{vr}\" at offset {Position}.");
            }
            _stream.Position += implicitVr ? 0 : LongLengthVrs.Contains(vr) ? 4 : 2;
            uint length = implicitVr || LongLengthVrs.Contains(vr) ? ReadUInt32() : ReadUInt16();
            if (length != UndefinedLength)
            {
                Need(length, tag);
            }
            if (implicitVr && vr == "UN" && length >= 8 && ReadBytesAt(Position, 4) is [0xFE, 0xFF, 0x00, 0xE0])
            {
                vr = "SQ"; // a tag missing from the small VR table whose value starts with an item tag
            }

            if (vr == "SQ" || (vr == "UN" && length == UndefinedLength))
            {
                // PS3.5 6.2.2: an undefined-length UN is a sequence encoded in implicit VR little endian.
                dataset.Add(ReadSequence(tag, dataset, implicitVr || vr == "UN", length == UndefinedLength ? -1 : Position + length));
                return true;
            }
            if (length == UndefinedLength && vr is not ("OB" or "OW"))
            {
                throw Error($"{tag}: undefined length is not allowed for VR {vr}.");
            }
            var items = length == UndefinedLength ? WalkFragments(tag) : null;
            long size = items?.Sum(item => (long)item.Length) ?? length;
            if (_skipLarge && size > LargeValueSize)
            {
                _stream.Position += items is null ? length : 0;
                dataset.SkippedTags.Add(tag);
            }
            else if (items is not null)
            {
                var values = items.Select(item => ReadBytesAt(item.Offset, (int)item.Length)).ToList();
                dataset.Add(new EncapsulatedPixelData(tag, new DicomVR(vr), values.FirstOrDefault() ?? [], values.Skip(1).ToList()));
            }
            else
            {
                var data = new byte[length];
                _stream.ReadExactly(data);
                dataset.Add(new DicomElement(tag, new DicomVR(vr), data));
            }
            return true;
        }

        private DicomSequence ReadSequence(DicomTag tag, DicomDataset parent, bool implicitVr, long end)
        {
            var items = new List<DicomDataset>();
            while (end < 0 || Position < end)
            {
                var (start, element, length) = ReadItemHeader(tag);
                if (element == 0xE0DD && end < 0)
                {
                    break;
                }
                if (element != 0xE000)
                {
                    throw Error($"sequence {tag}: expected an item (FFFE,E000) at offset {start}, found (FFFE,{element:X4}).");
                }
                if (length != UndefinedLength)
                {
                    Need(length, tag);
                }
                var item = new DicomDataset { InternalTransferSyntax = parent.InternalTransferSyntax, Parent = parent };
                ParseDataset(item, length == UndefinedLength ? -1 : Position + length, implicitVr);
                items.Add(item);
            }
            return end < 0 || Position == end
                ? new DicomSequence(tag, items)
                : throw Error($"sequence {tag}: an item runs past the end of the sequence (offset {end}).");
        }

        // Walks the items of encapsulated pixel data (basic offset table, then fragments) up to the sequence delimiter;
        // returns where each item's value lies in the file.
        private List<(long Offset, uint Length)> WalkFragments(DicomTag tag)
        {
            var items = new List<(long Offset, uint Length)>();
            while (true)
            {
                var (start, element, length) = ReadItemHeader(tag);
                if (element == 0xE0DD)
                {
                    return items;
                }
                if (element != 0xE000 || length == UndefinedLength)
                {
                    throw Error($"{tag}: invalid fragment item (FFFE,{element:X4}) at offset {start} in encapsulated pixel data.");
                }
                Need(length, tag);
                items.Add((Position, length));
                _stream.Position += length;
            }
        }

        private (long Start, ushort Element, uint Length) ReadItemHeader(DicomTag tag)
        {
            long start = Position;
            ushort group = ReadUInt16(), element = ReadUInt16();
            return group == 0xFFFE
                ? (start, element, ReadUInt32())
                : throw Error($"{tag}: expected an item or delimiter (FFFE,xxxx) at offset {start}, found ({group:X4},{element:X4}).");
        }

        // No preamble: accept a first element in group 0002 or 0008 whose length fits the file.
        private bool StartsWithPlausibleElement()
        {
            ushort group = _length >= 8 ? BinaryPrimitives.ReadUInt16LittleEndian(ReadBytesAt(0, 2)) : (ushort)0;
            bool explicitVr = VrAt(4);
            long headerSize = explicitVr && LongLengthVrs.Contains(ReadAsciiAt(4, 2)) ? 12 : 8;
            if (group is not (0x0002 or 0x0008) || headerSize > _length)
            {
                return false;
            }
            uint length = explicitVr && headerSize == 8
                ? BinaryPrimitives.ReadUInt16LittleEndian(ReadBytesAt(6, 2))
                : BinaryPrimitives.ReadUInt32LittleEndian(ReadBytesAt(headerSize - 4, 4));
            return length == UndefinedLength || headerSize + length <= _length;
        }

        private void Need(long count, DicomTag? tag)
        {
            if (count > _length - Position)
            {
                throw Error($"truncated or corrupt: {tag}{(tag is null ? "" : " ")}needs {count} bytes at offset {Position}, only {_length - Position} left.");
            }
        }

        private ushort ReadUInt16()
        {
            Need(2, null);
            _stream.ReadExactly(_scratch, 0, 2);
            return BinaryPrimitives.ReadUInt16LittleEndian(_scratch);
        }

        private uint ReadUInt32()
        {
            Need(4, null);
            _stream.ReadExactly(_scratch, 0, 4);
            return BinaryPrimitives.ReadUInt32LittleEndian(_scratch);
        }

        // Reads without moving the position; past the end of the file it returns no bytes.
        private byte[] ReadBytesAt(long offset, int count)
        {
            if (offset < 0 || offset + count > _length)
            {
                return [];
            }
            long saved = Position;
            var bytes = new byte[count];
            _stream.Position = offset;
            _stream.ReadExactly(bytes);
            _stream.Position = saved;
            return bytes;
        }

        private string ReadAsciiAt(long offset, int count) => Encoding.ASCII.GetString(ReadBytesAt(offset, count));

        private bool VrAt(long offset) => KnownVrs.Contains(ReadAsciiAt(offset, 2));

        private DicomFileException Error(string message) => new($"{_path}: {message}");
    }

    // Encapsulated (compressed) pixel data (PS3.5 A.4): the basic offset table and the fragments, as stored.
    internal sealed class EncapsulatedPixelData : DicomElement
    {
        public EncapsulatedPixelData(DicomTag tag, DicomVR vr, byte[] offsetTable, IReadOnlyList<byte[]> fragments) : base(tag, vr, [])
        {
            OffsetTable = offsetTable;
            Fragments = fragments;
        }

        public byte[] OffsetTable { get; }
        public IReadOnlyList<byte[]> Fragments { get; }

        // The compressed bytes of one frame: all fragments for a single frame, one fragment per frame when the counts
        // match, else the fragments the basic offset table places in the frame (offsets count each item's 8-byte header).
        public byte[] Frame(int frame, int frameCount)
        {
            if (frameCount == 1)
            {
                return Fragments.SelectMany(fragment => fragment).ToArray();
            }
            if (Fragments.Count == frameCount)
            {
                return Fragments[frame];
            }
            var offsets = Enumerable.Range(0, OffsetTable.Length / 4).Select(i => (long)BinaryPrimitives.ReadUInt32LittleEndian(OffsetTable.AsSpan(4 * i))).ToList();
            if (offsets.Count != frameCount)
            {
                throw new InvalidOperationException(
                    $"{Fragments.Count} fragments for {frameCount} frames and {offsets.Count} basic offset table entries: the fragments of frame {frame} cannot be told.");
            }
            long start = offsets[frame], end = frame + 1 < frameCount ? offsets[frame + 1] : long.MaxValue, position = 0;
            var bytes = new List<byte>();
            foreach (var fragment in Fragments)
            {
                if (position >= start && position < end)
                {
                    bytes.AddRange(fragment);
                }
                position += 8 + fragment.Length;
            }
            return bytes.ToArray();
        }
    }
}
