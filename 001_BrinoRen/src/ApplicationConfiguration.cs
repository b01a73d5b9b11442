namespace BrinoRen;

/// <summary>
/// The start-up settings a WinForms program applies before its first window: visual styles on,
/// and GDI text rendering (TextRenderer) as the default for controls.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
