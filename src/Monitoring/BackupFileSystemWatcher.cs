/*
 * Runs one recursive FileSystemWatcher per watched directory and raises FileChanged with a file
 * path for each created, changed or renamed file. WatchDirectories replaces the whole watcher set
 * under a lock, skipping missing directories and case-insensitive duplicates. A created or renamed
 * directory is expanded into the files already inside it. Every path is checked to exist as a file
 * when the event is handled, so directories and deleted files are never reported. Handlers run on
 * the watchers' own threads.
 */
using System.IO;

namespace EZ_DicomWatch.Monitoring;

/// <summary>FileSystemWatcher 兜底监控（含子目录），与原生监控互补。</summary>
public sealed class BackupFileSystemWatcher : IDisposable
{
    private readonly List<FileSystemWatcher> _watchers = new();
    private readonly object _sync = new();

    public event EventHandler<string>? FileChanged;

    public void WatchDirectories(IEnumerable<string> directories)
    {
        lock (_sync)
        {
            // Calling this again replaces the previous set instead of adding to it.
            StopAll();
            foreach (var directory in directories.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // A missing directory is skipped until the next call to WatchDirectories.
                if (!Directory.Exists(directory))
                {
                    continue;
                }

                var watcher = new FileSystemWatcher(directory)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    InternalBufferSize = 64 * 1024
                };
                watcher.Created += OnArrived;
                watcher.Changed += OnChanged;
                watcher.Renamed += OnArrived;
                watcher.EnableRaisingEvents = true;
                _watchers.Add(watcher);
            }
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            StopAll();
        }
    }

    /// <summary>
    /// Change events for directories are dropped by Raise's file-existence check.
    /// </summary>
    private void OnChanged(object sender, FileSystemEventArgs e) => Raise(e.FullPath);

    // 整个目录被拷入/移入时只有目录事件：逐个上报其中已有的文件
    private void OnArrived(object sender, FileSystemEventArgs e)
    {
        // A non-directory path is reported as a single file; if it is already gone, Raise drops
        // it.
        if (!Directory.Exists(e.FullPath))
        {
            Raise(e.FullPath);
            return;
        }

        try
        {
            // If enumeration fails partway, the files already reported stay reported.
            foreach (var file in Directory.EnumerateFiles(e.FullPath, "*", SearchOption.AllDirectories))
            {
                Raise(file);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private void Raise(string fullPath)
    {
        if (File.Exists(fullPath))
        {
            FileChanged?.Invoke(this, fullPath);
        }
    }

    private void StopAll()
    {
        foreach (var watcher in _watchers)
        {
            // Raising is switched off before disposal, so no handler starts on a watcher that is
            // being torn down.
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();
        }

        _watchers.Clear();
    }
}
