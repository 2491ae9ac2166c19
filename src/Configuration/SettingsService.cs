/*
 * Owns the user's persisted settings. It loads them from a JSON file, merges them with defaults
 * bound from configuration, and hands out copies, snapshots and merged option objects. The
 * constructor first reads the defaults, then builds default user settings, then loads or creates
 * the file, and finally moves storage off the system drive when that policy applies; each step
 * reads what the previous one set. Public methods that touch the in-memory settings take one lock,
 * and each save normalizes the settings, writes the file and only then swaps in the new object.
 * Save raises SettingsChanged on a thread-pool thread, but the silent persist path does not.
 */
using System.Text.Json;
using EZ_DicomWatch.Services;
using Microsoft.Extensions.Configuration;

namespace EZ_DicomWatch.Configuration;

public sealed class SettingsService
{
    private UserSettings _userSettings;
    /// <summary>
    /// Bound from the EzDicomWatchOptions.SectionName section, or a fresh default instance when
    /// that section is absent; it is read-only after construction, so it is read without the lock.
    /// </summary>
    private readonly EzDicomWatchOptions _defaults;
    /// <summary>
    /// Guards _userSettings and is held across file writes, so two saves cannot interleave.
    /// </summary>
    private readonly object _sync = new();

    public SettingsService(IConfiguration configuration)
    {
        // Must run first, because CreateDefaultUserSettings and NormalizeUserSettings read
        // _defaults for the port and the watch list.
        _defaults = configuration.GetSection(EzDicomWatchOptions.SectionName).Get<EzDicomWatchOptions>() ?? new EzDicomWatchOptions();
        _userSettings = CreateDefaultUserSettings();
        // Load may call Save, which uses the static JsonOptions and this lock; both are
        // initialized before this constructor body runs.
        Load();
        // Runs after Load, so it corrects the loaded values and not only the defaults.
        MigrateStorageOffSystemDriveIfNeeded();
    }

    /// <summary>
    /// Raised on a thread-pool thread by Save and NotifyWatchDirectoriesChanged, so handlers run
    /// off the caller's thread.
    /// </summary>
    public event EventHandler? SettingsChanged;

    /// <summary>布局/设置写入后通知观察者（如刷新目录树），不阻塞 UI 线程。</summary>
    public void NotifyWatchDirectoriesChanged()
    {
        // The task is discarded, so an exception thrown by a handler never reaches the caller.
        _ = Task.Run(() => SettingsChanged?.Invoke(this, EventArgs.Empty));
    }

    public DirectorySettingsSnapshot GetSnapshot()
    {
        lock (_sync)
        {
            // Built under the lock so all directory fields come from the same settings instance;
            // blank fields are filled from StorageDriveSelector at call time.
            return BuildSnapshot(_userSettings);
        }
    }

    public UserSettings GetUserSettings()
    {
        lock (_sync)
        {
            // Returns a copy with its own WatchDirectories array, so a caller can edit it and pass
            // it to Save without touching the live settings.
            return new UserSettings
            {
                AppDataDirectory = _userSettings.AppDataDirectory,
                WatchDirectories = _userSettings.WatchDirectories.ToArray(),
                ArchiveDirectory = _userSettings.ArchiveDirectory,
                PhotoExportDirectory = _userSettings.PhotoExportDirectory,
                HttpPort = _userSettings.HttpPort,
                ServerAccessRole = _userSettings.ServerAccessRole,
                ServerAccessRoleConfigured = _userSettings.ServerAccessRoleConfigured,
                AutoStartPromptCompleted = _userSettings.AutoStartPromptCompleted,
                AutoStartEnabled = _userSettings.AutoStartEnabled,
                InitialDirectoryScanCompleted = _userSettings.InitialDirectoryScanCompleted
            };
        }
    }

    public bool IsInitialDirectoryScanCompleted()
    {
        lock (_sync)
        {
            return _userSettings.InitialDirectoryScanCompleted;
        }
    }

    public void MarkInitialDirectoryScanCompleted()
    {
        lock (_sync)
        {
            // When the flag is already set, returning early skips rewriting the file.
            if (_userSettings.InitialDirectoryScanCompleted)
            {
                return;
            }

            _userSettings.InitialDirectoryScanCompleted = true;
        }

        // Runs after the first lock is released; PersistUserSettingsSilent takes the lock again
        // and copies whatever state is current at that point.
        PersistUserSettingsSilent();
    }

    private void PersistUserSettingsSilent()
    {
        // 读取、写文件与替换在同一把锁内：并发保存不会互相覆盖对方的修改
        lock (_sync)
        {
            // Normalizes a copy. If the file write throws, _userSettings is not replaced and the
            // exception reaches the caller.
            var snap = new UserSettings
            {
                AppDataDirectory = _userSettings.AppDataDirectory,
                WatchDirectories = _userSettings.WatchDirectories.ToArray(),
                ArchiveDirectory = _userSettings.ArchiveDirectory,
                PhotoExportDirectory = _userSettings.PhotoExportDirectory,
                HttpPort = _userSettings.HttpPort,
                ServerAccessRole = _userSettings.ServerAccessRole,
                ServerAccessRoleConfigured = _userSettings.ServerAccessRoleConfigured,
                AutoStartPromptCompleted = _userSettings.AutoStartPromptCompleted,
                AutoStartEnabled = _userSettings.AutoStartEnabled,
                InitialDirectoryScanCompleted = _userSettings.InitialDirectoryScanCompleted
            };

            var normalized = NormalizeUserSettings(snap);
            var userSettingsFile = ResolveUserSettingsFile();
            // The null-forgiving operator relies on the path being built from a folder plus a file
            // name.
            EnsureDirectory(Path.GetDirectoryName(userSettingsFile)!);
            File.WriteAllText(userSettingsFile, JsonSerializer.Serialize(normalized, JsonOptions));
            _userSettings = normalized;
        }
    }

    public bool IsServerAccessRoleConfigured()
    {
        lock (_sync)
        {
            // Needs both the flag and a valid stored role; a flag that is set alongside a role
            // failing IsValid counts as not configured.
            return _userSettings.ServerAccessRoleConfigured && ServerAccessRoles.IsValid(_userSettings.ServerAccessRole);
        }
    }

    public string GetServerAccessRole()
    {
        lock (_sync)
        {
            // The role always goes through Normalize, even when none has been chosen; use
            // IsServerAccessRoleConfigured to tell those two cases apart.
            return ServerAccessRoles.Normalize(_userSettings.ServerAccessRole);
        }
    }

    public string GetServerAccessDisplayName()
    {
        return ServerAccessRoles.GetDisplayName(GetServerAccessRole());
    }

    public void SaveServerAccessRole(string roleCode)
    {
        // Normalized before the lock is taken; the configured flag is set whatever roleCode was.
        var normalized = ServerAccessRoles.Normalize(roleCode);
        lock (_sync)
        {
            _userSettings.ServerAccessRole = normalized;
            _userSettings.ServerAccessRoleConfigured = true;
        }

        // Persisting this way does not raise SettingsChanged, so observers are not told about the
        // role change.
        PersistUserSettingsSilent();
    }

    public bool IsAutoStartPromptCompleted()
    {
        lock (_sync)
        {
            return _userSettings.AutoStartPromptCompleted;
        }
    }

    public bool IsAutoStartEnabled()
    {
        lock (_sync)
        {
            return _userSettings.AutoStartEnabled;
        }
    }

    public void SaveAutoStartPreference(bool enabled)
    {
        lock (_sync)
        {
            // Marking the prompt completed together with the choice lets Save keep both values
            // even if a later caller passes stale ones.
            _userSettings.AutoStartPromptCompleted = true;
            _userSettings.AutoStartEnabled = enabled;
        }

        PersistUserSettingsSilent();
        // Runs after the preference is on disk; if persisting throws, this call is skipped.
        RandomStartupService.ApplyUserPreference(enabled);
    }

    public EzDicomWatchOptions GetEffectiveOptions()
    {
        lock (_sync)
        {
            // Builds a fresh options object on each call, which is what lets
            // RuntimeOptionsProvider.Value reflect the latest saved settings.
            return MergeOptions(_userSettings);
        }
    }

    public string[] GetWatchDirectories()
    {
        lock (_sync)
        {
            // Here relative entries resolve against AppContext.BaseDirectory, not against the
            // current directory that NormalizeUserSettings uses.
            return ResolveWatchDirectories(_userSettings.WatchDirectories);
        }
    }

    public string ResolveAppDataDirectory()
    {
        return GetSnapshot().AppDataDirectory;
    }

    /// <summary>
    /// Matches DirectorySettingsSnapshot.DatabasePath, since both combine the snapshot's app-data
    /// directory with this file name.
    /// </summary>
    public string ResolveDatabasePath() => Path.Combine(ResolveAppDataDirectory(), "ez_dicomwatch.db");

    public string ResolveArchiveDirectory()
    {
        lock (_sync)
        {
            // A blank value means no explicit choice, so the method falls back to the preferred
            // archive folder under StorageDriveSelector's current storage root.
            if (!string.IsNullOrWhiteSpace(_userSettings.ArchiveDirectory))
            {
                return NormalizeDirectory(_userSettings.ArchiveDirectory);
            }

            return NormalizeDirectory(StorageDriveSelector.GetPreferredArchiveDirectory());
        }
    }

    public string ResolvePhotoExportDirectory()
    {
        lock (_sync)
        {
            // Uses the same blank-means-default fallback as the archive folder, with the
            // PhotoExport subfolder.
            if (!string.IsNullOrWhiteSpace(_userSettings.PhotoExportDirectory))
            {
                return NormalizeDirectory(_userSettings.PhotoExportDirectory);
            }

            return NormalizeDirectory(StorageDriveSelector.GetPreferredPhotoExportDirectory());
        }
    }

    public string ResolveUserSettingsFile()
    {
        // Looked up afresh on each call; the preferred root depends on which fixed drives are
        // present, so adding or removing a drive can change which file is used.
        var preferred = Path.Combine(GetDefaultAppDataDirectory(), "user-settings.json");
        if (File.Exists(preferred))
        {
            return preferred;
        }

        // Falls back to an existing file in the LocalApplicationData location. When neither file
        // exists, the preferred path is returned so the first save creates it there.
        var legacy = Path.Combine(StorageDriveSelector.GetLegacyLocalAppDataDirectory(), "user-settings.json");
        return File.Exists(legacy) ? legacy : preferred;
    }

    public bool Save(UserSettings settings)
    {
        lock (_sync)
        {
            // Completion flags only move from false to true, so a caller holding an older copy
            // cannot reset them. Example: the stored ServerAccessRoleConfigured is true with role
            // ct, and the incoming settings have false; the incoming object gets true and ct
            // before normalization. These edits also change the caller's object.
            if (!settings.InitialDirectoryScanCompleted && _userSettings.InitialDirectoryScanCompleted)
            {
                settings.InitialDirectoryScanCompleted = true;
            }

            if (!settings.ServerAccessRoleConfigured && _userSettings.ServerAccessRoleConfigured)
            {
                settings.ServerAccessRoleConfigured = true;
                settings.ServerAccessRole = _userSettings.ServerAccessRole;
            }

            if (!settings.AutoStartPromptCompleted && _userSettings.AutoStartPromptCompleted)
            {
                settings.AutoStartPromptCompleted = true;
                settings.AutoStartEnabled = _userSettings.AutoStartEnabled;
            }

            var normalized = NormalizeUserSettings(settings);
            // Creates the app-data, archive and photo folders before the write; a blank archive or
            // photo path is skipped.
            EnsureDirectories(normalized);
            var userSettingsFile = ResolveUserSettingsFile();
            EnsureDirectory(Path.GetDirectoryName(userSettingsFile)!);
            File.WriteAllText(userSettingsFile, JsonSerializer.Serialize(normalized, JsonOptions));
            _userSettings = normalized;
        }

        // Raised after the lock is released and on a thread-pool thread, so a handler that calls
        // back into this service does not wait on _sync held by the caller.
        _ = Task.Run(() => SettingsChanged?.Invoke(this, EventArgs.Empty));
        // Returns true once the file is written; a failure surfaces as an exception rather than as
        // false.
        return true;
    }

    /// <summary>
    /// Picks new app-data, archive and photo folders under the lock, and persists and creates them
    /// only when something changed. Example: with fixed drives C and D and app data stored on C,
    /// app data moves to the storage root on D. An archive at &lt;old app data&gt;\Archive follows
    /// it as &lt;new root&gt;\Archive. An archive the user placed elsewhere on C is moved by
    /// TryRelocateOffSystemDrive and keeps its folder name.
    /// </summary>
    private void MigrateStorageOffSystemDriveIfNeeded()
    {
        var changed = false;
        lock (_sync)
        {
            var preferredAppData = NormalizeDirectory(StorageDriveSelector.GetPreferredAppDataDirectory());
            var currentAppData = NormalizeDirectory(
                string.IsNullOrWhiteSpace(_userSettings.AppDataDirectory)
                    ? preferredAppData
                    : _userSettings.AppDataDirectory);

            // Under the avoid policy, an app-data folder on the system drive is replaced by the
            // preferred root; a blank value is replaced whatever the policy.
            if (StorageDriveSelector.ShouldAvoidSystemDrive() && StorageDriveSelector.IsOnSystemDrive(currentAppData))
            {
                currentAppData = preferredAppData;
                changed = true;
            }
            else if (string.IsNullOrWhiteSpace(_userSettings.AppDataDirectory))
            {
                currentAppData = preferredAppData;
                changed = true;
            }

            // The raw stored value, possibly blank, used below to tell which folders lived under
            // the old app-data directory.
            var previousAppData = _userSettings.AppDataDirectory;
            if (!string.Equals(_userSettings.AppDataDirectory, currentAppData, StringComparison.OrdinalIgnoreCase))
            {
                _userSettings.AppDataDirectory = currentAppData;
                changed = true;
            }

            // Blank archive or photo paths become subfolders of the chosen app-data directory.
            var archive = string.IsNullOrWhiteSpace(_userSettings.ArchiveDirectory)
                ? Path.Combine(currentAppData, "Archive")
                : NormalizeDirectory(_userSettings.ArchiveDirectory);
            var photo = string.IsNullOrWhiteSpace(_userSettings.PhotoExportDirectory)
                ? Path.Combine(currentAppData, "PhotoExport")
                : NormalizeDirectory(_userSettings.PhotoExportDirectory);

            if (StorageDriveSelector.ShouldAvoidSystemDrive())
            {
                if (StorageDriveSelector.TryRelocateOffSystemDrive(archive, "Archive", out var movedArchive))
                {
                    archive = movedArchive;
                }

                if (StorageDriveSelector.TryRelocateOffSystemDrive(photo, "PhotoExport", out var movedPhoto))
                {
                    photo = movedPhoto;
                }
            }

            // 只把原先位于旧数据目录下的归档/照片目录随数据目录迁移；用户另选的目录保持不变
            if (!IsUnderRoot(archive, currentAppData) && IsUnderRoot(archive, previousAppData))
            {
                // When previousAppData was blank, IsUnderRoot returns false, so nothing is pulled
                // along on a first run.
                archive = Path.Combine(currentAppData, "Archive");
            }

            if (!IsUnderRoot(photo, currentAppData) && IsUnderRoot(photo, previousAppData))
            {
                photo = Path.Combine(currentAppData, "PhotoExport");
            }

            // The comparison ignores case, so a change in letter case alone does not count as a
            // change.
            if (!string.Equals(_userSettings.ArchiveDirectory, archive, StringComparison.OrdinalIgnoreCase))
            {
                _userSettings.ArchiveDirectory = archive;
                changed = true;
            }

            if (!string.Equals(_userSettings.PhotoExportDirectory, photo, StringComparison.OrdinalIgnoreCase))
            {
                _userSettings.PhotoExportDirectory = photo;
                changed = true;
            }
        }

        if (!changed)
        {
            return;
        }

        // Runs outside the first lock; PersistUserSettingsSilent normalizes and writes the updated
        // fields.
        PersistUserSettingsSilent();
        try
        {
            // Folder creation failures are swallowed so the constructor still completes; a later
            // Save creates the folders again.
            EnsureDirectory(_userSettings.AppDataDirectory);
            EnsureDirectory(_userSettings.ArchiveDirectory);
            EnsureDirectory(_userSettings.PhotoExportDirectory);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Compares trimmed full paths case-insensitively. The separator after the root keeps
    /// D:\Data\Archive2 from counting as under D:\Data\Archive. Any exception, including the one a
    /// blank root causes, yields false.
    /// </summary>
    private static bool IsUnderRoot(string path, string root)
    {
        try
        {
            var fullPath = Path.GetFullPath(path).TrimEnd('\\', '/');
            var fullRoot = Path.GetFullPath(root).TrimEnd('\\', '/');
            return fullPath.Equals(fullRoot, StringComparison.OrdinalIgnoreCase) ||
                   fullPath.StartsWith($"{fullRoot}{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase) ||
                   fullPath.StartsWith($"{fullRoot}{Path.AltDirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns a new object rather than editing the input. AppDataDirectory must be non-blank,
    /// because Path.GetFullPath throws on an empty string. Blank archive and photo paths stay
    /// empty, so the resolvers fall back to StorageDriveSelector. Watch entries lose blanks, are
    /// made absolute against the process's current directory, and are deduplicated
    /// case-insensitively, keeping the first spelling. A non-positive port takes the configured
    /// default. A role from an unconfigured setting survives only if IsValid accepts it; otherwise
    /// it is cleared.
    /// </summary>
    private UserSettings NormalizeUserSettings(UserSettings settings)
    {
        return new UserSettings
        {
            AppDataDirectory = NormalizeDirectory(settings.AppDataDirectory),
            WatchDirectories = settings.WatchDirectories
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(NormalizeDirectory)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            ArchiveDirectory = string.IsNullOrWhiteSpace(settings.ArchiveDirectory) ? string.Empty : NormalizeDirectory(settings.ArchiveDirectory),
            PhotoExportDirectory = string.IsNullOrWhiteSpace(settings.PhotoExportDirectory) ? string.Empty : NormalizeDirectory(settings.PhotoExportDirectory),
            HttpPort = settings.HttpPort > 0 ? settings.HttpPort : _defaults.HttpPort,
            ServerAccessRole = settings.ServerAccessRoleConfigured
                ? ServerAccessRoles.Normalize(settings.ServerAccessRole)
                : ServerAccessRoles.IsValid(settings.ServerAccessRole)
                    ? ServerAccessRoles.Normalize(settings.ServerAccessRole)
                    : string.Empty,
            ServerAccessRoleConfigured = settings.ServerAccessRoleConfigured,
            AutoStartPromptCompleted = settings.AutoStartPromptCompleted,
            AutoStartEnabled = settings.AutoStartEnabled,
            InitialDirectoryScanCompleted = settings.InitialDirectoryScanCompleted
        };
    }

    /// <summary>
    /// AppDataDirectory is always created; archive and photo folders are created only when set.
    /// </summary>
    private static void EnsureDirectories(UserSettings settings)
    {
        EnsureDirectory(settings.AppDataDirectory);
        if (!string.IsNullOrWhiteSpace(settings.ArchiveDirectory))
        {
            EnsureDirectory(settings.ArchiveDirectory);
        }

        if (!string.IsNullOrWhiteSpace(settings.PhotoExportDirectory))
        {
            EnsureDirectory(settings.PhotoExportDirectory);
        }
    }

    /// <summary>
    /// A missing file is created from the defaults, while a file that deserializes to null leaves
    /// the defaults in memory without a write. Loaded values are not normalized here: only a blank
    /// app-data directory and a null watch list are filled in, and normalization happens on the
    /// next save.
    /// </summary>
    private void Load()
    {
        var userSettingsFile = ResolveUserSettingsFile();
        if (!File.Exists(userSettingsFile))
        {
            Save(_userSettings);
            return;
        }

        try
        {
            var loaded = JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(userSettingsFile), JsonOptions);
            if (loaded is null)
            {
                return;
            }

            lock (_sync)
            {
                _userSettings = loaded;
                if (string.IsNullOrWhiteSpace(_userSettings.AppDataDirectory))
                {
                    _userSettings.AppDataDirectory = GetDefaultAppDataDirectory();
                }

                _userSettings.WatchDirectories ??= Array.Empty<string>();
            }
        }
        catch
        {
            // 读不出的设置文件先留副本（user-settings.json.bak），再写入默认值，用户配置不会丢失
            File.Copy(userSettingsFile, userSettingsFile + ".bak", overwrite: true);
            // When parsing fails, _userSettings still holds the defaults, so they are written over
            // the unreadable file after the backup copy.
            Save(_userSettings);
        }
    }
    
    /// <summary>
    /// The starting point before Load; archive and photo stay blank so they resolve to the
    /// preferred folders.
    /// </summary>
    private UserSettings CreateDefaultUserSettings()
    {
        return new UserSettings
        {
            AppDataDirectory = GetDefaultAppDataDirectory(),
            WatchDirectories = GetDefaultWatchDirectories(),
            HttpPort = _defaults.HttpPort
        };
    }

    private static string GetDefaultAppDataDirectory()
    {
        return StorageDriveSelector.GetPreferredAppDataDirectory();
    }

    /// <summary>
    /// Keeps only rooted, non-blank configured entries, normalized and deduplicated
    /// case-insensitively; relative defaults are dropped.
    /// </summary>
    private string[] GetDefaultWatchDirectories()
    {
        if (_defaults.WatchDirectories is null || _defaults.WatchDirectories.Length == 0)
        {
            return Array.Empty<string>();
        }

        return _defaults.WatchDirectories
            .Where(path => !string.IsNullOrWhiteSpace(path) && Path.IsPathRooted(path))
            .Select(NormalizeDirectory)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Fills blanks from StorageDriveSelector at call time, so the result can differ between calls
    /// when the drive layout changes; DatabasePath always sits in the resolved app-data directory.
    /// </summary>
    private DirectorySettingsSnapshot BuildSnapshot(UserSettings settings)
    {
        var appDataDirectory = NormalizeDirectory(
            string.IsNullOrWhiteSpace(settings.AppDataDirectory) ? GetDefaultAppDataDirectory() : settings.AppDataDirectory);
        var archiveDirectory = string.IsNullOrWhiteSpace(settings.ArchiveDirectory)
            ? StorageDriveSelector.GetPreferredArchiveDirectory()
            : NormalizeDirectory(settings.ArchiveDirectory);
        var photoExportDirectory = string.IsNullOrWhiteSpace(settings.PhotoExportDirectory)
            ? StorageDriveSelector.GetPreferredPhotoExportDirectory()
            : NormalizeDirectory(settings.PhotoExportDirectory);

        return new DirectorySettingsSnapshot
        {
            AppDataDirectory = appDataDirectory,
            WatchDirectories = ResolveWatchDirectories(settings.WatchDirectories),
            ArchiveDirectory = archiveDirectory,
            PhotoExportDirectory = photoExportDirectory,
            DatabasePath = Path.Combine(appDataDirectory, "ez_dicomwatch.db"),
            UserSettingsFile = ResolveUserSettingsFile()
        };
    }

    /// <summary>
    /// Takes watch directories, port, role and database path from the user settings and every other
    /// value from _defaults, substituting a built-in fallback where a numeric default is not
    /// positive or a string is blank. Example: an IngestParallelism of 0 in configuration becomes
    /// 8, while a jitter percent of 0 is kept because that check is &gt;= 0.
    /// </summary>
    private EzDicomWatchOptions MergeOptions(UserSettings settings)
    {
        var snapshot = BuildSnapshot(settings);
        return new EzDicomWatchOptions
        {
            WatchDirectories = snapshot.WatchDirectories.ToArray(),
            HttpPort = settings.HttpPort > 0 ? settings.HttpPort : _defaults.HttpPort,
            BindAddress = _defaults.BindAddress,
            FileStabilitySeconds = _defaults.FileStabilitySeconds,
            PeriodicScanMinutes = _defaults.PeriodicScanMinutes,
            ServiceName = _defaults.ServiceName,
            ServerAccessRole = ServerAccessRoles.Normalize(settings.ServerAccessRole),
            ServerAccessDisplayName = ServerAccessRoles.GetDisplayName(settings.ServerAccessRole),
            MdnsServiceType = _defaults.MdnsServiceType,
            DatabasePath = snapshot.DatabasePath,
            ArchiveMode = string.IsNullOrWhiteSpace(_defaults.ArchiveMode) ? EzDicomWatchOptions.ArchiveModeVolumeBinary : _defaults.ArchiveMode,
            ArchiveDebounceSeconds = _defaults.ArchiveDebounceSeconds > 0 ? _defaults.ArchiveDebounceSeconds : 2,
            DefaultVolumeDownsample = _defaults.DefaultVolumeDownsample > 0 ? _defaults.DefaultVolumeDownsample : 2,
            CompressArchiveDicom = _defaults.CompressArchiveDicom,
            EnableUdpDiscovery = _defaults.EnableUdpDiscovery,
            UdpDiscoveryPort = _defaults.UdpDiscoveryPort > 0 ? _defaults.UdpDiscoveryPort : 45678,
            UdpDiscoveryServerNo = string.IsNullOrWhiteSpace(_defaults.UdpDiscoveryServerNo) ? "1" : _defaults.UdpDiscoveryServerNo,
            UdpDiscoveryServerId = _defaults.UdpDiscoveryServerId ?? string.Empty,
            UdpDiscoveryStartupWindowMinutes = _defaults.UdpDiscoveryStartupWindowMinutes > 0 ? _defaults.UdpDiscoveryStartupWindowMinutes : 5,
            UdpDiscoveryStartupBroadcastSeconds = _defaults.UdpDiscoveryStartupBroadcastSeconds > 0 ? _defaults.UdpDiscoveryStartupBroadcastSeconds : 5,
            UdpDiscoveryTransitionEndMinutes = _defaults.UdpDiscoveryTransitionEndMinutes > 0 ? _defaults.UdpDiscoveryTransitionEndMinutes : 30,
            UdpDiscoveryTransitionBroadcastSeconds = _defaults.UdpDiscoveryTransitionBroadcastSeconds > 0 ? _defaults.UdpDiscoveryTransitionBroadcastSeconds : 30,
            UdpDiscoveryKeepaliveMinutes = _defaults.UdpDiscoveryKeepaliveMinutes > 0 ? _defaults.UdpDiscoveryKeepaliveMinutes : 2,
            UdpDiscoveryJitterPercent = _defaults.UdpDiscoveryJitterPercent >= 0 ? _defaults.UdpDiscoveryJitterPercent : 20,
            AdminApiToken = _defaults.AdminApiToken,
            EnableCtDirectoryDiscovery = _defaults.EnableCtDirectoryDiscovery,
            CtDirectoryRescanMinutes = _defaults.CtDirectoryRescanMinutes > 0 ? _defaults.CtDirectoryRescanMinutes : 30,
            FastVolumeArchiveIntegrityCheck = _defaults.FastVolumeArchiveIntegrityCheck,
            ParallelVolumeBuild = _defaults.ParallelVolumeBuild,
            IngestParallelism = _defaults.IngestParallelism > 0 ? _defaults.IngestParallelism : 8,
            EnablePanoramicExport = _defaults.EnablePanoramicExport,
            EnablePlanarPhotoExport = _defaults.EnablePlanarPhotoExport
        };
    }

    /// <summary>
    /// Drops blanks, roots relative entries under the application base directory and deduplicates
    /// case-insensitively; for example, scans becomes the full path of a scans folder under
    /// AppContext.BaseDirectory.
    /// </summary>
    private static string[] ResolveWatchDirectories(IEnumerable<string> directories)
    {
        return directories
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => Path.IsPathRooted(path)
                ? NormalizeDirectory(path)
                : Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, path)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Trims whitespace, makes the path absolute and drops a trailing separator, so " D:\Scans\ "
    /// becomes D:\Scans; a blank input throws.
    /// </summary>
    private static string NormalizeDirectory(string path)
    {
        // 磁盘根（C:\、/）保留结尾分隔符，否则 C: 会被解析为该盘的当前目录
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
    }

    /// <summary>
    /// Directory.CreateDirectory also creates any missing parent folders.
    /// </summary>
    private static void EnsureDirectory(string path)
    {
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
    }

    /// <summary>
    /// Static, so it is initialized before the constructor's Load uses it. Comments and trailing
    /// commas are tolerated on read so a hand-edited file still parses; properties are written
    /// camelCase and indented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };
}
