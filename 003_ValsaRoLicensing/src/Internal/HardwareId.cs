using System.Security.Cryptography;
using System.Text;

namespace ValsaRo.Licensing.Internal;

/// <summary>Ennek a gépnek a stabil azonosítója (minden hívásnál és futásnál ugyanaz).</summary>
internal static class HardwareId
{
    private static string? _cached;

    public static string Current() => _cached ??= Compute();

    private static string Compute()
    {
        // The OS install's own id where one exists, then the machine name as the fallback.
        string source = ReadFirst("/etc/machine-id", "/var/lib/dbus/machine-id") ?? "";
        if (OperatingSystem.IsWindows())
            source = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string ?? "";
        string raw = source + "|" + Environment.MachineName + "|" + Environment.OSVersion.Platform;
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(hash, 0, 16);
    }

    private static string? ReadFirst(params string[] paths)
    {
        foreach (string p in paths)
        {
            try { if (File.Exists(p)) return File.ReadAllText(p).Trim(); }
            catch { /* következő forrás */ }
        }
        return null;
    }
}
