namespace EZ_DicomWatch.Dicom;

public sealed class DicomMetadataExtractor
{
    public Task<DicomMetadata?> ExtractAsync(string filePath, CancellationToken cancellationToken = default)
    {
        throw new NotImplementedException();
    }
}

public sealed class DicomMetadata
{
    public string MetadataJson { get; init; } = string.Empty;
}
