namespace GalreLix.Vpn.Windows;

/// <summary>
/// The start: runs the main window.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new MainForm());
    }
}
