using EZ_DicomWatch.Data;
using EZ_DicomWatch.Data.Models;

namespace EZ_DicomWatch.Services;

public sealed class InstancePathResolver
{
    public Task<string?> ResolveInstancePathAsync(InstanceRecord instance, CancellationToken cancellationToken = default)
    {
        throw new NotImplementedException();
    }

    public Task<IReadOnlyList<string>> ResolveStudyInstancePathsAsync(string studyInstanceUid, CancellationToken cancellationToken = default)
    {
        throw new NotImplementedException();
    }
}
