/*
 * Derives a machine identifier from the registry's machine GUID, hashed with SHA-256 and cut to
 * its first 16 bytes as 32 lowercase hex characters. Lazy computes it once, thread-safely, on
 * first use. If the GUID cannot be read, the machine name is hashed instead, so the id then
 * changes when the machine is renamed.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace CalbeRen.Platform;

// A stable id for this machine: a hash of Windows' machine GUID, computed once.
public static class HardwareId
{
    private static readonly Lazy<string> Id = new(Compute);

    public static string Value => Id.Value;

    private static string Compute()
    {
        string? machineGuid = null;
        try
        {
            // The 64-bit view is opened explicitly so a 32-bit process reads the same key instead
            // of the redirected one.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            machineGuid = key?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex)
        {
            Diag.Log("hardware id: machine GUID unreadable: " + ex.Message);
        }
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(machineGuid ?? Environment.MachineName));
        return Convert.ToHexStringLower(hash, 0, 16);
    }
}
