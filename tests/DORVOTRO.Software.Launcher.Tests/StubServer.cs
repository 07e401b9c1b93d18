/*
 * Starts the test server as a dotnet child process on a free loopback port, with a private copy of
 * its sample data that tests may edit. The constructor blocks until the server prints its address,
 * keeps it as BaseUrl and publishes it through an environment variable. Dispose clears that
 * variable and kills the process tree. RepositoryRoot and the configuration read from the test
 * output path locate both the data and the server build.
 */
using System.Diagnostics;

namespace DORVOTRO.Software.Launcher.Tests;

/// <summary>
/// Runs the stand-in server from stubs/ on 127.0.0.1 with a copy of its sample data, and points
/// the launcher at it through DORVOTRO_LAUNCHER_API.
/// </summary>
public sealed class StubServer : IDisposable
{
    private readonly Process _process;

    public StubServer(string workFolder)
    {
        DataDirectory = Path.Combine(workFolder, "stub-data");
        CopyDirectory(Path.Combine(RepositoryRoot, "stubs", "DORVOTRO.Launcher.StubServer", "data"), DataDirectory);

        // The output folder's parent names the configuration, e.g. bin/Debug/net10.0 gives Debug,
        // and the server build is sought under the same name.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name;
        var dll = Path.Combine(RepositoryRoot, "stubs", "DORVOTRO.Launcher.StubServer", "bin", configuration, "net10.0", "DORVOTRO.Launcher.StubServer.dll");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        // Port 0 lets the system pick a free port, so the address can only be learned from the
        // server's output.
        foreach (var argument in new[] { dll, "--urls", "http://127.0.0.1:0", "--data", DataDirectory })
            start.ArgumentList.Add(argument);
        _process = Process.Start(start)!;

        var deadline = DateTime.UtcNow.AddSeconds(30);
        // Reads stdout line by line until one holds the loopback address; end of output or the
        // 30-second deadline throws.
        while (BaseUrl is null)
        {
            var line = _process.StandardOutput.ReadLine();
            if (line is null || DateTime.UtcNow > deadline) throw new InvalidOperationException("The stand-in server did not start.");
            var at = line.IndexOf("http://127.0.0.1:", StringComparison.Ordinal);
            if (at >= 0) BaseUrl = line[at..].Trim() + "/";
        }
        // Keeps draining stdout so the server is not held up by a full pipe; the task is not
        // awaited.
        _process.StandardOutput.ReadToEndAsync();
        Environment.SetEnvironmentVariable("DORVOTRO_LAUNCHER_API", BaseUrl);
    }

    public string BaseUrl { get; } = null!;
    public string DataDirectory { get; }

    public static string RepositoryRoot
    {
        get
        {
            // Walks up from the output folder to the first folder that contains a stubs folder.
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs"))) folder = folder.Parent!;
            return folder.FullName;
        }
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DORVOTRO_LAUNCHER_API", null);
        // Kill(true) also ends child processes; errors are ignored, such as when the process has
        // already exited.
        try { _process.Kill(true); _process.WaitForExit(); } catch { }
        _process.Dispose();
    }

    private static void CopyDirectory(string source, string destination)
    {
        // Copies files only, creating each one's folder first, so empty folders are not
        // reproduced.
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(destination, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }
}
