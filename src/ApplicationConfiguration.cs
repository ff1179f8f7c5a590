namespace EsBackup;

/// <summary>Početno podešavanje Windows Forms-a (na net48 ga ne pravi generator).</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // Must run before any window is created; WinForms throws from this call once a window
        // exists.
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
