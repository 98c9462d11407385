using System.Windows.Forms;

/// <summary>Generated-model compatible WinForms startup for this SDK setting.</summary>
internal static class ApplicationConfiguration
{
    /// <summary>Applies WinForms defaults before the message loop starts.</summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
