/*
 * Adds, checks and removes a current-user Run registry value so Windows starts this executable
 * with --tray at logon; registry errors are swallowed.
 */
using Microsoft.Win32;

namespace EsBackup;

static class Autostart
{
    const string Kljuc = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static void Ukljuci()
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(Kljuc);
            k.SetValue("esBackup", $"\"{Environment.ProcessPath}\" --tray");
        }
        catch { }
    }

    public static bool Ukljucen
    {
        // A missing key or value, or any read error, gives false.
        get { try { using var k = Registry.CurrentUser.OpenSubKey(Kljuc); return k?.GetValue("esBackup") != null; } catch { return false; } }
    }

    public static void Iskljuci()
    {
        try { using var k = Registry.CurrentUser.CreateSubKey(Kljuc); k.DeleteValue("esBackup", false); } catch { }
    }
}
