/*
 * Limits window sizes to the usable screen area. WPF windows measure against
 * SystemParameters.WorkArea, while WinForms forms use the working area of the screen under the
 * mouse cursor. A design size that fits is kept, a larger one is shrunk, and the window is
 * centered.
 */
using System.Drawing;
using System.Windows;
using Size = System.Drawing.Size;
using WinForms = System.Windows.Forms;

namespace EZ_DicomWatch.Tray;

/// <summary>将窗口尺寸适配到当前屏幕工作区，避免设计时过大导致标题/按钮不可见。</summary>
public static class UiScreenFit
{
    public static Rectangle GetWorkingAreaNearCursor()
    {
        var screen = WinForms.Screen.FromPoint(WinForms.Cursor.Position);
        return screen.WorkingArea;
    }

    /// <summary>
    /// For a 1366×728 work area, maxW is 1334 and maxH is 696. A 1200×900 design then gets width
    /// Clamp(1200, 560, 1280.64) = 1200 and height Clamp(900, 420, 668.16) = 668.16. MinWidth and
    /// MinHeight are lowered to the chosen size so the minimum never exceeds it.
    /// </summary>
    public static void ApplyToWpfWindow(Window window, double designWidth, double designHeight, double minWidth = 560, double minHeight = 420)
    {
        var work = SystemParameters.WorkArea;
        var maxW = Math.Max(480, work.Width - 32);
        var maxH = Math.Max(360, work.Height - 32);
        var width = Math.Clamp(designWidth, Math.Min(minWidth, maxW), maxW * 0.96);
        var height = Math.Clamp(designHeight, Math.Min(minHeight, maxH), maxH * 0.96);
        window.Width = width;
        window.Height = height;
        window.MinWidth = Math.Min(minWidth, width);
        window.MinHeight = Math.Min(minHeight, height);
        window.MaxWidth = maxW;
        window.MaxHeight = maxH;
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        System.Windows.Media.TextOptions.SetTextFormattingMode(window, System.Windows.Media.TextFormattingMode.Display);
        System.Windows.Media.TextOptions.SetTextRenderingMode(window, System.Windows.Media.TextRenderingMode.ClearType);
    }

    public static void FitWinFormToWorkingArea(WinForms.Form form, int designClientWidth, int designClientHeight)
    {
        // Autoscaling is turned off so DPI scaling does not enlarge the fitted size afterwards.
        // For a 1280-wide area, a 1400 design width becomes 1177 (92%, floored at 320).
        form.AutoScaleMode = WinForms.AutoScaleMode.None;
        var work = GetWorkingAreaNearCursor();
        var w = Math.Min(designClientWidth, Math.Max(320, (int)(work.Width * 0.92)));
        var h = Math.Min(designClientHeight, Math.Max(240, (int)(work.Height * 0.92)));
        form.ClientSize = new Size(w, h);
        form.MaximumSize = new Size(work.Width, work.Height);
        form.StartPosition = WinForms.FormStartPosition.CenterScreen;
    }

    public static void ApplyToWinForm(WinForms.Form form, int designClientWidth, int designClientHeight)
    {
        FitWinFormToWorkingArea(form, designClientWidth, designClientHeight);
    }

    /// <summary>
    /// Does no scaling: it only raises each side to at least 40, so (20, 100) becomes (40, 100).
    /// </summary>
    public static Size ScaleSize(int width, int height) => new(Math.Max(40, width), Math.Max(40, height));
}
