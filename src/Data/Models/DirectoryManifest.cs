/*
 * Describes the service's directories and the rules for transferring files. Each entry pairs a key
 * with a path and a flag for whether the path exists. TransferPolicy carries defaults for archive
 * mode, packaging, preview rendering and checksum verification.
 */
namespace EZ_DicomWatch.Data.Models;

public sealed class DirectoryManifest
{
    public string Version { get; set; } = "1.0";
    public DateTime GeneratedAtUtc { get; set; }
    public IReadOnlyList<DirectoryManifestEntry> Directories { get; set; } = Array.Empty<DirectoryManifestEntry>();
    public TransferPolicy TransferPolicy { get; set; } = new();
}

public sealed class TransferPolicy
{
    /// <summary>
    /// Defaults to the same volume-binary constant that the options class uses for ArchiveMode.
    /// </summary>
    public string ArchiveMode { get; set; } = EZ_DicomWatch.Configuration.EzDicomWatchOptions.ArchiveModeVolumeBinary;
    public string PackageMode { get; set; } = "zip_store";
    public string PreviewMode { get; set; } = "jpeg_render";
    public bool VerifyChecksum { get; set; } = true;
    public string ChecksumAlgorithm { get; set; } = "SHA256";
}

public sealed class DirectoryManifestEntry
{
    public string Key { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public bool Exists { get; set; }
}
