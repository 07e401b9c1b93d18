namespace DORVOTRO.Software.Launcher.Models;

/// <summary>
/// Percent runs from 0 to 100.
/// </summary>
public sealed record InstallProgress(double Percent, string Message);
