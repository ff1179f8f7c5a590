using System.Security.Cryptography;
using System.Text;

namespace EsBackup;

/// <summary>Šifrovanje lozinki vezano za Windows nalog (DPAPI). Plaintext se nikad ne snima na disk.</summary>
public static class Dpapi
{
    /// <summary>
    /// Unprotect needs these exact bytes, so changing them makes every stored value unreadable.
    /// </summary>
    private static readonly byte[] Entropija = Encoding.UTF8.GetBytes("esBackup.OBROTIA.v1");

    public static string Zakljucaj(string tekst)
    {
        // Empty stays empty, matching what Otkljucaj returns.
        if (string.IsNullOrEmpty(tekst))
        {
            return "";
        }
        var zas = ProtectedData.Protect(Encoding.UTF8.GetBytes(tekst), Entropija, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(zas);
    }

    public static string Otkljucaj(string? zasticeno)
    {
        if (string.IsNullOrEmpty(zasticeno))
        {
            return "";
        }
        try
        {
            var raw = ProtectedData.Unprotect(Convert.FromBase64String(zasticeno), Entropija, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(raw);
        }
        catch
        {
            // Bad Base64 also lands here, so any failure looks like an empty value.
            return ""; // ključ nije za ovaj račun/mašinu → traži se ponovo unos
        }
    }
}
