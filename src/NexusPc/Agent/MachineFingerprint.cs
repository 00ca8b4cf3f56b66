/*
 * Derives a device fingerprint: the lowercase 64-character hex SHA-256 of the machine name and the
 * Windows MachineGuid joined by "|". Off Windows, or if the registry read fails, "unknown"
 * replaces the GUID.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace NexusPc.Agent;

public static class MachineFingerprint
{
    public static string Current()
    {
        var guid = ReadMachineGuid() ?? "unknown";
        var material = Environment.MachineName + "|" + guid;
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static string? ReadMachineGuid()
    {
        if (!OperatingSystem.IsWindows()) return null;

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString();
        }
        catch
        {
            return null;
        }
    }
}
