/*
 * Recognises archive copies stored gzip-compressed by their case-insensitive .gz suffix, opens any
 * archive copy as a stream of plain DICOM bytes, and maps a copy's path back to its logical DICOM
 * file name.
 */
using System.IO;
using System.IO.Compression;

namespace EZ_DicomWatch.Services;

public static class DicomArchiveHelper
{
    private const string CompressedExtension = ".gz";

    public static bool IsCompressedArchivePath(string path)
    {
        return path.EndsWith(CompressedExtension, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>打开归档文件；.gz 副本返回解压后的 DICOM 字节流。</summary>
    public static Stream OpenArchiveReadStream(string path)
    {
        // Sharing ReadWrite and Delete lets the copy stay readable while other code writes or
        // removes it; the caller owns and disposes the returned stream.
        var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920, useAsync: true);
        return IsCompressedArchivePath(path) ? new GZipStream(file, CompressionMode.Decompress) : file;
    }

    public static string ToLogicalDicomFileName(string path)
    {
        var fileName = Path.GetFileName(path);
        // For example "scan.dcm.gz" becomes "scan.dcm", and "scan.dcm" is returned unchanged.
        return IsCompressedArchivePath(fileName) ? fileName[..^CompressedExtension.Length] : fileName;
    }
}
