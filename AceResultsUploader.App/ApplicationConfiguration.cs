/*
 * Applies WinForms visual styles and the GDI-based text rendering default, before any window is
 * created.
 */
namespace AceResultsUploader.App;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
