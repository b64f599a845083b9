namespace PmsCustomTopmostDisplay;

/// <summary>
/// On .NET 6 and later the SDK generates this class; on net48 it is written here and does the same
/// start-up settings.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
