using DORVOTRO.Software.Launcher.Services;
using Xunit;

// Every test points HOME and the data folder at its own temp folder, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DORVOTRO.Software.Launcher.Tests;

/// <summary>
/// Gives each test a fresh home folder: LauncherStorage, LauncherLog and the desktop resolve
/// under it, never under the real user profile.
/// </summary>
public abstract class TestEnvironment : IDisposable
{
    protected TestEnvironment()
    {
        Root = Directory.CreateTempSubdirectory("dorvotro-test-").FullName;
        Environment.SetEnvironmentVariable("HOME", Root);
        // GetFolderPath answers "" for a folder that does not exist yet, so it is made here.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
    }

    protected string Root { get; }

    public virtual void Dispose()
    {
        try { Directory.Delete(Root, true); } catch { }
    }
}

/// <summary>
/// A test home with the stand-in server running and the launcher's storage under that home.
/// </summary>
public abstract class ServerTestEnvironment : TestEnvironment
{
    protected ServerTestEnvironment()
    {
        Server = new StubServer(Root);
        Storage = new LauncherStorage();
    }

    protected StubServer Server { get; }
    protected LauncherStorage Storage { get; }

    public override void Dispose()
    {
        Server.Dispose();
        base.Dispose();
    }
}
