using System.Runtime.InteropServices;

namespace DORVOTRO.Software.Launcher;

public static class RuntimeArchitecture
{
    /// <summary>
    /// The catalog's architecture name for this machine: "x64", "arm64" or "x86".
    /// </summary>
    public static string Current => RuntimeInformation.OSArchitecture switch
    {
        Architecture.X64 => "x64",
        Architecture.Arm64 => "arm64",
        Architecture.X86 => "x86",
        var other => other.ToString().ToLowerInvariant()
    };

    public static string DisplayName => Current switch
    {
        "x64" => "64bitový systém (x64)",
        "arm64" => "ARM64",
        "x86" => "32bitový systém (x86)",
        var other => other
    };
}
