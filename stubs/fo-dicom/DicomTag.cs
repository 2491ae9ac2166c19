// Stand-in for fo-dicom 5 (FellowOakDicom), which no package registry here serves.
// The tags the project names, with fo-dicom's keywords and their VRs (used to read implicit VR files);
// any other tag read from a file is kept under its number.
namespace FellowOakDicom
{
    /// <summary>
    /// Only a fixed set of tags has named fields here, and keywords are known only for those and
    /// the OtherTags list, whereas fo-dicom's DicomTag names every tag of the standard dictionary.
    /// </summary>
    public sealed class DicomTag : IEquatable<DicomTag>, IComparable<DicomTag>
    {
        // Tags the project does not name: their keywords and VRs still serve the header JSON and implicit VR reading.
        private static readonly (uint Tag, string Keyword, string Vr)[] OtherTags =
        [
            (0x00020000, "FileMetaInformationGroupLength", "UL"), (0x00020002, "MediaStorageSOPClassUID", "UI"),
            (0x00020003, "MediaStorageSOPInstanceUID", "UI"), (0x00080008, "ImageType", "CS"),
            (0x00080016, "SOPClassUID", "UI"), (0x00080021, "SeriesDate", "DA"), (0x00080023, "ContentDate", "DA"),
            (0x00080030, "StudyTime", "TM"), (0x00080050, "AccessionNumber", "SH"), (0x00080070, "Manufacturer", "LO"),
            (0x00080080, "InstitutionName", "LO"), (0x00080090, "ReferringPhysicianName", "PN"),
            (0x00081030, "StudyDescription", "LO"), (0x0008103E, "SeriesDescription", "LO"),
            (0x00081090, "ManufacturerModelName", "LO"), (0x00100030, "PatientBirthDate", "DA"),
            (0x00100040, "PatientSex", "CS"), (0x00101010, "PatientAge", "AS"), (0x00180015, "BodyPartExamined", "CS"),
            (0x00180060, "KVP", "DS"), (0x00200010, "StudyID", "SH"), (0x00200011, "SeriesNumber", "IS"),
            (0x00200052, "FrameOfReferenceUID", "UI"), (0x00280102, "HighBit", "US"),
            (0x00281054, "RescaleType", "LO")
        ];

        // Declared before the tags: static fields initialise in text order.
        private static readonly Dictionary<uint, string> Keywords = OtherTags.ToDictionary(t => t.Tag, t => t.Keyword);

        // VRs for implicit VR reading: the tags below add theirs; these are common sequences and their item tags.
        private static readonly Dictionary<uint, string> Vrs = new Dictionary<uint, string>
        {
            [0x00081032] = "SQ", [0x00081110] = "SQ", [0x00081111] = "SQ", [0x00081115] = "SQ", [0x00081140] = "SQ",
            [0x00081150] = "UI", [0x00081155] = "UI", [0x00082112] = "SQ", [0x00089215] = "SQ", [0x00400260] = "SQ",
            [0x00400275] = "SQ", [0x52009229] = "SQ", [0x52009230] = "SQ"
        }.Concat(OtherTags.ToDictionary(t => t.Tag, t => t.Vr)).ToDictionary();

        /// <summary>
        /// This field and the other internal tag fields here are public in fo-dicom, so code
        /// outside this assembly cannot reach them through this stub.
        /// </summary>
        internal static readonly DicomTag TransferSyntaxUID = new(0x0002, 0x0010, "TransferSyntaxUID", "UI");
        internal static readonly DicomTag SpecificCharacterSet = new(0x0008, 0x0005, "SpecificCharacterSet", "CS");
        public static readonly DicomTag SOPInstanceUID = new(0x0008, 0x0018, "SOPInstanceUID", "UI");
        public static readonly DicomTag StudyDate = new(0x0008, 0x0020, "StudyDate", "DA");
        public static readonly DicomTag Modality = new(0x0008, 0x0060, "Modality", "CS");
        public static readonly DicomTag PatientName = new(0x0010, 0x0010, "PatientName", "PN");
        public static readonly DicomTag PatientID = new(0x0010, 0x0020, "PatientID", "LO");
        public static readonly DicomTag SliceThickness = new(0x0018, 0x0050, "SliceThickness", "DS");
        public static readonly DicomTag SpacingBetweenSlices = new(0x0018, 0x0088, "SpacingBetweenSlices", "DS");
        public static readonly DicomTag StudyInstanceUID = new(0x0020, 0x000D, "StudyInstanceUID", "UI");
        public static readonly DicomTag SeriesInstanceUID = new(0x0020, 0x000E, "SeriesInstanceUID", "UI");
        public static readonly DicomTag InstanceNumber = new(0x0020, 0x0013, "InstanceNumber", "IS");
        public static readonly DicomTag ImagePositionPatient = new(0x0020, 0x0032, "ImagePositionPatient", "DS");
        public static readonly DicomTag ImageOrientationPatient = new(0x0020, 0x0037, "ImageOrientationPatient", "DS");
        public static readonly DicomTag SliceLocation = new(0x0020, 0x1041, "SliceLocation", "DS");
        internal static readonly DicomTag SamplesPerPixel = new(0x0028, 0x0002, "SamplesPerPixel", "US");
        public static readonly DicomTag PhotometricInterpretation = new(0x0028, 0x0004, "PhotometricInterpretation", "CS");
        internal static readonly DicomTag NumberOfFrames = new(0x0028, 0x0008, "NumberOfFrames", "IS");
        public static readonly DicomTag Rows = new(0x0028, 0x0010, "Rows", "US");
        public static readonly DicomTag Columns = new(0x0028, 0x0011, "Columns", "US");
        public static readonly DicomTag PixelSpacing = new(0x0028, 0x0030, "PixelSpacing", "DS");
        public static readonly DicomTag BitsAllocated = new(0x0028, 0x0100, "BitsAllocated", "US");
        internal static readonly DicomTag BitsStored = new(0x0028, 0x0101, "BitsStored", "US");
        internal static readonly DicomTag PixelRepresentation = new(0x0028, 0x0103, "PixelRepresentation", "US");
        public static readonly DicomTag WindowCenter = new(0x0028, 0x1050, "WindowCenter", "DS");
        public static readonly DicomTag WindowWidth = new(0x0028, 0x1051, "WindowWidth", "DS");
        public static readonly DicomTag RescaleIntercept = new(0x0028, 0x1052, "RescaleIntercept", "DS");
        public static readonly DicomTag RescaleSlope = new(0x0028, 0x1053, "RescaleSlope", "DS");
        public static readonly DicomTag PixelData = new(0x7FE0, 0x0010, "PixelData", "OW");

        /// <summary>
        /// This constructor is internal here, while fo-dicom's two-number constructor is public.
        /// </summary>
        internal DicomTag(ushort group, ushort element)
        {
            Group = group;
            Element = element;
        }

        private DicomTag(ushort group, ushort element, string keyword, string vr) : this(group, element)
        {
            Keywords[((uint)group << 16) | element] = keyword;
            Vrs[((uint)group << 16) | element] = vr;
        }

        public ushort Group { get; }
        public ushort Element { get; }

        public DicomDictionaryEntry DictionaryEntry =>
            new(Keywords.TryGetValue(((uint)Group << 16) | Element, out var keyword) ? keyword : string.Empty);

        /// <summary>The VR an implicit VR file implies: group lengths UL, private creators LO, unknown tags UN.</summary>
        internal static string ImplicitVr(ushort group, ushort element) =>
            element == 0 ? "UL"
            : Vrs.TryGetValue(((uint)group << 16) | element, out var vr) ? vr
            : (group & 1) == 1 && element is >= 0x10 and <= 0xFF ? "LO" : "UN";

        public bool Equals(DicomTag? other) => other is not null && other.Group == Group && other.Element == Element;
        public override bool Equals(object? obj) => Equals(obj as DicomTag);
        public override int GetHashCode() => (Group << 16) | Element;
        public int CompareTo(DicomTag? other) => other is null ? 1 : (((uint)Group << 16) | Element).CompareTo(((uint)other.Group << 16) | other.Element);
        public override string ToString() => $"({Group:X4},{Element:X4})";
        public static bool operator ==(DicomTag? a, DicomTag? b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(DicomTag? a, DicomTag? b) => !(a == b);
    }

    /// <summary>
    /// In this stub the entry carries only a keyword, while fo-dicom's DicomDictionaryEntry also
    /// holds the tag, name, value representations and value multiplicity.
    /// </summary>
    public sealed class DicomDictionaryEntry
    {
        internal DicomDictionaryEntry(string keyword) => Keyword = keyword;
        public string Keyword { get; }
    }
}
