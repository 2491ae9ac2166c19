// Stand-in for fo-dicom 5 (FellowOakDicom), which no package registry here serves.
// API SKELETON: the signatures below are the contract; bodies are being written.
using System.Collections;

namespace FellowOakDicom
{
    public enum FileReadOption
    {
        Default,
        ReadLargeOnDemand,
        SkipLargeTags,
        ReadAll
    }

    public class DicomFileException : Exception
    {
        public DicomFileException(string message) : base(message) { }
    }

    public sealed class DicomFile
    {
        public DicomFileMetaInformation FileMetaInfo { get; } = new();
        public DicomDataset Dataset { get; } = new();

        public static DicomFile Open(string fileName) => throw new NotImplementedException();
        public static DicomFile Open(string fileName, FileReadOption readOption) => throw new NotImplementedException();
    }

    public sealed class DicomFileMetaInformation
    {
        public DicomTransferSyntax TransferSyntax { get; internal set; } = DicomTransferSyntax.ImplicitVRLittleEndian;
    }

    public sealed class DicomTransferSyntax
    {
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

    public sealed class DicomUID
    {
        public DicomUID(string uid) => UID = uid;
        public string UID { get; }
        public override string ToString() => UID;
    }

    public sealed class DicomVR
    {
        public DicomVR(string code) => Code = code;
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
        public DicomElement(DicomTag tag, DicomVR vr, byte[] data) : base(tag, vr) => Buffer = new MemoryByteBuffer(data);
        public IO.Buffer.IByteBuffer Buffer { get; }
        public int Count => throw new NotImplementedException();
    }

    public sealed class DicomSequence : DicomItem, IEnumerable<DicomDataset>
    {
        public DicomSequence(DicomTag tag, IEnumerable<DicomDataset> items) : base(tag, new DicomVR("SQ")) => Items = items.ToList();
        public IList<DicomDataset> Items { get; }
        public IEnumerator<DicomDataset> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class DicomDataset : IEnumerable<DicomItem>
    {
        public DicomTransferSyntax InternalTransferSyntax { get; internal set; } = DicomTransferSyntax.ExplicitVRLittleEndian;

        public bool Contains(DicomTag tag) => throw new NotImplementedException();
        public string GetString(DicomTag tag) => throw new NotImplementedException();
        public bool TryGetString(DicomTag tag, out string value) => throw new NotImplementedException();
        public T[] GetValues<T>(DicomTag tag) => throw new NotImplementedException();
        public T GetSingleValue<T>(DicomTag tag) => throw new NotImplementedException();
        public T GetSingleValueOrDefault<T>(DicomTag tag, T defaultValue) => throw new NotImplementedException();
        public T GetValueOrDefault<T>(DicomTag tag, int index, T defaultValue) => throw new NotImplementedException();
        public DicomSequence? GetSequence(DicomTag tag) => throw new NotImplementedException();
        public IEnumerator<DicomItem> GetEnumerator() => throw new NotImplementedException();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal sealed class MemoryByteBuffer : IO.Buffer.IByteBuffer
    {
        public MemoryByteBuffer(byte[] data) => Data = data;
        public byte[] Data { get; }
        public long Size => Data.Length;
    }
}

namespace FellowOakDicom.IO.Buffer
{
    public interface IByteBuffer
    {
        byte[] Data { get; }
        long Size { get; }
    }
}

namespace FellowOakDicom.Imaging
{
    public sealed class DicomPixelData
    {
        public int Width { get; private set; }
        public int Height { get; private set; }
        public int NumberOfFrames { get; private set; }
        public int BitsAllocated { get; private set; }
        public int BitsStored { get; private set; }
        public int HighBit { get; private set; }
        public int SamplesPerPixel { get; private set; }
        public PixelRepresentation PixelRepresentation { get; private set; }
        public PhotometricInterpretation PhotometricInterpretation { get; private set; } = PhotometricInterpretation.Monochrome2;

        public static DicomPixelData Create(DicomDataset dataset, bool newPixelData = false) => throw new NotImplementedException();
        public IO.Buffer.IByteBuffer GetFrame(int frame) => throw new NotImplementedException();
    }

    public enum PixelRepresentation : ushort
    {
        Unsigned = 0,
        Signed = 1
    }

    public sealed class PhotometricInterpretation
    {
        public static readonly PhotometricInterpretation Monochrome1 = new("MONOCHROME1");
        public static readonly PhotometricInterpretation Monochrome2 = new("MONOCHROME2");
        public static readonly PhotometricInterpretation Rgb = new("RGB");

        private PhotometricInterpretation(string value) => Value = value;
        public string Value { get; }
        public override string ToString() => Value;
    }
}
