namespace EZ_DicomWatch.Discovery;

public sealed class DicomFolderScanner
{
    public IReadOnlyList<DiscoveredCtDirectory> Scan(bool quick, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }
}
