/*
 * Deletes a file, clearing its attributes first, and retries with a growing pause on I/O or access
 * errors; a file that is already absent counts as success.
 */
using System.IO;

namespace EZ_DicomWatch.Services;

public static class FileDeletionHelper
{
    /// <summary>删除文件，被占用时短暂等待后重试；返回是否已不存在。</summary>
    public static bool DeleteFileWithRetry(string path, int attempts)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                if (File.Exists(path))
                {
                    // Resetting the attributes removes the read-only flag, which would otherwise
                    // make the delete fail.
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                }

                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (attempt >= attempts)
                {
                    return false;
                }

                // With attempts = 3 the waits are 50 ms and then 100 ms, and a third failure
                // returns false; attempts of 1 or less allow a single try.
                Thread.Sleep(50 * attempt);
            }
        }
    }
}
