/*
 * Persists the session string encrypted with Windows DPAPI under the current user's key, so it
 * decrypts only for that user on this machine. Every operation logs and swallows its errors. An
 * unreadable or undecryptable file loads as null and the user starts signed out. A failed save or
 * clear leaves the file as it was.
 */
using System.Security.Cryptography;
using System.Text;
using CalbeRen.Core.Auth;

namespace CalbeRen.Platform;

// The signed-in session, DPAPI-protected for the current Windows user in BaseDir\tokens.dat.
public sealed class DpapiTokenStore : ITokenStore
{
    private static string FilePath => Path.Combine(AppPaths.BaseDir, "tokens.dat");

    public string? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var data = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
        catch (Exception ex)
        {
            Diag.Log("tokens: unreadable, starting signed out: " + ex.Message);
            return null;
        }
    }

    public void Save(string data)
    {
        try
        {
            File.WriteAllBytes(FilePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(data), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex)
        {
            Diag.Log("tokens: save failed: " + ex.Message);
        }
    }

    public void Clear()
    {
        try { File.Delete(FilePath); }
        catch (Exception ex) { Diag.Log("tokens: clear failed: " + ex.Message); }
    }
}
