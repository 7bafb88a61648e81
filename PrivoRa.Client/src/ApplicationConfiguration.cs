using System.Windows.Forms;

namespace PrivoRa.Client;

/// <summary>
/// The Windows Forms start-up settings; .NET Framework has no generated version of this class.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
