using FellowOakDicom;

namespace EZ_DicomWatch.Dicom;

public static class DicomPixelReader
{
    public static short[] ReadHuValues(DicomDataset dataset)
    {
        throw new NotImplementedException();
    }
}
