namespace EZ_DicomWatch.Services;

public sealed class DataResetService
{
    public Task<DataResetResult> ResetAllAsync(CancellationToken cancellationToken = default)
    {
        throw new NotImplementedException();
    }
}

public sealed class DataResetResult
{
    public string DatabasePath { get; init; } = string.Empty;
    public string ArchiveDirectory { get; init; } = string.Empty;
    public int DeletedDatabaseRows { get; init; }
    public int DeletedArchiveFiles { get; init; }
    public int DeletedPhotoFiles { get; init; }
}
