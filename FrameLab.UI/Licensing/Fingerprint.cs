/*
 * The machine fingerprint a key is bound to: the SHA-256 (lower-case hex) of the machine's GUID
 * that Windows keeps in HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid. Any failure to read it
 * (no registry off Windows, a missing value, no rights) falls back to the machine name, so the
 * fingerprint is always there and stays the same from start to start.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace FrameLab.UI.Licensing;

/// <summary>Отпечаток компьютера, к которому привязан ключ.</summary>
public static class Fingerprint
{
    public static string Compute()
    {
        string? source = null;
        try
        {
            // The 64-bit view, so a 32-bit process reads the same value and not a redirected one.
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            source = key?.GetValue("MachineGuid") as string;
        }
        catch (Exception) { }
        if (string.IsNullOrWhiteSpace(source))
            source = Environment.MachineName;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("FrameLab|" + source))).ToLowerInvariant();
    }
}
