using FellowOakDicom;

namespace EZ_DicomWatch.Dicom;

public static class PixelDataExporter
{
    /// <summary>
    /// Export one slice's HU Int16 pixel data as raw little-endian binary.
    /// </summary>
    public static byte[] ExportRawPixelData(string filePath)
    {
        var dicomFile = DicomFile.Open(filePath);
        short[] hu = DicomPixelReader.ReadHuValues(dicomFile.Dataset);
        // Two bytes per voxel; a 512x512 slice gives 524288 bytes.
        var bytes = new byte[hu.Length * sizeof(short)];
        // BlockCopy keeps the host's byte order, so the bytes are little-endian only on
        // little-endian machines.
        Buffer.BlockCopy(hu, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    /// <summary>
    /// Export one slice as a windowed JPEG (legacy 2D path).
    /// </summary>
    public static byte[] ExportJpegPixelData(string filePath, double? windowCenter, double? windowWidth)
    {
        var renderer = new DicomImageRenderer();
        return renderer.RenderInstanceToJpeg(filePath, windowCenter, windowWidth, quality: 90);
    }
}
