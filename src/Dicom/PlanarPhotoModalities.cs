/*
 * Tells whether a modality string is CR, DX, PX or IO, ignoring case and surrounding whitespace;
 * null or blank gives false.
 */
namespace EZ_DicomWatch.Dicom;

/// <summary>平面片模态（CR / DX / PX / IO）：导出 JPEG 照片或原生全景。</summary>
public static class PlanarPhotoModalities
{
    private static readonly HashSet<string> Modalities = new(StringComparer.OrdinalIgnoreCase) { "CR", "DX", "PX", "IO" };

    public static bool IsPlanar(string? modality)
    {
        return !string.IsNullOrWhiteSpace(modality) && Modalities.Contains(modality.Trim());
    }
}
