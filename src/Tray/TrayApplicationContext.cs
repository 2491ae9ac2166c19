/*
 * Runs the tray UI once the host has started. It takes its services from the host's container and
 * shows a notification icon and a side float ball, which share one context menu whose items each
 * call a handler here. The network status and data reset handlers share the _busyDialog flag so
 * they cannot overlap. The settings and image list windows are each kept as a single instance: an
 * open one is brought forward, and the field is cleared when the window closes. WPF windows run
 * inside this WinForms message loop by creating a WPF Application on first use. Exit hides the UI,
 * stops and disposes the host, then ends the loop.
 */
using EZ_DicomWatch.Configuration;
using EZ_DicomWatch.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EZ_DicomWatch.Tray;

public sealed class TrayApplicationContext : ApplicationContext
{
    private readonly IHost _host;
    private readonly SettingsService _settingsService;
    private readonly EffectiveWatchDirectoryProvider _watchDirectoryProvider;
    private readonly NetworkStatusService _networkStatusService;
    private readonly DataResetService _dataResetService;
    private readonly NotifyIcon _notifyIcon;
    private readonly SideFloatBallForm _floatBall;
    private DirectorySettingsWindow? _settingsWindow;
    private StudyImageListWindow? _imageListWindow;
    /// <summary>
    /// Set while the network status dialog or the reset operation is running, and cleared in their
    /// finally blocks. Both handlers return at once when it is set, so a second click during an
    /// await cannot start a second dialog or reset.
    /// </summary>
    private bool _busyDialog;

    public TrayApplicationContext(IHost host)
    {
        _host = host;
        _settingsService = host.Services.GetRequiredService<SettingsService>();
        _watchDirectoryProvider = host.Services.GetRequiredService<EffectiveWatchDirectoryProvider>();
        _networkStatusService = host.Services.GetRequiredService<NetworkStatusService>();
        _dataResetService = host.Services.GetRequiredService<DataResetService>();
        _settingsService.GetSnapshot();

        _notifyIcon = new NotifyIcon
        {
            Icon = AppIconLoader.GetIcon(),
            Visible = true,
            Text = "EZ-DicomWatch 值守服务"
        };

        var menu = new ContextMenuStrip();
        menu.Items.Add("网络状态...", null, (_, _) => ShowNetworkStatus());
        menu.Items.Add("目录设置...", null, (_, _) => OpenSettings());
        menu.Items.Add("影像清单...", null, (_, _) => OpenImageList());
        menu.Items.Add("-");
        menu.Items.Add("打开拍片目录", null, (_, _) => OpenWatchDirectories());
        menu.Items.Add("打开归档目录", null, (_, _) => OpenArchiveDirectory());
        menu.Items.Add("打开照片目录", null, (_, _) => OpenPhotoExportDirectory());
        menu.Items.Add("打开程序目录", null, (_, _) => OpenAppDataDirectory());
        menu.Items.Add("-");
        menu.Items.Add("清空清单，重新开始…", null, (_, _) => ResetAllData());
        menu.Items.Add("-");
        menu.Items.Add("退出", null, (_, _) => ExitApplication());

        _notifyIcon.ContextMenuStrip = menu;
        _notifyIcon.DoubleClick += (_, _) => ShowNetworkStatus();

        // The float ball gets the same menu instance, so its items call the same handlers as the
        // tray icon's menu.
        _floatBall = new SideFloatBallForm(menu);
        _floatBall.Show();

        // The tooltip already holds a fixed text. If reading the watch directories throws, the
        // empty catch keeps that text, and construction of the tray does not fail.
        try
        {
            var dirs = _watchDirectoryProvider.GetEffectiveWatchDirectories();
            _notifyIcon.Text = dirs.Length == 0
                ? "EZ-DicomWatch（暂无监控目录）"
                : TruncateNotifyText($"EZ-DicomWatch 监控 {dirs.Length} 个目录\n{dirs[0]}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Keeps notify-icon text to at most 63 characters. Longer text is cut to 62 characters plus an
    /// ellipsis: an 80-character string becomes 62 + "…" = 63. Null or empty text is returned
    /// unchanged.
    /// </summary>
    private static string TruncateNotifyText(string text)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= 63)
        {
            return text;
        }

        return text[..62] + "…";
    }

    /// <summary>
    /// Turns UDP discovery mode codes into display labels for the detail text. A code not listed
    /// here is shown as it is.
    /// </summary>
    private static string DescribeUdpMode(string mode) =>
        mode switch
        {
            "broadcast_high" => "监听中 + 高频广播",
            "broadcast_mid" => "监听中 + 中频广播",
            "broadcast_low" => "监听中 + 低频兜底",
            "startup_broadcast" => "开机窗口广播中",
            "listen_keepalive" => "监听 + 兜底广播",
            "disabled" => "已禁用",
            "bind_failed" => "端口绑定失败",
            "stopped" => "已停止",
            _ => mode
        };

    /// <summary>
    /// This is an async void event handler, so every failure is caught here and shown in a message
    /// box. The network check runs on a worker thread so the menu does not freeze.
    /// ConfigureAwait(true) brings the code back to the UI thread, which the WPF window and the
    /// message box below need.
    /// </summary>
    private async void ShowNetworkStatus()
    {
        if (_busyDialog)
        {
            return;
        }

        _busyDialog = true;
        try
        {
            EnsureWpfApplication();

            var report = await Task.Run(() => _networkStatusService.CheckNow()).ConfigureAwait(true);
            var startupHealth = RandomStartupService.CheckHealth();
            var issuesText = report.Issues.Count > 0
                ? string.Join("\n", report.Issues.Select(i => "• " + i))
                : "• 无";

            // If no reachable URL was found, the recommended base URL is used as the only entry.
            // This keeps the URL list from being empty.
            var urls = report.ReachableBaseUrls.Count > 0
                ? report.ReachableBaseUrls
                : new[] { report.RecommendedBaseUrl };
            var urlText = string.Join("\n", urls);
            // Client IPs come from GetDistinctNetworkConnectIps only when the report lists local
            // addresses. Otherwise the list starts empty and the fallback below fills it.
            var ipsForClients = report.LocalIpAddresses.Count > 0
                ? NetworkStatusService.GetDistinctNetworkConnectIps(2)
                : Array.Empty<string>();
            if (ipsForClients.Count == 0)
            {
                ipsForClients = urls
                    .Select(u => u.Replace("http://", "", StringComparison.OrdinalIgnoreCase).Split(':')[0])
                    .ToList();
            }

            // A bind failure is shown as failed. "disabled" and "stopped" are shown as off
            // whatever the enabled flag says. Any other mode is shown as on or off according to
            // UdpDiscoveryEnabled.
            var mode3 = report.UdpDiscoveryMode switch
            {
                "bind_failed" => "失败",
                "disabled" or "stopped" => "停用",
                _ when report.UdpDiscoveryEnabled => "启用",
                _ => "停用"
            };

            var fullDetail =
                $"EZ-DicomWatch 运行状态\n\n" +
                $"HTTP 监听: {(report.HttpListening ? "正常" : "异常")}\n" +
                $"推荐连接地址:\n{urlText}\n" +
                $"服务器名称: {report.ServerAccessDisplayName} ({report.ServerAccessRole})\n" +
                $"mDNS 注册: {(report.MdnsRegistered ? "正常" : "未注册")}\n" +
                $"UDP 发现: {(report.UdpDiscoveryEnabled ? "启用" : "关闭")}  端口 {report.UdpDiscoveryPort}  编号 {report.UdpDiscoveryServerNo}\n" +
                $"UDP 模式: {DescribeUdpMode(report.UdpDiscoveryMode)}\n" +
                $"WebSocket 连接数: {report.ConnectedWebSocketClients}\n\n" +
                $"开机启动自检: {(startupHealth.IsReady ? "正常" : "待修复")}\n{startupHealth.Message}\n\n" +
                $"自检问题:\n{issuesText}";

            // SoftwareOk is true only when HTTP is listening and the report is also ready for
            // clients. Issues are joined into one line for the summary, while the numbered bullet
            // list goes into FullDetail.
            var summary = new NetworkStatusSummary
            {
                ServerType = report.ServerAccessDisplayName,
                IpAddresses = ipsForClients,
                Mode1Enabled = report.MdnsRegistered,
                Mode2Enabled = report.UdpDiscoveryEnabled,
                Mode3Text = mode3,
                Issues = report.Issues.Count > 0 ? string.Join("；", report.Issues) : "无",
                SoftwareOk = report.HttpListening && report.IsReadyForClients,
                FullDetail = fullDetail
            };

            // ShowDialog blocks until the window closes, so _busyDialog stays set for the whole
            // time the window is shown.
            new NetworkStatusWindow(summary).ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show("无法获取网络状态：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _busyDialog = false;
        }
    }

    private void OpenImageList()
    {
        EnsureWpfApplication();

        // IsLoaded shows that the earlier window is still open. A closed window has already set
        // the field to null through its Closed handler, so a fresh one is built.
        if (_imageListWindow is { IsLoaded: true })
        {
            _imageListWindow.Activate();
            _imageListWindow.Focus();
            return;
        }

        try
        {
            var mediaInfoList = _host.Services.GetRequiredService<MediaInfoListService>();
            var archiveService = _host.Services.GetRequiredService<StudyArchiveService>();
            _imageListWindow = new StudyImageListWindow(mediaInfoList, archiveService);
            _imageListWindow.Closed += (_, _) => _imageListWindow = null;
            _imageListWindow.Show();
            _imageListWindow.Activate();
        }
        catch (Exception ex)
        {
            // Clearing the field after a failed construction stops a half-built window from being
            // treated as open next time.
            _imageListWindow = null;
            MessageBox.Show("无法打开影像清单：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OpenSettings()
    {
        EnsureWpfApplication();

        if (_settingsWindow is { IsLoaded: true })
        {
            _settingsWindow.Activate();
            _settingsWindow.Focus();
            return;
        }

        try
        {
            var ctMonitorDirectoryService = _host.Services.GetRequiredService<CtMonitorDirectoryService>();
            _settingsWindow = new DirectorySettingsWindow(
                _settingsService,
                ctMonitorDirectoryService,
                _watchDirectoryProvider,
                _dataResetService);
            _settingsWindow.Closed += (_, _) =>
            {
                // Reads WasSaved and RequiresRestart before the field is set to null. Reading them
                // afterwards through the field would always give false.
                var requiresRestart = _settingsWindow?.WasSaved == true && _settingsWindow.RequiresRestart;
                _settingsWindow = null;
                if (requiresRestart)
                {
                    MessageBox.Show(
                        "程序目录、CT传输目录或平面片传输目录已修改，请退出后重新启动 EZ-DicomWatch 使变更生效。",
                        "需要重启",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            };
            _settingsWindow.Show();
            _settingsWindow.Activate();
        }
        catch (Exception ex)
        {
            _settingsWindow = null;
            MessageBox.Show("无法打开目录设置：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Only one WPF Application can exist per AppDomain, hence the check for Current. Creating it
    /// sets Application.Current for the WPF windows. OnExplicitShutdown means closing the last WPF
    /// window does not shut WPF down, so windows can be opened again later.
    /// </summary>
    private static void EnsureWpfApplication()
    {
        if (System.Windows.Application.Current is not null)
        {
            return;
        }

        _ = new System.Windows.Application
        {
            ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown
        };
    }

    /// <summary>
    /// Opens every effective watch directory, one shell window each. Resuming on the UI thread
    /// keeps OpenDirectory and the message boxes on that thread.
    /// </summary>
    private async void OpenWatchDirectories()
    {
        try
        {
            var dirs = await _watchDirectoryProvider.GetEffectiveWatchDirectoriesAsync().ConfigureAwait(true);
            foreach (var dir in dirs)
            {
                OpenDirectory(dir);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("无法打开拍片目录：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OpenArchiveDirectory()
    {
        var snapshot = _settingsService.GetSnapshot();
        OpenDirectory(snapshot.ArchiveDirectory);
    }

    private void OpenPhotoExportDirectory()
    {
        var snapshot = _settingsService.GetSnapshot();
        OpenDirectory(snapshot.PhotoExportDirectory);
    }

    private void OpenAppDataDirectory()
    {
        OpenDirectory(_settingsService.ResolveAppDataDirectory());
    }

    /// <summary>
    /// A missing folder is created first, so the shell always has something to open.
    /// UseShellExecute hands the path to the shell's default handler for folders. Any failure,
    /// including a path that cannot be created, ends in a message box naming the directory.
    /// </summary>
    private static void OpenDirectory(string directory)
    {
        try
        {
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            Process.Start(new ProcessStartInfo(directory)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show("无法打开目录：" + directory + "\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// The busy check comes before the confirmation, so the reset cannot start while the status
    /// dialog is open. The flag is only set after the user says Yes, so answering No leaves it
    /// clear.
    /// </summary>
    private async void ResetAllData()
    {
        if (_busyDialog)
        {
            return;
        }

        var snapshot = _settingsService.GetSnapshot();
        var confirm = MessageBox.Show(
            "将清空以下内容并重新开始：\n\n" +
            "• 数据库中的 Study / 影像清单\n" +
            "• 归档目录中的全部拷贝文件\n" +
            "• 照片导出目录中的全部 JPEG\n" +
            "• 已处理文件记录\n\n" +
            "不会删除监控目录中的原始 DICOM 文件。\n" +
            "清空后不会转换目录内已有历史 DICOM，仅监控之后新添加的文件。\n\n" +
            $"数据库: {snapshot.DatabasePath}\n" +
            $"归档目录: {snapshot.ArchiveDirectory}\n" +
            $"照片目录: {snapshot.PhotoExportDirectory}\n\n" +
            "确定要继续吗？",
            "清空清单，重新开始",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);

        if (confirm != DialogResult.Yes)
        {
            return;
        }

        _busyDialog = true;
        try
        {
            // Resumes on the UI thread so the result message box is shown from the thread that
            // owns the UI.
            var result = await _dataResetService.ResetAllAsync().ConfigureAwait(true);
            MessageBox.Show(
                $"已清空并重新开始。\n\n" +
                $"删除数据库记录: {result.DeletedDatabaseRows} 条\n" +
                $"删除归档文件: {result.DeletedArchiveFiles} 个\n" +
                $"删除照片: {result.DeletedPhotoFiles} 个\n\n" +
                "正在重新扫描监控目录，请稍候。",
                "完成",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("清空失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _busyDialog = false;
        }
    }

    /// <summary>
    /// Hides the visible UI first so nothing can be clicked during shutdown. Stopping the host may
    /// take up to 10 seconds, and any failure there is ignored, so the host is still disposed and
    /// ExitThread still ends the Application.Run loop that TrayBootstrap started.
    /// </summary>
    private async void ExitApplication()
    {
        _floatBall.Hide();
        _notifyIcon.Visible = false;
        try
        {
            _imageListWindow?.Close();
        }
        catch
        {
            // ignore
        }
        try
        {
            await _host.StopAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(true);
        }
        catch
        {
            // ignore
        }
        _host.Dispose();
        ExitThread();
    }

    /// <summary>
    /// Disposes the float ball and the tray icon, and closes the settings window if one is open.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _floatBall.Dispose();
            _notifyIcon.Dispose();
            _settingsWindow?.Close();
        }

        base.Dispose(disposing);
    }
}
