using System.IO;

namespace EZ_DicomWatch.Services;

public static class DicomArchiveHelper
{
    public static bool IsCompressedArchivePath(string path)
    {
        throw new NotImplementedException();
    }

    public static Stream OpenArchiveReadStream(string path)
    {
        throw new NotImplementedException();
    }

    public static string ToLogicalDicomFileName(string path)
    {
        throw new NotImplementedException();
    }
}
