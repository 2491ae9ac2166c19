/*
 * Shows a fixed-size, topmost WinForms dialog with one radio button per entry in
 * ServerAccessRoles.All and returns the chosen role code. The constructor pairs each code with its
 * button in _options and preselects the one equal to the normalized current role. ShowModal reads
 * the checked pair once the dialog ends with OK.
 */
using System.Drawing;
using System.Windows.Forms;
using EZ_DicomWatch.Configuration;

namespace EZ_DicomWatch.Tray;

/// <summary>首次启动选择本机服务器类型（CT / 牙片宝 / 两者）。</summary>
public sealed class ServerRoleSelectForm : Form
{
    private readonly List<(string Code, RadioButton Button)> _options = new();

    private ServerRoleSelectForm(string currentRole)
    {
        Text = "选择服务器类型 - " + AppBranding.ApplicationTitle;
        Icon = AppIconLoader.GetIcon();
        Font = new Font("Microsoft YaHei UI", 10F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        TopMost = true;
        UiScreenFit.ApplyToWinForm(this, 380, 240);

        var choices = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(24, 16, 24, 0)
        };
        choices.Controls.Add(new Label
        {
            Text = "请选择本机作为哪类服务器：",
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 10)
        });

        var current = ServerAccessRoles.Normalize(currentRole);
        foreach (var (code, display) in ServerAccessRoles.All)
        {
            var radio = new RadioButton
            {
                Text = display,
                AutoSize = true,
                Checked = code == current,
                Margin = new Padding(8, 4, 0, 4)
            };
            _options.Add((code, radio));
            choices.Controls.Add(radio);
        }

        var okButton = new Button
        {
            Text = "确定",
            DialogResult = DialogResult.OK,
            AutoSize = true,
            MinimumSize = new Size(96, 32)
        };
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Padding = new Padding(16, 8, 16, 12)
        };
        buttons.Controls.Add(okButton);
        AcceptButton = okButton;

        // WinForms docks the control added last first, so the bottom button panel claims its strip
        // before the Fill panel takes the rest.
        Controls.Add(choices);
        Controls.Add(buttons);
    }

    /// <summary>显示选择框；确定返回所选角色代码，直接关闭则保留当前角色。</summary>
    public static string ShowModal(string currentRole)
    {
        using var form = new ServerRoleSelectForm(currentRole);
        // Closing through the title bar yields Cancel, so the caller gets back the normalized
        // current role rather than the raw argument.
        if (form.ShowDialog() != DialogResult.OK)
        {
            return ServerAccessRoles.Normalize(currentRole);
        }

        // The radio buttons share one panel and so exclude each other; the pair found is the
        // user's single choice.
        return form._options.First(o => o.Button.Checked).Code;
    }
}
