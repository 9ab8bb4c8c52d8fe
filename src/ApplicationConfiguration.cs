namespace SyreVia.Desktop;

/// <summary>The Windows Forms start-up settings, called once before the first form is created.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
