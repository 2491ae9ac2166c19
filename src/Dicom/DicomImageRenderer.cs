namespace EZ_DicomWatch.Dicom;

public sealed class DicomImageRenderer
{
    public byte[] RenderInstanceToJpeg(string filePath, double? windowCenter, double? windowWidth, int quality)
    {
        throw new NotImplementedException();
    }

    public byte[] RenderMprSlice(IReadOnlyList<string> instancePaths, string plane, int sliceIndex, double? windowCenter, double? windowWidth, int quality)
    {
        throw new NotImplementedException();
    }
}
