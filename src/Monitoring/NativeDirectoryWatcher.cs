/*
 * Watches directory trees on Windows. Each directory is opened with CreateFileW, and a blocking
 * ReadDirectoryChangesW loop runs for it on its own thread-pool task. The loop raises FileChanged,
 * on that background thread, with the full path of each file that was added, modified or renamed
 * into place and still exists. WatchDirectories replaces the whole set: it first stops every
 * current watcher, then starts one per distinct existing directory. Stopping cancels the token,
 * cancels the pending read with CancelIoEx, disposes the handle, and then waits briefly for each
 * loop.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace EZ_DicomWatch.Monitoring;

public sealed class NativeDirectoryWatcher : IDisposable
{
    private const uint FILE_LIST_DIRECTORY = 0x0001;
    private const uint FILE_SHARE_READ = 0x00000001;
    private const uint FILE_SHARE_WRITE = 0x00000002;
    private const uint FILE_SHARE_DELETE = 0x00000004;
    private const uint OPEN_EXISTING = 3;
    private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
    private const uint FILE_FLAG_OVERLAPPED = 0x40000000;
    private const uint FILE_NOTIFY_CHANGE_FILE_NAME = 0x00000001;
    private const uint FILE_NOTIFY_CHANGE_DIR_NAME = 0x00000002;
    private const uint FILE_NOTIFY_CHANGE_SIZE = 0x00000008;
    private const uint FILE_NOTIFY_CHANGE_LAST_WRITE = 0x00000010;

    /// <summary>
    /// One entry per watched directory. The token source and handle are kept so StopAll can cancel
    /// and close them.
    /// </summary>
    private readonly List<(string Directory, Task Task, CancellationTokenSource Cts, SafeHandle Handle)> _watchers = new();
    private readonly ILogger<NativeDirectoryWatcher> _logger;

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateFileW(
        string lpFileName,
        uint dwDesiredAccess,
        uint dwShareMode,
        nint lpSecurityAttributes,
        uint dwCreationDisposition,
        uint dwFlagsAndAttributes,
        nint hTemplateFile);

    [DllImport("kernel32.dll", EntryPoint = "ReadDirectoryChangesW", SetLastError = true)]
    private static extern bool ReadDirectoryChangesW(
        SafeHandle hDirectory,
        byte[] lpBuffer,
        uint nBufferLength,
        bool bWatchSubtree,
        uint dwNotifyFilter,
        out uint lpBytesReturned,
        nint lpOverlapped,
        nint lpCompletionRoutine);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CancelIoEx(SafeHandle hFile, nint lpOverlapped);

    public event EventHandler<string>? FileChanged;

    public NativeDirectoryWatcher(ILogger<NativeDirectoryWatcher> logger)
    {
        _logger = logger;
    }

    public void WatchDirectories(IEnumerable<string> directories)
    {
        StopAll();

        // Paths that differ only in case are watched once.
        foreach (var directory in directories.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(directory))
            {
                _logger.LogWarning("监控目录不存在，已跳过: {Directory}", directory);
                continue;
            }

            StartWatching(directory);
        }
    }

    private void StartWatching(string directory)
    {
        var cts = new CancellationTokenSource();
        var handle = CreateDirectoryHandle(directory);
        if (handle.IsInvalid)
        {
            _logger.LogError("无法打开目录进行监控: {Directory}", directory);
            cts.Dispose();
            return;
        }

        // The loop blocks inside the native call, so it runs on the thread pool. The token given
        // to Task.Run only stops the task from starting if it is already cancelled.
        var task = Task.Run(() => WatchLoop(directory, handle, cts.Token), cts.Token);
        _watchers.Add((directory, task, cts, handle));
        _logger.LogInformation("已开始 ReadDirectoryChangesW 监控: {Directory}", directory);
    }

    private void WatchLoop(string directory, SafeHandle handle, CancellationToken cancellationToken)
    {
        // One 64 KB buffer is reused for every read. Each successful read overwrites it before it
        // is parsed.
        var buffer = new byte[64 * 1024];

        while (!cancellationToken.IsCancellationRequested)
        {
            // With no OVERLAPPED structure, and a handle opened without the overlapped flag, this
            // call blocks until changes arrive or the read is cancelled. bWatchSubtree extends the
            // watch to all subdirectories.
            bool ok = ReadDirectoryChangesW(
                handle,
                buffer,
                (uint)buffer.Length,
                bWatchSubtree: true,
                dwNotifyFilter: FILE_NOTIFY_CHANGE_FILE_NAME | FILE_NOTIFY_CHANGE_DIR_NAME |
                               FILE_NOTIFY_CHANGE_SIZE | FILE_NOTIFY_CHANGE_LAST_WRITE,
                out uint bytesReturned,
                IntPtr.Zero,
                IntPtr.Zero);

            if (!ok)
            {
                int err = Marshal.GetLastWin32Error();
                // This code is expected when StopAll cancels the read, so only other errors are
                // logged.
                if (err != 995) // ERROR_OPERATION_ABORTED
                {
                    _logger.LogWarning("ReadDirectoryChangesW 失败: {Directory}, Error={Error}", directory, err);
                }

                // Pauses before retrying so a persistent error does not spin. After a cancel, the
                // loop condition then ends the loop.
                Thread.Sleep(1000);
                continue;
            }

            if (bytesReturned > 0) // 0 字节：缓冲区溢出，本次变更已丢失（由定时扫描补上），不能重读旧内容
            {
                ParseNotifications(directory, buffer);
            }
        }
    }

    /// <summary>
    /// Walks the FILE_NOTIFY_INFORMATION records. Each record holds the byte offset to the next
    /// record, the action, and the name length in bytes, followed by the UTF-16 name relative to
    /// the watched directory. A name length of 20 bytes gives a 10-character name.
    /// </summary>
    private void ParseNotifications(string directory, byte[] buffer)
    {
        int offset = 0;
        while (true)
        {
            int nextEntryOffset = BitConverter.ToInt32(buffer, offset);
            int action = BitConverter.ToInt32(buffer, offset + 4);
            int fileNameLength = BitConverter.ToInt32(buffer, offset + 8);
            string fileName = Encoding.Unicode.GetString(buffer, offset + 12, fileNameLength);

            // Only added (1), modified (3) and renamed-new-name (5) actions are reported; removals
            // and old names are skipped.
            if (action is 1 or 3 or 5)
            {
                var fullPath = Path.Combine(directory, fileName);
                // File.Exists is false for directories and for files already deleted, so neither
                // is reported.
                if (File.Exists(fullPath))
                {
                    FileChanged?.Invoke(this, fullPath);
                }
            }

            // A next-entry offset of zero marks the last record in this read.
            if (nextEntryOffset == 0)
            {
                break;
            }

            offset += nextEntryOffset;
        }
    }

    /// <summary>
    /// Returns a handle that owns the native handle. If CreateFileW fails, the handle is invalid,
    /// and StartWatching checks for that.
    /// </summary>
    private static SafeFileHandle CreateDirectoryHandle(string directory)
    {
        var handle = CreateFileW(
            directory,
            FILE_LIST_DIRECTORY,
            FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE,
            IntPtr.Zero,
            OPEN_EXISTING,
            FILE_FLAG_BACKUP_SEMANTICS, // 同步读取：不带 FILE_FLAG_OVERLAPPED
            IntPtr.Zero);

        return new SafeFileHandle(handle, true);
    }

    private void StopAll()
    {
        if (_watchers.Count == 0)
        {
            return;
        }

        // Takes a snapshot and clears the list first, so the list is empty before any waiting
        // starts.
        var toStop = _watchers.ToList();
        _watchers.Clear();

        foreach (var (_, _, cts, handle) in toStop)
        {
            cts.Cancel();
            CancelIoEx(handle, IntPtr.Zero); // 唤醒阻塞中的 ReadDirectoryChangesW，句柄才能关闭
            handle.Dispose();
        }

        foreach (var (_, task, cts, _) in toStop)
        {
            try
            {
                // Waits at most two seconds per task. Exceptions from a faulted task are swallowed
                // so that each token source is still disposed.
                task.Wait(TimeSpan.FromSeconds(2));
            }
            catch (AggregateException)
            {
            }

            cts.Dispose();
        }
    }

    public void Dispose()
    {
        StopAll();
    }
}
