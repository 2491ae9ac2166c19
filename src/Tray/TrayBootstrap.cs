/*
 * Starts the app from the entry point. It sets up WinForms and shows a splash window, builds the
 * host, and asks the first-run questions (server role, auto-start notice). It then starts the host
 * and may run a first-run quick directory scan that the user can cancel. After that it disables
 * oversized monitor roots, enables monitoring through WatchIngestGate, and hands the host to
 * TrayApplicationContext's message loop. All of this runs on the UI thread: each blocking wait is
 * paired with Application.DoEvents so the splash keeps repainting. A failure to build or start the
 * host shows a message and returns before the tray starts; later failures are mostly caught so
 * startup goes on.
 */
using System.Threading;
using EZ_DicomWatch.Configuration;
using EZ_DicomWatch.Hosting;
using EZ_DicomWatch.Monitoring;
using EZ_DicomWatch.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Forms;

namespace EZ_DicomWatch.Tray;

public static class TrayBootstrap
{
    public static void Run(string[] args)
    {
        // These process-wide WinForms settings must be applied before any window is created, so
        // they come before the splash.
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        var splash = new StartupSplashWindow();
        splash.Show();
        splash.SetStatus("启动中…");
        // Lets the splash paint before the blocking host build below.
        Application.DoEvents();

        IHost host;
        try
        {
            host = EzDicomWatchHost.BuildHost(args);
        }
        catch (Exception ex)
        {
            splash.Close();
            MessageBox.Show("服务初始化失败：" + ex.Message, "EZ-DicomWatch", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        var settings = host.Services.GetRequiredService<SettingsService>();

        // The splash is hidden while the role prompt is modal and shown again afterwards. The 400
        // ms pause leaves the saved role on screen long enough to read.
        if (!settings.IsServerAccessRoleConfigured())
        {
            splash.Hide();
            var role = ServerRoleSelectForm.ShowModal(settings.GetServerAccessRole());
            settings.SaveServerAccessRole(role);
            splash.Show();
            splash.SetStatus("已设置：" + settings.GetServerAccessDisplayName());
            Application.DoEvents();
            Thread.Sleep(400);
        }

        // On first run auto-start is turned on with only an OK button, and true is always saved.
        // On later runs the saved preference is passed to RepairIfEnabled instead.
        if (!settings.IsAutoStartPromptCompleted())
        {
            splash.Hide();
            MessageBox.Show(
                "将开启开机自启动。",
                "开机启动确认",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            settings.SaveAutoStartPreference(true);
            splash.Show();
            splash.SetStatus("已启用开机启动");
            Application.DoEvents();
            Thread.Sleep(400);
        }
        else
        {
            RandomStartupService.RepairIfEnabled(settings.IsAutoStartEnabled());
        }

        splash.SetStatus("启动中…");

        try
        {
            // Blocks the UI thread until the hosted services have started. If starting fails, the
            // host is disposed and the tray is never entered.
            host.StartAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            splash.Close();
            MessageBox.Show("服务启动失败：" + ex.Message, "EZ-DicomWatch", MessageBoxButtons.OK, MessageBoxIcon.Error);
            host.Dispose();
            return;
        }

        var ctMonitorDirectoryService = host.Services.GetRequiredService<CtMonitorDirectoryService>();
        var watchDirectoryProvider = host.Services.GetRequiredService<EffectiveWatchDirectoryProvider>();
        // If monitor directories already exist, the scan is marked complete and skipped, so later
        // launches skip this check too. If listing fails, needFirstRunScan stays true and the scan
        // runs.
        var needFirstRunScan = !settings.IsInitialDirectoryScanCompleted();
        if (needFirstRunScan)
        {
            try
            {
                var existing = ctMonitorDirectoryService.ListAsync().GetAwaiter().GetResult();
                if (existing.Count > 0)
                {
                    settings.MarkInitialDirectoryScanCompleted();
                    needFirstRunScan = false;
                }
            }
            catch
            {
                // 仍执行启动扫描
            }
        }

        if (needFirstRunScan)
        {
            splash.SetStatus("扫描中…");
            splash.BeginScanScroll("扫描文件加载中…");
            splash.SetPauseButtonVisible(true);

            var scanCts = new CancellationTokenSource();
            // Called when the splash confirms a pause. It cancels the scan token once; repeated
            // clicks find it already cancelled, and any exception from Cancel is swallowed.
            void OnPauseScan()
            {
                try
                {
                    if (!scanCts.IsCancellationRequested)
                    {
                        scanCts.Cancel();
                    }
                }
                catch
                {
                    // ignored
                }
            }

            try
            {
                var scanCancelled = false;
                splash.PauseScanConfirmed += OnPauseScan;
                try
                {
                    // Progress<T> captures the UI synchronization context that already exists
                    // because the splash was created, so each message is posted to the UI thread.
                    // It runs during the DoEvents calls in the loop below.
                    var progress = new Progress<string>(msg =>
                    {
                        try
                        {
                            splash.SetStatus("扫描中…");
                            splash.AppendScanScrollLine(msg);
                        }
                        catch
                        {
                            // ignored
                        }
                    });

                    var scanTask = ctMonitorDirectoryService.RescanAsync(progress, scanCts.Token, CtRescanMode.Quick);
                    // Polls every 40 ms instead of blocking on the task. Blocking would stop
                    // progress lines from appearing and pause clicks from reaching OnPauseScan.
                    while (!scanTask.IsCompleted)
                    {
                        Application.DoEvents();
                        Thread.Sleep(40);
                    }

                    // Cancellation is detected through the token, a cancelled task, or an
                    // OperationCanceledException inside the task's exception. Only a task that is
                    // not faulted reaches the result branch. A task faulted with any other error
                    // matches neither branch, so startup continues with no list shown.
                    if (scanCts.IsCancellationRequested || scanTask.IsCanceled ||
                        (scanTask.Exception?.InnerExceptions.Any(e => e is OperationCanceledException) == true))
                    {
                        scanCancelled = true;
                    }
                    else if (!scanTask.IsFaulted || scanTask.Exception?.GetBaseException() is OperationCanceledException)
                    {
                        var scanResult = scanTask.GetAwaiter().GetResult();
                        // Blank paths are dropped, and duplicates are removed and sorted ignoring
                        // case, so "D:\CT" and "d:\ct" appear once.
                        var watchList = scanResult.Directories
                            .Select(d => d.MonitorPath)
                            .Where(p => !string.IsNullOrWhiteSpace(p))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                            .ToList();

                        splash.SetWatchDirectories(
                            watchList,
                            watchList.Count == 0
                                ? "扫描完成（未发现目录）"
                                : $"扫描完成（{watchList.Count}）");

                        if (watchList.Count == 0)
                        {
                            splash.SetStatus("未扫到 DICOM 目录，可稍后在目录设置中手动添加或再扫");
                            Application.DoEvents();
                            Thread.Sleep(600);
                        }
                    }

                    // After a cancel, the service switches to manual configuration. If that
                    // throws, the initial scan is still marked complete so the next launch does
                    // not scan again.
                    if (scanCancelled)
                    {
                        splash.SetStatus("正在改为手动配置…");
                        Application.DoEvents();
                        try
                        {
                            ctMonitorDirectoryService.SwitchToManualWatchConfigurationAsync().GetAwaiter().GetResult();
                        }
                        catch
                        {
                            settings.MarkInitialDirectoryScanCompleted();
                        }

                        splash.SetWatchDirectories(Array.Empty<string>(), "已改为手动配置");
                        splash.SetStatus("请到目录设置中手动添加监控目录");
                        Application.DoEvents();
                    }
                }
                catch (OperationCanceledException)
                {
                    // Handles cancellation thrown from the calls above the same way as a detected
                    // cancel: switch to manual configuration, or at least mark the scan complete.
                    try
                    {
                        ctMonitorDirectoryService.SwitchToManualWatchConfigurationAsync().GetAwaiter().GetResult();
                    }
                    catch
                    {
                        settings.MarkInitialDirectoryScanCompleted();
                    }

                    splash.SetWatchDirectories(Array.Empty<string>(), "已改为手动配置");
                    splash.SetStatus("请到目录设置中手动添加监控目录");
                }
                catch
                {
                    // 扫描失败仍继续
                }
                finally
                {
                    // Unsubscribes before the token source is disposed, so a later pause click
                    // cannot reach a disposed source.
                    splash.PauseScanConfirmed -= OnPauseScan;
                    splash.SetPauseButtonVisible(false);
                }
            }
            finally
            {
                scanCts.Dispose();
            }
        }
        else
        {
            splash.SetStatus("加载历史监控目录…");
        }

        try
        {
            splash.SetStatus("检查监控目录范围…");
            Application.DoEvents();
            // Runs after a scan and also on normal launches. The returned count only changes the
            // splash message when it is above zero.
            var disabled = ctMonitorDirectoryService.DisableUnsafeMonitorRootsAsync().GetAwaiter().GetResult();
            if (disabled > 0)
            {
                splash.SetStatus($"已停用 {disabled} 个过大监控目录");
                Application.DoEvents();
            }
        }
        catch
        {
            // ignored
        }

        string[] watchDirs;
        try
        {
            // Read after scanning and disabling, so the list reflects both. If reading fails, the
            // list is empty and startup continues.
            watchDirs = watchDirectoryProvider.GetEffectiveWatchDirectories();
        }
        catch
        {
            watchDirs = Array.Empty<string>();
        }

        // needFirstRunScan is still true after a cancelled scan, so that case also shows the
        // first-scan label.
        var startupLabel = needFirstRunScan
            ? $"首次扫描监控目录（{watchDirs.Length}）"
            : $"历史监控目录（{watchDirs.Length}）";
        splash.SetWatchDirectories(watchDirs, startupLabel);

        splash.SetStatus("启用监控…");
        Application.DoEvents();

        var monitoringEnabled = true;
        try
        {
            var ingestGate = host.Services.GetRequiredService<WatchIngestGate>();
            var database = host.Services.GetRequiredService<EZ_DicomWatch.Data.SqliteDatabase>();
            // A failure here does not stop startup. The tray still runs, and the splash reports
            // that enabling monitoring failed.
            ingestGate.CompleteStartupAsync(database, watchDirs).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            monitoringEnabled = false;
            splash.Hide();
            MessageBox.Show("启用监控失败：" + ex.Message, "EZ-DicomWatch", MessageBoxButtons.OK, MessageBoxIcon.Error);
            splash.Show();
        }

        splash.SetStatus(monitoringEnabled ? "启动成功" : "启用监控失败");
        splash.StopMarquee();
        Application.DoEvents();
        // The splash stays 900 ms when directories are listed so they can be read, and 500 ms
        // otherwise.
        Thread.Sleep(watchDirs.Length > 0 ? 900 : 500);
        splash.Close();

        // Blocks until TrayApplicationContext calls ExitThread.
        Application.Run(new TrayApplicationContext(host));
    }
}
