/*
 * Returns one process-wide icon, loaded at most once under a lock and cached so later calls get
 * the same instance. Candidate paths are produced lazily in priority order, and the first file
 * that exists and loads wins; if none does, a clone of the system application icon is cached
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace EZ_DicomWatch.Tray
{
    /// <summary>
    /// Loads the application logo (ezlog.ico) for window and tray icons, with a framework fallback.
    /// </summary>
    public static class AppIconLoader
    {
        private static readonly object Sync = new();
        private static Icon? _cached;

        public static Icon GetIcon()
        {
            lock (Sync)
            {
                if (_cached != null)
                    return _cached;

                foreach (var path in EnumerateCandidatePaths())
                {
                    try
                    {
                        // A file that exists but fails to load throws inside this try and is
                        // ignored, so the loop moves on to the next candidate.
                        if (!File.Exists(path))
                            continue;
                        _cached = new Icon(path);
                        return _cached;
                    }
                    catch
                    {
                    }
                }

                _cached = (Icon)SystemIcons.Application.Clone();
                return _cached;
            }
        }

        private static IEnumerable<string> EnumerateCandidatePaths()
        {
            yield return Path.Combine(AppContext.BaseDirectory, "ezlog.ico");
            yield return Path.Combine(AppContext.BaseDirectory, "Assets", "ezlog.ico");

            // Walk up from the executable folder (covers bin/Debug/net10.0-windows/ → repo root).
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Depth 0 is the base directory itself, so its first check repeats the earlier one;
            // the loop ends after six folders or at the filesystem root, where Parent is null.
            for (var depth = 0; depth < 6 && dir is not null; depth++)
            {
                yield return Path.Combine(dir.FullName, "ezlog.ico");
                dir = dir.Parent;
            }
        }
    }
}
