// Stand-in for fo-dicom 5 (FellowOakDicom), which no package registry here serves.
// The tags the project names, with fo-dicom's keywords; any other tag read from a file is kept under its number.
namespace FellowOakDicom
{
    public sealed class DicomTag : IEquatable<DicomTag>, IComparable<DicomTag>
    {
        // Declared before the tags: static fields initialise in text order.
        private static readonly Dictionary<uint, string> Keywords = new();

        public static readonly DicomTag FileMetaInformationGroupLength = new(0x0002, 0x0000, "FileMetaInformationGroupLength");
        public static readonly DicomTag MediaStorageSOPClassUID = new(0x0002, 0x0002, "MediaStorageSOPClassUID");
        public static readonly DicomTag MediaStorageSOPInstanceUID = new(0x0002, 0x0003, "MediaStorageSOPInstanceUID");
        public static readonly DicomTag TransferSyntaxUID = new(0x0002, 0x0010, "TransferSyntaxUID");
        public static readonly DicomTag SpecificCharacterSet = new(0x0008, 0x0005, "SpecificCharacterSet");
        public static readonly DicomTag ImageType = new(0x0008, 0x0008, "ImageType");
        public static readonly DicomTag SOPClassUID = new(0x0008, 0x0016, "SOPClassUID");
        public static readonly DicomTag SOPInstanceUID = new(0x0008, 0x0018, "SOPInstanceUID");
        public static readonly DicomTag StudyDate = new(0x0008, 0x0020, "StudyDate");
        public static readonly DicomTag SeriesDate = new(0x0008, 0x0021, "SeriesDate");
        public static readonly DicomTag ContentDate = new(0x0008, 0x0023, "ContentDate");
        public static readonly DicomTag StudyTime = new(0x0008, 0x0030, "StudyTime");
        public static readonly DicomTag AccessionNumber = new(0x0008, 0x0050, "AccessionNumber");
        public static readonly DicomTag Modality = new(0x0008, 0x0060, "Modality");
        public static readonly DicomTag Manufacturer = new(0x0008, 0x0070, "Manufacturer");
        public static readonly DicomTag InstitutionName = new(0x0008, 0x0080, "InstitutionName");
        public static readonly DicomTag ReferringPhysicianName = new(0x0008, 0x0090, "ReferringPhysicianName");
        public static readonly DicomTag StudyDescription = new(0x0008, 0x1030, "StudyDescription");
        public static readonly DicomTag SeriesDescription = new(0x0008, 0x103E, "SeriesDescription");
        public static readonly DicomTag ManufacturerModelName = new(0x0008, 0x1090, "ManufacturerModelName");
        public static readonly DicomTag PatientName = new(0x0010, 0x0010, "PatientName");
        public static readonly DicomTag PatientID = new(0x0010, 0x0020, "PatientID");
        public static readonly DicomTag PatientBirthDate = new(0x0010, 0x0030, "PatientBirthDate");
        public static readonly DicomTag PatientSex = new(0x0010, 0x0040, "PatientSex");
        public static readonly DicomTag PatientAge = new(0x0010, 0x1010, "PatientAge");
        public static readonly DicomTag BodyPartExamined = new(0x0018, 0x0015, "BodyPartExamined");
        public static readonly DicomTag SliceThickness = new(0x0018, 0x0050, "SliceThickness");
        public static readonly DicomTag KVP = new(0x0018, 0x0060, "KVP");
        public static readonly DicomTag SpacingBetweenSlices = new(0x0018, 0x0088, "SpacingBetweenSlices");
        public static readonly DicomTag StudyInstanceUID = new(0x0020, 0x000D, "StudyInstanceUID");
        public static readonly DicomTag SeriesInstanceUID = new(0x0020, 0x000E, "SeriesInstanceUID");
        public static readonly DicomTag StudyID = new(0x0020, 0x0010, "StudyID");
        public static readonly DicomTag SeriesNumber = new(0x0020, 0x0011, "SeriesNumber");
        public static readonly DicomTag InstanceNumber = new(0x0020, 0x0013, "InstanceNumber");
        public static readonly DicomTag ImagePositionPatient = new(0x0020, 0x0032, "ImagePositionPatient");
        public static readonly DicomTag ImageOrientationPatient = new(0x0020, 0x0037, "ImageOrientationPatient");
        public static readonly DicomTag FrameOfReferenceUID = new(0x0020, 0x0052, "FrameOfReferenceUID");
        public static readonly DicomTag SliceLocation = new(0x0020, 0x1041, "SliceLocation");
        public static readonly DicomTag SamplesPerPixel = new(0x0028, 0x0002, "SamplesPerPixel");
        public static readonly DicomTag PhotometricInterpretation = new(0x0028, 0x0004, "PhotometricInterpretation");
        public static readonly DicomTag NumberOfFrames = new(0x0028, 0x0008, "NumberOfFrames");
        public static readonly DicomTag Rows = new(0x0028, 0x0010, "Rows");
        public static readonly DicomTag Columns = new(0x0028, 0x0011, "Columns");
        public static readonly DicomTag PixelSpacing = new(0x0028, 0x0030, "PixelSpacing");
        public static readonly DicomTag BitsAllocated = new(0x0028, 0x0100, "BitsAllocated");
        public static readonly DicomTag BitsStored = new(0x0028, 0x0101, "BitsStored");
        public static readonly DicomTag HighBit = new(0x0028, 0x0102, "HighBit");
        public static readonly DicomTag PixelRepresentation = new(0x0028, 0x0103, "PixelRepresentation");
        public static readonly DicomTag WindowCenter = new(0x0028, 0x1050, "WindowCenter");
        public static readonly DicomTag WindowWidth = new(0x0028, 0x1051, "WindowWidth");
        public static readonly DicomTag RescaleIntercept = new(0x0028, 0x1052, "RescaleIntercept");
        public static readonly DicomTag RescaleSlope = new(0x0028, 0x1053, "RescaleSlope");
        public static readonly DicomTag RescaleType = new(0x0028, 0x1054, "RescaleType");
        public static readonly DicomTag PixelData = new(0x7FE0, 0x0010, "PixelData");

        public DicomTag(ushort group, ushort element)
        {
            Group = group;
            Element = element;
        }

        private DicomTag(ushort group, ushort element, string keyword) : this(group, element)
        {
            Keywords[((uint)group << 16) | element] = keyword;
        }

        public ushort Group { get; }
        public ushort Element { get; }

        public DicomDictionaryEntry DictionaryEntry =>
            new(Keywords.TryGetValue(((uint)Group << 16) | Element, out var keyword) ? keyword : string.Empty);

        public bool Equals(DicomTag? other) => other is not null && other.Group == Group && other.Element == Element;
        public override bool Equals(object? obj) => Equals(obj as DicomTag);
        public override int GetHashCode() => (Group << 16) | Element;
        public int CompareTo(DicomTag? other) => other is null ? 1 : (((uint)Group << 16) | Element).CompareTo(((uint)other.Group << 16) | other.Element);
        public override string ToString() => $"({Group:X4},{Element:X4})";
        public static bool operator ==(DicomTag? a, DicomTag? b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(DicomTag? a, DicomTag? b) => !(a == b);
    }

    public sealed class DicomDictionaryEntry
    {
        public DicomDictionaryEntry(string keyword) => Keyword = keyword;
        public string Keyword { get; }
    }
}
