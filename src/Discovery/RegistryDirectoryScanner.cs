namespace EZ_DicomWatch.Discovery;

public sealed class RegistryDirectoryScanner
{
    public IReadOnlyList<DiscoveredCtDirectory> Scan()
    {
        throw new NotImplementedException();
    }
}
