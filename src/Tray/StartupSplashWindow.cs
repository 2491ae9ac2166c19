/*
 * Builds a borderless, topmost startup window in code, with a title, a status line, a list area, a
 * pause button that starts hidden, and a progress bar. Callers on any thread drive it through
 * public methods, and each method routes its change through RunOnUi so it runs on the window's
 * dispatcher. The list serves two phases: SetWatchDirectories shows a sorted, deduplicated
 * directory list, and BeginScanScroll places a placeholder that AppendScanScrollLine replaces and
 * then keeps as a capped rolling log. The pause button raises PauseScanConfirmed only after a Yes
 * in a confirmation dialog, and StopMarquee ends the animation by filling the bar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace EZ_DicomWatch.Tray;

internal sealed class StartupSplashWindow : Window
{
    private readonly TextBlock _titleLabel;
    private readonly TextBlock _statusLabel;
    private readonly TextBlock _dirsTitleLabel;
    private readonly ListBox _dirsListBox;
    private readonly ProgressBar _progressBar;
    private readonly Button _pauseButton;
    /// <summary>
    /// Set while the confirmation dialog is open, so that a second click handled inside the
    /// dialog's nested message loop returns early instead of opening another dialog.
    /// </summary>
    private bool _pauseConfirming;

    /// <summary>
    /// 用户确认暂停自动扫描时触发。
    /// </summary>
    public event Action? PauseScanConfirmed;

    public StartupSplashWindow()
    {
        Title = AppBranding.ApplicationTitle;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = true;
        Topmost = true;
        Background = MakeBrush(28, 36, 48);
        FontFamily = new FontFamily("Microsoft YaHei UI");
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);

        // Sizing runs before any content is built and depends only on the screen's work area.
        ApplyResponsiveSize();

        _titleLabel = new TextBlock
        {
            Text = AppBranding.ApplicationTitle,
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 4)
        };
        _statusLabel = new TextBlock
        {
            Text = "启动中…",
            FontSize = 13,
            Foreground = MakeBrush(200, 210, 220),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(20, 0, 20, 8)
        };
        _dirsTitleLabel = new TextBlock
        {
            Text = "监控目录",
            FontSize = 12,
            Foreground = MakeBrush(160, 175, 190),
            Margin = new Thickness(20, 4, 20, 4)
        };
        _dirsListBox = new ListBox
        {
            BorderThickness = new Thickness(0),
            Background = MakeBrush(22, 28, 38),
            Foreground = MakeBrush(220, 230, 240),
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            Margin = new Thickness(20, 0, 20, 8),
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        // With horizontal scrolling disabled, items are laid out to the list's width instead of
        // widening it.
        ScrollViewer.SetHorizontalScrollBarVisibility(_dirsListBox, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(_dirsListBox, ScrollBarVisibility.Auto);

        _pauseButton = new Button
        {
            Content = LocalizationManager.Get("Splash.Pause"),
            Height = 32,
            MinWidth = 96,
            Margin = new Thickness(20, 0, 20, 8),
            HorizontalAlignment = HorizontalAlignment.Center,
            Visibility = Visibility.Collapsed,
            Background = MakeBrush(58, 74, 94),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            FontSize = 13
        };
        _pauseButton.Click += (_, _) => OnPauseClicked();
        _progressBar = new ProgressBar
        {
            Height = 8,
            IsIndeterminate = true,
            Margin = new Thickness(28, 0, 28, 12),
            VerticalAlignment = VerticalAlignment.Bottom
        };

        // Order of adding matters: the header docks top, the bottom panel docks bottom, and
        // dirsPanel, added last, fills the space left between them.
        var root = new DockPanel { LastChildFill = true, Margin = new Thickness(1) };

        var header = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        header.Children.Add(_titleLabel);
        header.Children.Add(_statusLabel);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var bottom = new StackPanel();
        bottom.Children.Add(_pauseButton);
        bottom.Children.Add(_progressBar);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        var dirsPanel = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(_dirsTitleLabel, Dock.Top);
        dirsPanel.Children.Add(_dirsTitleLabel);
        dirsPanel.Children.Add(_dirsListBox);
        root.Children.Add(dirsPanel);

        Content = new Border
        {
            BorderBrush = MakeBrush(70, 90, 120),
            BorderThickness = new Thickness(1),
            Child = root
        };
    }

    private void OnPauseClicked()
    {
        // Ignores clicks while a dialog is already open or while the button is hidden.
        if (_pauseConfirming || _pauseButton.Visibility != Visibility.Visible)
        {
            return;
        }

        _pauseConfirming = true;
        try
        {
            // The default result is No, so pressing Enter or closing the dialog does not pause.
            var result = MessageBox.Show(
                this,
                "确定暂停自动扫描，改为手动配置吗？",
                "暂停",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);
            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            // The button is disabled before the event is raised so that it cannot be confirmed
            // twice; SetPauseButtonVisible(true) enables it again.
            _pauseButton.IsEnabled = false;
            _pauseButton.Content = "已暂停…";
            _statusLabel.Text = "正在结束自动扫描…";
            PauseScanConfirmed?.Invoke();
        }
        finally
        {
            // Cleared in finally so it is reset on every path, including a No answer or an
            // exception from a handler.
            _pauseConfirming = false;
        }
    }

    /// <summary>
    /// Example: a 1920×1040 work area gives maxW 1872 and maxH 992, so Width is min(480, 1684.8) =
    /// 480 and Height is min(380, 843.2) = 380. A 400×300 area gives maxW 360 (the floor) and maxH
    /// 280, so Width is 324 and MinWidth is 360.
    /// </summary>
    private void ApplyResponsiveSize()
    {
        var work = SystemParameters.WorkArea;
        var maxW = Math.Max(360, work.Width - 48);
        var maxH = Math.Max(280, work.Height - 48);
        Width = Math.Min(480, maxW * 0.9);
        Height = Math.Min(380, maxH * 0.85);
        MinWidth = Math.Min(360, maxW);
        MinHeight = Math.Min(280, maxH);
        MaxWidth = maxW;
        MaxHeight = maxH;
    }

    public void SetStatus(string status)
    {
        RunOnUi(() => _statusLabel.Text = status);
    }

    public void SetPauseButtonVisible(bool visible)
    {
        RunOnUi(() =>
        {
            _pauseButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            // Showing the button again resets the disabled state and the text left by an earlier
            // confirmed pause.
            if (visible)
            {
                _pauseButton.IsEnabled = true;
                _pauseButton.Content = "暂停";
            }
        });
    }

    /// <summary>展示自动监控目录</summary>
    /// <param name="title">自定义标题，为null则使用默认标题</param>
    public void SetWatchDirectories(IEnumerable<string> directories, string? title = null)
    {
        RunOnUi(() =>
        {
            // Blank entries are dropped, and case-insensitive duplicates are merged before
            // sorting. For example, "C:\A", "c:\a" and " " leave one entry, the first spelling
            // seen.
            var list = directories
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // A non-blank caller title wins; otherwise the label shows the count, or an empty
            // marker when nothing is left.
            _dirsTitleLabel.Text = string.IsNullOrWhiteSpace(title)
                ? list.Count == 0 ? "监控目录（暂无）" : $"监控目录（{list.Count}）"
                : title;
            _dirsListBox.Items.Clear();
            if (list.Count == 0)
            {
                // An explanatory item replaces an empty list, and the method returns before
                // scrolling.
                _dirsListBox.Items.Add("（暂无，可在目录设置中手动全盘扫描）");
                return;
            }

            foreach (var path in list)
            {
                _dirsListBox.Items.Add(path);
            }

            // Scrolls to the last sorted item.
            _dirsListBox.ScrollIntoView(_dirsListBox.Items[^1]);
        });
    }

    /// <summary>扫描阶段覆盖目录滚动区</summary>
    public void BeginScanScroll(string? title = null)
    {
        RunOnUi(() =>
        {
            _dirsTitleLabel.Text = string.IsNullOrWhiteSpace(title)
                ? "扫描文件加载中…"
                : title;
            _dirsListBox.Items.Clear();
            _dirsListBox.Items.Add("正在扫描，请稍候…");
        });
    }

    /// <summary>扫描阶段滚动显示目录/文件（保留最近若干行）</summary>
    public void AppendScanScrollLine(string line)
    {
        // Blank lines are dropped before any dispatch to the UI thread.
        if (string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        var text = line.Trim();
        // Long lines keep 117 characters plus an ellipsis. For example, a 200-character line
        // becomes 118 characters.
        if (text.Length > 120)
        {
            text = text[..117] + "…";
        }

        RunOnUi(() =>
        {
            // Removes the placeholder from BeginScanScroll, recognised by its prefix, but only
            // when it is the only item.
            if (_dirsListBox.Items.Count == 1 &&
                _dirsListBox.Items[0] is string placeholder &&
                placeholder.StartsWith("正在扫描", StringComparison.Ordinal))
            {
                _dirsListBox.Items.Clear();
            }

            // Removes the oldest lines until fewer than 80 remain, so after the add the list holds
            // at most 80 lines.
            while (_dirsListBox.Items.Count >= 80)
            {
                _dirsListBox.Items.RemoveAt(0);
            }

            _dirsListBox.Items.Add(text);
            // The count shown is the number of lines in the list, capped at 80, not the total
            // number of lines received.
            _dirsTitleLabel.Text = $"扫描文件加载中（{_dirsListBox.Items.Count}）";
            _dirsListBox.ScrollIntoView(_dirsListBox.Items[^1]);
        });
    }

    public void StopMarquee()
    {
        RunOnUi(() =>
        {
            // Turning off the indeterminate mode and setting Value to Maximum shows a full, still
            // bar.
            _progressBar.IsIndeterminate = false;
            _progressBar.Minimum = 0;
            _progressBar.Maximum = 100;
            _progressBar.Value = 100;
        });
    }

    private void RunOnUi(Action action)
    {
        // On the UI thread the action runs directly. Then an empty Render-priority operation is
        // invoked and waited for, so queued work of higher priority, such as layout from the
        // change, runs first and the window can repaint while the UI thread stays busy.
        if (Dispatcher.CheckAccess())
        {
            action();
            Dispatcher.Invoke(DispatcherPriority.Render, new Action(() => { }));
            return;
        }

        try
        {
            // From other threads the call blocks until the dispatcher has run the action. Any
            // exception, whether from the action or from the dispatcher, is swallowed, so a failed
            // update is lost without notice.
            Dispatcher.Invoke(action);
        }
        catch
        {
        }
    }

    private static SolidColorBrush MakeBrush(byte r, byte g, byte b)
        => new(Color.FromRgb(r, g, b));
}
