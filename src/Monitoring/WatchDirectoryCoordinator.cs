/*
 * Joins the native Windows watcher and a BackupFileSystemWatcher behind one FileChanged event and
 * forwards any path that either one reports. Start runs under a lock: it rewires the handlers and
 * passes the same directory list to both watchers, starting the native one only on Windows. Reload
 * is the same call.
 */
namespace EZ_DicomWatch.Monitoring;

public sealed class WatchDirectoryCoordinator : IDisposable
{
    private readonly NativeDirectoryWatcher _nativeWatcher;
    private readonly BackupFileSystemWatcher _backupWatcher;
    private readonly ILogger<WatchDirectoryCoordinator> _logger;
    private readonly object _gate = new();

    public WatchDirectoryCoordinator(
        ILogger<WatchDirectoryCoordinator> logger,
        ILogger<NativeDirectoryWatcher> nativeLogger)
    {
        _logger = logger;
        _nativeWatcher = new NativeDirectoryWatcher(nativeLogger);
        _backupWatcher = new BackupFileSystemWatcher();
    }

    public event EventHandler<string>? FileChanged;

    public void Start(IEnumerable<string> directories)
    {
        lock (_gate)
        {
            // Unsubscribing before subscribing leaves exactly one handler per watcher when Start
            // runs again, so repeated reloads do not multiply events.
            _nativeWatcher.FileChanged -= OnFileChanged;
            _backupWatcher.FileChanged -= OnFileChanged;
            _nativeWatcher.FileChanged += OnFileChanged;
            _backupWatcher.FileChanged += OnFileChanged;

            // Materialized once so both watchers and the log loop see the same list and the source
            // is enumerated only once.
            var dirs = directories.ToArray();
            if (OperatingSystem.IsWindows())
            {
                _nativeWatcher.WatchDirectories(dirs);
            }

            _backupWatcher.WatchDirectories(dirs);

            foreach (var dir in dirs)
            {
                _logger.LogInformation("监控目录已启用: {Directory}", dir);
            }
        }
    }

    public void Reload(IEnumerable<string> directories)
    {
        Start(directories);
    }

    public void Dispose()
    {
        _nativeWatcher.Dispose();
        _backupWatcher.Dispose();
    }

    private void OnFileChanged(object? sender, string path)
    {
        // Re-raises the event with the coordinator as the sender.
        FileChanged?.Invoke(this, path);
    }
}
