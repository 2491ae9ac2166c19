/*
 * Streams a study's DICOM instances into a ZIP archive written to an output stream, and resolves
 * instance files for callers that have no study record. The archive service maps each instance to
 * a file path. ZipArchive writes synchronously into a private in-memory sink. The sink is drained
 * asynchronously to the output after every copied chunk and once more after the archive is
 * disposed, so the output stream only ever receives asynchronous writes.
 */
using System.IO;
using System.IO.Compression;
using EZ_DicomWatch.Data;
using EZ_DicomWatch.Data.Models;

namespace EZ_DicomWatch.Services;

public sealed class DicomPackageService
{
    private readonly SqliteDatabase _database;
    private readonly StudyArchiveService _archiveService;

    public DicomPackageService(SqliteDatabase database, StudyArchiveService archiveService)
    {
        _database = database;
        _archiveService = archiveService;
    }

    /// <summary>把 Study 的 DICOM 逐个写入 ZIP（异步写出响应流）；gz 归档副本解压后以 .dcm 逻辑名写入。</summary>
    public async Task<bool> WriteStudyZipAsync(string studyInstanceUid, Stream output, string compression, CancellationToken cancellationToken = default)
    {
        var study = await _database.GetStudyAsync(studyInstanceUid, cancellationToken).ConfigureAwait(false);
        // A missing study and a study with no resolvable files both return false before anything
        // is written to the output, so the caller can still choose a different response.
        if (study is null)
        {
            return false;
        }

        var instances = await _database.GetInstancesByStudyAsync(studyInstanceUid, cancellationToken).ConfigureAwait(false);
        var files = instances
            .Select(instance => (Instance: instance, Path: _archiveService.ResolveInstanceFilePath(study, instance)))
            .Where(f => f.Path != null)
            .ToList();
        if (files.Count == 0)
        {
            return false;
        }

        // Only the word "deflate" (any case) compresses entries; any other value, including an
        // unknown one, stores them uncompressed.
        var level = compression.Equals("deflate", StringComparison.OrdinalIgnoreCase)
            ? CompressionLevel.Optimal
            : CompressionLevel.NoCompression;
        // The same set is passed to every GetPackageEntryName call, so each entry name is chosen
        // against the names already used in this archive, compared case-insensitively.
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sink = new BufferedSinkStream();
        var buffer = new byte[81920];
        // leaveOpen keeps the sink alive after the archive is disposed, because disposal writes
        // the archive's closing bytes into the sink and the final drain below still has to send
        // them.
        using (var zip = new ZipArchive(sink, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (instance, path) in files)
            {
                var entry = zip.CreateEntry(StudyArchiveService.GetPackageEntryName(path!, instance, usedNames), level);
                using var entryStream = entry.Open();
                await using var source = DicomArchiveHelper.OpenArchiveReadStream(path!);
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    // This write goes synchronously through the entry stream into the sink, never
                    // to the output directly.
                    entryStream.Write(buffer, 0, read);
                    // Draining after every chunk sends the bytes ZipArchive has produced so far,
                    // instead of holding the whole archive in memory.
                    await sink.DrainToAsync(output, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        // Sends the bytes written when the archive was disposed; without this drain the client
        // would receive a truncated ZIP.
        await sink.DrainToAsync(output, cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>ZipArchive 只做同步写入：先写进内存，再分块异步写出到响应流（Kestrel 禁止同步写）。</summary>
    private sealed class BufferedSinkStream : Stream
    {
        /// <summary>
        /// Holds the bytes written since the last drain.
        /// </summary>
        private readonly MemoryStream _pending = new();

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        /// <summary>
        /// Write-only and not seekable; length and position are not tracked.
        /// </summary>
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public async Task DrainToAsync(Stream output, CancellationToken cancellationToken)
        {
            if (_pending.Length == 0)
            {
                return;
            }

            // GetBuffer avoids a copy, and the slice is limited to Length because the underlying
            // buffer can be larger than the data in it.
            await output.WriteAsync(_pending.GetBuffer().AsMemory(0, (int)_pending.Length), cancellationToken).ConfigureAwait(false);
            // Truncating to zero also moves the position back to the start, so the next write
            // reuses the same buffer from offset 0.
            _pending.SetLength(0);
        }

        public override void Write(byte[] buffer, int offset, int count) => _pending.Write(buffer, offset, count);
        /// <summary>
        /// Has nothing to do, because bytes leave the sink only through DrainToAsync.
        /// </summary>
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    /// <summary>无 Study 记录的实例：归档副本或原始文件中可读的那个。</summary>
    public Task<string?> ResolveDicomFilePathAsync(InstanceRecord instance, CancellationToken cancellationToken = default)
    {
        // Builds a stub study that carries only the UID, so path resolution works from the
        // instance alone; the lookup runs synchronously and is returned as a completed task.
        var study = new StudyRecord { StudyInstanceUid = instance.StudyInstanceUid };
        return Task.FromResult(_archiveService.ResolveInstanceFilePath(study, instance));
    }
}
