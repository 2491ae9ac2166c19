/*
 * Builds a WPF dialog in code that shows a NetworkStatusSummary as label/value rows, with the full
 * self-check text in a collapsible read-only box. The constructor fills a two-column grid through
 * AddRow, one auto-height row per field. It then docks the grid at the top and the close button at
 * the bottom, and the expander takes the space left between them. AddRow colours a value green or
 * red only when it is given a pass/fail flag; informational rows pass null and stay black.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EZ_DicomWatch.Tray;

public sealed class NetworkStatusSummary
{
    public string ServerType { get; init; } = string.Empty;
    public IReadOnlyList<string> IpAddresses { get; init; } = Array.Empty<string>();
    public bool Mode1Enabled { get; init; }
    public bool Mode2Enabled { get; init; }
    public string Mode3Text { get; init; } = string.Empty;
    public string Issues { get; init; } = string.Empty;
    public bool SoftwareOk { get; init; }
    public string FullDetail { get; init; } = string.Empty;
}

/// <summary>网络状态摘要；展开可查看完整自检信息。</summary>
public sealed class NetworkStatusWindow : Window
{
    public NetworkStatusWindow(NetworkStatusSummary summary)
    {
        Title = "网络状态 - " + AppBranding.ApplicationTitle;
        FontFamily = new FontFamily("Microsoft YaHei UI");
        FontSize = 13;
        ResizeMode = ResizeMode.CanResize;
        UiScreenFit.ApplyToWpfWindow(this, 560, 480, 440, 360);

        var grid = new Grid { Margin = new Thickness(16, 12, 16, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AddRow(grid, "服务器类型", summary.ServerType, null);
        // Each address goes on its own line, and because the value TextBlock wraps inside an
        // auto-height row, the row grows to fit all of them.
        AddRow(grid, "客户端连接 IP", summary.IpAddresses.Count > 0 ? string.Join("\n", summary.IpAddresses) : "（无）", null);
        AddRow(grid, "模式1 mDNS 发现", summary.Mode1Enabled ? "启用" : "停用", summary.Mode1Enabled);
        AddRow(grid, "模式2 UDP 发现", summary.Mode2Enabled ? "启用" : "停用", summary.Mode2Enabled);
        // Mode 3 carries free text rather than a flag, so it is shown as passing only when the
        // text is exactly 启用; any other text is shown in red.
        AddRow(grid, "模式3 UDP 广播", summary.Mode3Text, summary.Mode3Text == "启用");
        AddRow(grid, "问题", string.IsNullOrWhiteSpace(summary.Issues) ? "无" : summary.Issues, null);
        AddRow(grid, "软件状态", summary.SoftwareOk ? "正常" : "异常", summary.SoftwareOk);

        var detail = new TextBox
        {
            Text = summary.FullDetail,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Consolas, Microsoft YaHei UI"),
            FontSize = 12,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        var expander = new Expander
        {
            Header = "详细信息",
            Content = detail,
            Margin = new Thickness(16, 0, 16, 8)
        };

        // Because the button is both default and cancel, Enter and Esc both activate it, and its
        // Click handler closes the window.
        var closeButton = new Button
        {
            Content = "关闭",
            MinWidth = 96,
            Height = 32,
            IsDefault = true,
            IsCancel = true,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(16, 0, 16, 12)
        };
        closeButton.Click += (_, _) => Close();

        var root = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(grid, Dock.Top);
        DockPanel.SetDock(closeButton, Dock.Bottom);
        root.Children.Add(grid);
        root.Children.Add(closeButton);
        // With LastChildFill, the expander fills the height the grid and button leave because it
        // is added last, so this add order matters.
        root.Children.Add(expander);
        Content = root;
    }

    private static void AddRow(Grid grid, string label, string value, bool? ok)
    {
        // The new row's index is the row count before the add, so rows stack in call order
        // starting at zero.
        var row = grid.RowDefinitions.Count;
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var name = new TextBlock
        {
            Text = label + "：",
            Foreground = Brushes.DimGray,
            Margin = new Thickness(0, 4, 12, 4)
        };
        // ok decides the style: null keeps normal weight in black, true gives semi-bold forest
        // green, and false gives semi-bold firebrick.
        var text = new TextBlock
        {
            Text = value,
            TextWrapping = TextWrapping.Wrap,
            FontWeight = ok is null ? FontWeights.Normal : FontWeights.SemiBold,
            Foreground = ok is null ? Brushes.Black : ok.Value ? Brushes.ForestGreen : Brushes.Firebrick,
            Margin = new Thickness(0, 4, 0, 4)
        };
        Grid.SetRow(name, row);
        Grid.SetRow(text, row);
        Grid.SetColumn(text, 1);
        grid.Children.Add(name);
        grid.Children.Add(text);
    }
}
