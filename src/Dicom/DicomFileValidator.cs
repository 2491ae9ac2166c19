/*
 * Decides by file extension alone, case-insensitively, whether a path may be DICOM; the file
 * itself is never opened.
 */
using System.IO;

namespace EZ_DicomWatch.Dicom;

public static class DicomFileValidator
{
    private static readonly HashSet<string> DicomExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".dcm", ".dicom", ".dico", ".img"
    };

    /// <summary>按扩展名判断是否可能为 DICOM 文件（与 ScanExistingDicomFilesAsync 一致）。</summary>
    public static bool IsLikelyDicomPath(string path)
    {
        // Null, blank or extensionless paths return false.
        return !string.IsNullOrWhiteSpace(path) && DicomExtensions.Contains(Path.GetExtension(path));
    }
}
