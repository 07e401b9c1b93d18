using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DORVOTRO.Software.Launcher;

public static class MachineFingerprint
{
    /// <summary>
    /// A stable id of this machine: the lowercase hex SHA-256 of the operating system's machine id
    /// and the computer name. The same machine gives the same id on every start.
    /// </summary>
    public static string CreateMachineId()
        => HashMachineId("DORVOTRO-Launcher|" + OperatingSystemMachineId() + "|" + Environment.MachineName);

    /// <summary>
    /// Lowercase hex SHA-256 of the id, so the raw id is never sent in a download proof.
    /// </summary>
    public static string HashMachineId(string machineId)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(machineId))).ToLowerInvariant();

    private static string OperatingSystemMachineId()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return key?.GetValue("MachineGuid") as string ?? "";
            }
            return File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : "";
        }
        catch (Exception ex)
        {
            Services.LauncherLog.Write("Cannot read the machine id", ex);
            return "";
        }
    }
}
