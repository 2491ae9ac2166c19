using System.IO;
using EZ_DicomWatch.Data.Models;

namespace EZ_DicomWatch.Services;

public sealed class DicomPackageService
{
    public Task<bool> WriteStudyZipAsync(string studyInstanceUid, Stream output, string compression, CancellationToken cancellationToken = default)
    {
        throw new NotImplementedException();
    }

    public Task<string?> ResolveDicomFilePathAsync(InstanceRecord instance, CancellationToken cancellationToken = default)
    {
        throw new NotImplementedException();
    }
}
