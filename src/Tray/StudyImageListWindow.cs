/*
 * Presents a paged WPF list of media records from MediaInfoListService, filtered by category and
 * patient name. Every trigger (load, category change, Enter, the search button, paging) goes
 * through QueryAsync. QueryAsync cancels the previous request, runs the service on the thread pool
 * and applies a result only while its token source is still current. Each response sets _page and
 * _pageCount, which drive the paging buttons. Double-click resolves the study's archive directory,
 * falling back to its photo-export directory, and opens it in the shell.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using EZ_DicomWatch.Data.Models;
using EZ_DicomWatch.Services;

namespace EZ_DicomWatch.Tray;

/// <summary>影像清单：按类别和患者姓名分页查询，双击条目打开该检查的归档目录。</summary>
public sealed class StudyImageListWindow : Window
{
    private const int PageSize = 20;
    private readonly MediaInfoListService _mediaInfoList;
    private readonly StudyArchiveService _archiveService;
    private readonly ComboBox _categoryBox;
    private readonly TextBox _patientBox;
    private readonly ListView _list;
    private readonly TextBlock _pageLabel;
    private readonly Button _previousButton;
    private readonly Button _nextButton;
    /// <summary>
    /// Token source of the latest query; each new query cancels and replaces it, and closing the
    /// window cancels it.
    /// </summary>
    private CancellationTokenSource? _queryCts;
    private int _page = 1;
    private int _pageCount = 1;

    public StudyImageListWindow(MediaInfoListService mediaInfoList, StudyArchiveService archiveService)
    {
        _mediaInfoList = mediaInfoList;
        _archiveService = archiveService;

        Title = "影像清单 - " + AppBranding.ApplicationTitle;
        FontFamily = new FontFamily("Microsoft YaHei UI");
        FontSize = 13;
        UiScreenFit.ApplyToWpfWindow(this, 980, 640);
        // 由 WinForms 托盘消息循环非模态打开：键盘输入需转交 WPF
        System.Windows.Forms.Integration.ElementHost.EnableModelessKeyboardInterop(this);

        _categoryBox = new ComboBox { Width = 120, Margin = new Thickness(6, 0, 16, 0) };
        // The 全部 entry carries MediaCategories.All as its tag, which QueryAsync passes as the
        // category filter like any other tag.
        _categoryBox.Items.Add(new ComboBoxItem { Content = "全部", Tag = MediaCategories.All });
        foreach (var definition in MediaCategories.Definitions)
        {
            _categoryBox.Items.Add(new ComboBoxItem { Content = definition.Label, Tag = definition.Category, ToolTip = definition.Description });
        }

        // The index is set before SelectionChanged is hooked, so construction fires no query; the
        // first query comes from Loaded.
        _categoryBox.SelectedIndex = 0;
        _categoryBox.SelectionChanged += async (_, _) => await QueryAsync(1);
        _patientBox = new TextBox { Width = 180, Height = 28, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 8, 0) };
        _patientBox.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                await QueryAsync(1);
            }
        };
        var searchButton = MakeButton("查询");
        searchButton.Click += async (_, _) => await QueryAsync(1);

        var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 12, 12, 8) };
        top.Children.Add(new TextBlock { Text = "类别", VerticalAlignment = VerticalAlignment.Center });
        top.Children.Add(_categoryBox);
        top.Children.Add(new TextBlock { Text = "患者姓名", VerticalAlignment = VerticalAlignment.Center });
        top.Children.Add(_patientBox);
        top.Children.Add(searchButton);

        var columns = new GridView();
        AddColumn(columns, "类别", nameof(Row.Category), 80);
        AddColumn(columns, "患者", nameof(Row.Patient), 140);
        AddColumn(columns, "患者ID", nameof(Row.PatientId), 110);
        AddColumn(columns, "检查日期", nameof(Row.StudyDate), 100);
        AddColumn(columns, "类型", nameof(Row.Modality), 80);
        AddColumn(columns, "状态", nameof(Row.Status), 340);
        AddColumn(columns, "就绪", nameof(Row.Ready), 60);
        var itemStyle = new Style(typeof(ListViewItem));
        // The handler is attached through the item container style, so the sender in
        // OnItemDoubleClick is the ListViewItem whose DataContext is the Row.
        itemStyle.Setters.Add(new EventSetter(Control.MouseDoubleClickEvent, new MouseButtonEventHandler(OnItemDoubleClick)));
        _list = new ListView { View = columns, ItemContainerStyle = itemStyle, Margin = new Thickness(12, 0, 12, 0) };

        _previousButton = MakeButton("上一页");
        _previousButton.Click += async (_, _) => await QueryAsync(_page - 1);
        _nextButton = MakeButton("下一页");
        _nextButton.Click += async (_, _) => await QueryAsync(_page + 1);
        _pageLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0) };
        var bottom = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 8, 12, 12) };
        bottom.Children.Add(_previousButton);
        bottom.Children.Add(_pageLabel);
        bottom.Children.Add(_nextButton);
        bottom.Children.Add(new TextBlock
        {
            Text = "双击条目打开归档目录",
            Foreground = Brushes.DimGray,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(24, 0, 0, 0)
        });

        var root = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(top);
        root.Children.Add(bottom);
        root.Children.Add(_list);
        Content = root;

        // Here _page and _pageCount are both 1, so both paging buttons start disabled until a
        // query reports more pages.
        UpdatePagingButtons();
        Loaded += async (_, _) => await QueryAsync(1);
        Closed += (_, _) => _queryCts?.Cancel();
    }

    private static Button MakeButton(string text) => new()
    {
        Content = text,
        MinWidth = 80,
        Height = 28,
        Padding = new Thickness(10, 0, 10, 0)
    };

    private static void AddColumn(GridView view, string header, string path, double width)
    {
        view.Columns.Add(new GridViewColumn { Header = header, DisplayMemberBinding = new Binding(path), Width = width });
    }

    private async Task QueryAsync(int page)
    {
        _queryCts?.Cancel();
        var cts = new CancellationTokenSource();
        _queryCts = cts;
        // A blank or whitespace-only name becomes null, other names are trimmed, and the page is
        // raised to at least 1.
        var filter = new MediaInfoQueryFilter
        {
            Category = (_categoryBox.SelectedItem as ComboBoxItem)?.Tag as string,
            PatientName = string.IsNullOrWhiteSpace(_patientBox.Text) ? null : _patientBox.Text.Trim(),
            Page = Math.Max(1, page),
            PageSize = PageSize
        };

        // The paging buttons stay disabled while the query runs, so repeated clicks cannot queue
        // overlapping page moves; UpdatePagingButtons re-enables them afterwards.
        _previousButton.IsEnabled = false;
        _nextButton.IsEnabled = false;
        _pageLabel.Text = "查询中…";
        try
        {
            // Task.Run keeps the service call off the UI thread; the await resumes on the WPF
            // dispatcher, so the controls below can be updated directly.
            var response = await Task.Run(() => _mediaInfoList.QueryAsync(filter, cts.Token));
            // A newer query replaced _queryCts while this one ran, so this result is dropped and
            // the newer query owns the UI.
            if (cts != _queryCts)
            {
                return;
            }

            // The page count follows the largest per-category total when the response has a
            // category breakdown, and the overall total otherwise. Example: category totals of 45
            // and 12 give 45, and (45 + 19) / 20 = 3 pages.
            var largest = response.Categories is { Count: > 0 } pages ? pages.Max(p => p.TotalCount) : response.TotalCount;
            _page = response.Page;
            // Ceiling division with a floor of 1, so zero results still count as one page.
            _pageCount = Math.Max(1, (largest + PageSize - 1) / PageSize);
            _list.ItemsSource = response.Items.Select(item => new Row(item)).ToList();
            _pageLabel.Text = $"第 {_page} / {_pageCount} 页，共 {response.TotalCount} 条";
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from a newer query or from closing the window; either way this
            // query leaves the UI alone.
            return;
        }
        catch (Exception ex)
        {
            // On failure the list and paging state keep the previous result, only the label shows
            // the error, and the buttons are re-enabled from the old state.
            _pageLabel.Text = "查询失败：" + ex.Message;
        }

        UpdatePagingButtons();
    }

    private void UpdatePagingButtons()
    {
        _previousButton.IsEnabled = _page > 1;
        _nextButton.IsEnabled = _page < _pageCount;
    }

    private async void OnItemDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ListViewItem { DataContext: Row row })
        {
            return;
        }

        // The cursor is reset in finally, so it clears on success, after the not-archived message
        // and after an error.
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // The manifest is built on the thread pool. The archive and photoExport roots are
            // picked by key, and First throws when a key is absent, which ends in the error box
            // below.
            var roots = await Task.Run(() => _archiveService.BuildDirectoryManifest().Directories);
            var directory = StudyArchiveService.GetStudyArchiveDirectory(roots.First(d => d.Key == "archive").Path, new StudyRecord
            {
                StudyInstanceUid = row.Item.StudyInstanceUid,
                PatientId = row.Item.PatientId,
                PatientName = row.Item.PatientName,
                StudyDate = row.Item.StudyDate,
                Modality = row.Item.Modality
            });
            if (!Directory.Exists(directory))
            {
                // 平面片（volume_binary 模式）无归档目录，只有导出的照片目录
                directory = StudyPhotoExportService.GetStudyPhotoDirectory(roots.First(d => d.Key == "photoExport").Path, row.Item.StudyInstanceUid);
            }

            // Neither candidate directory exists, or the photo path is blank, so an information
            // box is shown and nothing is opened.
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            {
                MessageBox.Show(this, $"该检查尚未归档：{row.Patient} {row.StudyDate}", "影像清单", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // UseShellExecute hands the folder path to the shell, which opens it instead of trying
            // to run it as a program.
            Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "无法打开归档目录：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// Adapts a MediaInfoItem to the string properties the GridView columns bind to; Item keeps the
    /// source record for the double-click lookup.
    /// </summary>
    private sealed class Row(MediaInfoItem item)
    {
        public MediaInfoItem Item { get; } = item;
        public string Category => Item.CategoryLabel;
        public string Patient => Item.DisplayPatientName;
        public string PatientId => Item.PatientId;
        public string StudyDate => Item.DisplayStudyDate;
        public string Modality => Item.DisplayModality;
        public string Status => Item.StatusMessage ?? string.Empty;
        public string Ready => Item.Ready ? "是" : "否";
    }
}
