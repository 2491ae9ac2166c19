/*
 * Records a file's size and modification time along with the time it was processed.
 */
namespace EZ_DicomWatch.Data.Models;

public sealed class ProcessedFileRecord
{
    public string FilePath { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public DateTime LastModifiedUtc { get; set; }
    public DateTime ProcessedAtUtc { get; set; }
}
