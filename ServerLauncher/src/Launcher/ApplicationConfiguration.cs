using System.Windows.Forms;

/// <summary>WinForms startup in the form that the SDK generates for newer .NET.</summary>
internal static class ApplicationConfiguration
{
    /// <summary>Applies WinForms defaults before the message loop starts.</summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // Must be called before any control is created, otherwise WinForms throws.
        Application.SetCompatibleTextRenderingDefault(false);
        // Must be set before the first window is created.
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
