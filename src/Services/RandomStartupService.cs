/*
 * Static helpers for starting the process: a random pause when the program is launched with the
 * autostart argument, a per-session single-instance mutex, and the current user's Windows Run
 * registry entry. The Run value is the quoted path of the running executable followed by the
 * autostart argument, so launches from that entry are recognised by the delay check. Writing,
 * repairing and health checks all compare against that same command text, case-insensitively. On
 * non-Windows systems the registry is left untouched.
 */
using Microsoft.Win32;

namespace EZ_DicomWatch.Services;

/// <summary>开机自启动（当前用户 Run 项）、随机延迟启动与单实例。</summary>
public static class RandomStartupService
{
    private const string AutoStartArgument = "--autostart";
    private const string ProductName = "EZ-DicomWatch";
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const int MinDelayMilliseconds = 1000;
    private const int MaxDelayMilliseconds = 5000;

    /// <summary>由开机启动项拉起时随机等待几秒，避免与其他开机程序同时抢占资源。</summary>
    public static void TryHandleDelayedStart(string[] args)
    {
        if (!args.Any(a => string.Equals(a, AutoStartArgument, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // Next excludes its upper bound, so the +1 makes the delay 1000 to 5000 ms inclusive.
        Thread.Sleep(Random.Shared.Next(MinDelayMilliseconds, MaxDelayMilliseconds + 1));
    }

    /// <summary>当前用户会话内的命名互斥体；已有实例持有时返回 false。</summary>
    public static bool TryAcquireSingleInstance(out Mutex mutex)
    {
        // The mutex is created already owned, and Local\ scopes it to the current session; on
        // success the caller owns it and must keep it alive while the process runs.
        mutex = new Mutex(true, @"Local\" + ProductName + ".SingleInstance", out var createdNew);
        if (createdNew)
        {
            return true;
        }

        mutex.Dispose();
        return false;
    }

    public static void ApplyUserPreference(bool enabled)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            // CreateSubKey opens the Run key or creates it if missing.
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            if (enabled)
            {
                key.SetValue(ProductName, BuildCommand());
            }
            else
            {
                // A missing value is not an error, so switching off twice is harmless.
                key.DeleteValue(ProductName, throwOnMissingValue: false);
            }
        }
        catch
        {
            // 写入失败时由 CheckHealth 报告“待修复”
        }
    }

    public static void RepairIfEnabled(bool enabled)
    {
        if (!enabled || !OperatingSystem.IsWindows())
        {
            return;
        }

        // Rewrites only when the stored command differs, for example after the executable was
        // moved, and leaves an entry that already matches alone.
        if (!string.Equals(ReadRunValue(), BuildCommand(), StringComparison.OrdinalIgnoreCase))
        {
            ApplyUserPreference(true);
        }
    }

    public static StartupHealth CheckHealth()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new StartupHealth { IsReady = false, Message = "非 Windows 系统，不支持开机启动项" };
        }

        var value = ReadRunValue();
        if (string.IsNullOrWhiteSpace(value))
        {
            return new StartupHealth { IsReady = false, Message = "未找到开机启动项" };
        }

        // An entry that exists but differs from the current command, such as one pointing at an
        // older install location, is reported as not ready.
        return string.Equals(value, BuildCommand(), StringComparison.OrdinalIgnoreCase)
            ? new StartupHealth { IsReady = true, Message = "开机启动项正常：" + value }
            : new StartupHealth { IsReady = false, Message = "开机启动项未指向当前程序：" + value };
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string? ReadRunValue()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            // A missing key or a value that is not a string both read as null.
            return key?.GetValue(ProductName) as string;
        }
        catch
        {
            return null;
        }
    }

    private static string BuildCommand()
    {
        // If the process path is unknown, an executable name in the application's base directory
        // is assumed.
        var executable = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "EZ_DicomWatch.exe");
        return $"\"{executable}\" {AutoStartArgument}";
    }
}

public sealed class StartupHealth
{
    public bool IsReady { get; init; }
    public string Message { get; init; } = string.Empty;
}
