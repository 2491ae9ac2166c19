using System.Windows.Forms;

namespace EZ_DicomWatch.Tray;

public sealed class ServerRoleSelectForm : Form
{
    public static string ShowModal(string currentRole)
    {
        throw new NotImplementedException();
    }
}
