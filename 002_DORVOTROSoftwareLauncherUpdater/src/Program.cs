/*
 * Replaces an installed application folder with a staged new one after the running copy exits,
 * then starts the new executable. Main reads `--name value` arguments and waits for the parent
 * process id. It moves the existing target aside to a uniquely named backup, then moves the source
 * into place, or copies it if the move throws IOException. If any step fails, the partly written
 * target is deleted, the backup is moved back, and the outer handler logs the exception, starts
 * whatever executable is at the target and shows a message box. The retry helpers share
 * MaxAttempts and RetryDelayMs, and every step appends to a log file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace DORVOTRO.Software.Launcher.Updater;

internal static class Program
{
    /// <summary>
    /// Each retry helper makes up to 30 attempts and sleeps 500 ms after each failure, so a path
    /// that stays locked gives up after about 15 seconds of sleeping plus the time the attempts
    /// themselves take.
    /// </summary>
    private const int MaxAttempts = 30;
    private const int RetryDelayMs = 500;

    /// <summary>
    /// Returns 0 once the new executable has been started and 1 after any exception; failures are
    /// reported through the log and a message box instead of escaping the process.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // These three variables are declared outside the try so the outer catch can use whichever
        // were assigned before the failure; a null logFile sends the error to the temp-folder log.
        string? logFile = null;
        string? targetDirectory = null;
        string? executableName = null;

        try
        {
            Dictionary<string, string> arguments = ParseArgs(args);

            // A missing or non-numeric pid throws before logFile is assigned, so that error is
            // written to the temp-folder fallback log.
            int parentPid = int.Parse(Require(arguments, "pid"));
            string sourceDirectory = Path.GetFullPath(Require(arguments, "source"));
            // Trimming the trailing separator turns C:\Apps\Tool\ into C:\Apps\Tool, so the backup
            // suffix yields the sibling C:\Apps\Tool.launcher-backup-<32 hex digits> and
            // GetDirectoryName returns C:\Apps rather than the folder itself.
            targetDirectory = Path
                .GetFullPath(Require(arguments, "target"))
                .TrimEnd(Path.DirectorySeparatorChar);
            // Normalizing slashes and stripping leading separators keeps the exe value relative,
            // so Path.Combine appends it to the folder instead of letting a rooted path replace
            // it; for example "/bin/app.exe" becomes "bin\app.exe" on Windows.
            executableName = Require(arguments, "exe")
                .Replace('/', Path.DirectorySeparatorChar)
                .TrimStart(Path.DirectorySeparatorChar);

            string fromVersion = arguments.GetValueOrDefault("from-version", "?");
            string toVersion = arguments.GetValueOrDefault("to-version", "?");
            logFile = Path.GetFullPath(Require(arguments, "log"));

            WriteLog(
                logFile,
                $"Updater started. pid={Environment.ProcessId}, " +
                $"parent={parentPid}, from={fromVersion}, to={toVersion}, " +
                $"source={sourceDirectory}, target={targetDirectory}"
            );

            // Waiting first lets the old process release its files before they are moved; a
            // timeout here aborts before anything on disk has changed.
            WaitForProcess(parentPid, logFile);

            // The source checks run before the backup step, so a bad source fails with the
            // installation untouched.
            if (!Directory.Exists(sourceDirectory))
            {
                throw new DirectoryNotFoundException(
                    "Zdroj aktualizace neexistuje: " + sourceDirectory);
            }

            string sourceExecutable = Path.Combine(sourceDirectory, executableName);

            if (!File.Exists(sourceExecutable))
            {
                throw new FileNotFoundException(
                    "Ve zdroji aktualizace chybí hlavní EXE.",
                    sourceExecutable);
            }

            // Directory.Move needs the destination's parent folder to exist; a target with no
            // parent (a drive root) is rejected here.
            Directory.CreateDirectory(
                Path.GetDirectoryName(targetDirectory)
                ?? throw new InvalidOperationException(
                    "Nelze určit nadřazenou instalační složku."));

            // MoveDirectoryWithRetry deletes any existing destination, so the random suffix keeps
            // the backup from landing on, and wiping, an existing folder.
            string backupDirectory =
                targetDirectory + ".launcher-backup-" + Guid.NewGuid().ToString("N");
            // These flags record how far the sequence got, so the rollback undoes only completed
            // steps: the backup is restored only if the original was moved away.
            bool backupWasCreated = false;
            bool newVersionMoving = false;

            try
            {
                WriteLog(logFile, "Připravuji zálohu původní instalace.");

                if (Directory.Exists(targetDirectory))
                {
                    MoveDirectoryWithRetry(targetDirectory, backupDirectory, logFile);
                    backupWasCreated = true;
                }

                WriteLog(logFile, "Přesouvám novou verzi do instalační složky.");
                // The flag is set before the move, so a move or copy that fails partway still
                // makes the rollback remove whatever reached the target.
                newVersionMoving = true;

                try
                {
                    MoveDirectoryWithRetry(sourceDirectory, targetDirectory, logFile);
                }
                catch (IOException)
                {
                    // MoveDirectoryWithRetry throws IOException after exhausting its retries, and
                    // Directory.Move also throws it across volumes. Either way the copy fallback
                    // runs, and the source folder stays in place.
                    WriteLog(logFile, "Přímý přesun není možný, používám kopírování.");

                    Directory.CreateDirectory(targetDirectory);
                    CopyDirectoryWithRetry(sourceDirectory, targetDirectory, true, logFile);
                }

                // The executable existed in the source; this check confirms that it actually
                // arrived in the target before anything is launched.
                string targetExecutable = Path.Combine(targetDirectory, executableName);

                if (!File.Exists(targetExecutable))
                {
                    throw new FileNotFoundException(
                        "Po aktualizaci chybí hlavní EXE launcheru.",
                        targetExecutable);
                }

                WriteLog(logFile, "Nová instalace je připravená. Spouštím launcher.");

                // UseShellExecute starts the executable through the shell. A null result is
                // treated as failure and triggers the rollback below.
                Process? process = Process.Start(
                    new ProcessStartInfo
                    {
                        FileName = targetExecutable,
                        WorkingDirectory = Path.GetDirectoryName(targetExecutable),
                        UseShellExecute = true
                    }
                );

                if (process == null)
                {
                    throw new InvalidOperationException(
                        "Nepodařilo se spustit aktualizovaný launcher.");
                }

                WriteLog(
                    logFile,
                    $"Aktualizace dokončena. Nový pid={process.Id}");

                // The backup is removed only after the new process has started; TryDeleteDirectory
                // logs failures instead of throwing, so a leftover backup cannot turn success into
                // a rollback.
                if (backupWasCreated)
                {
                    TryDeleteDirectory(backupDirectory, logFile);
                }

                return 0;
            }
            catch
            {
                // The target is cleared before the backup is moved back, and the move also deletes
                // any existing destination. Afterwards the exception is rethrown to the outer
                // handler.
                WriteLog(
                    logFile,
                    "Aktualizace selhala. Obnovuji původní instalaci.");

                if (newVersionMoving)
                {
                    TryDeleteDirectory(targetDirectory, logFile);
                }

                if (backupWasCreated && Directory.Exists(backupDirectory))
                {
                    MoveDirectoryWithRetry(backupDirectory, targetDirectory, logFile);
                }

                throw;
            }
        }
        catch (Exception exception)
        {
            string errorLogFile =
                logFile
                ?? Path.Combine(
                    Path.GetTempPath(),
                    "DORVOTRO-Launcher-Updater-error.log"
                );

            WriteLog(
                errorLogFile,
                "FATAL ERROR:" + Environment.NewLine + exception);

            // Pokus o spuštění staré verze, pokud instalace ještě existuje.
            if (!string.IsNullOrWhiteSpace(targetDirectory)
                && !string.IsNullOrWhiteSpace(executableName))
            {
                // After a successful rollback the target holds the old version again, so this
                // starts it. If no executable exists there, nothing is started, and any start
                // failure is swallowed so the message box still appears.
                try
                {
                    string oldExecutable =
                        Path.Combine(targetDirectory, executableName);

                    if (File.Exists(oldExecutable))
                    {
                        Process.Start(
                            new ProcessStartInfo
                            {
                                FileName = oldExecutable,
                                WorkingDirectory =
                                    Path.GetDirectoryName(oldExecutable),
                                UseShellExecute = true
                            }
                        );
                    }
                }
                catch
                {
                    // Chybu je potřeba nejdřív zobrazit.
                }
            }

            // MessageBox blocks until the user dismisses it, so the exit code 1 is returned only
            // after that.
            MessageBox(
                IntPtr.Zero,
                "Aktualizace DORVOTRO Software Launcheru selhala.\n\n" +
                exception.Message +
                "\n\nPodrobnosti jsou v:\n" +
                errorLogFile,
                "DORVOTRO Software Launcher – chyba aktualizace",
                0x10
            );

            return 1;
        }
    }

    /// <summary>
    /// Process.GetProcessById throws ArgumentException when no process has that id, which is
    /// treated as already exited. The TimeoutException after 120 seconds propagates and aborts the
    /// update.
    /// </summary>
    private static void WaitForProcess(int pid, string logFile)
    {
        try
        {
            using Process process = Process.GetProcessById(pid);

            WriteLog(logFile, $"Čekám na ukončení launcheru pid={pid}.");

            if (!process.WaitForExit(120_000))
            {
                throw new TimeoutException(
                    "Launcher se do 120 sekund neukončil.");
            }
        }
        catch (ArgumentException)
        {
            WriteLog(logFile, "Launcher už byl ukončen.");
        }
    }

    private static void MoveDirectoryWithRetry(
        string source,
        string destination,
        string logFile)
    {
        // The last failure is kept so the final IOException carries it as the inner exception.
        Exception? lastException = null;

        for (int attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            try
            {
                // Directory.Move fails when the destination exists, so each attempt first deletes
                // it. This matters for rollback, where the target may hold leftovers of the new
                // version. The delete is tried once per attempt, so this loop's retries bound it.
                if (Directory.Exists(destination))
                {
                    // Read-only files make a recursive Directory.Delete fail, so their attributes
                    // are reset first.
                    NormalizeAttributes(destination);
                    Directory.Delete(destination, true);
                }

                // Only IOException and UnauthorizedAccessException are retried; any other
                // exception leaves the loop immediately.
                Directory.Move(source, destination);
                return;
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException)
            {
                lastException = exception;

                WriteLog(
                    logFile,
                    $"Přesun selhal, pokus {attempt}/{MaxAttempts}: " +
                    exception.Message);

                Thread.Sleep(RetryDelayMs);
            }
        }

        throw new IOException(
            $"Adresář nelze přesunout z '{source}' do " +
            $"'{destination}'.",
            lastException
        );
    }

    /// <summary>
    /// All subfolders are created first so empty ones are reproduced too. Each file then maps by
    /// relative path, for example source\data\a.txt to destination\data\a.txt. A file that exhausts
    /// its retries stops the remaining copies with an IOException.
    /// </summary>
    private static void CopyDirectoryWithRetry(
        string source,
        string destination,
        bool overwrite,
        string logFile)
    {
        Directory.CreateDirectory(destination);

        foreach (string directory in Directory.GetDirectories(
                     source,
                     "*",
                     SearchOption.AllDirectories))
        {
            string relativePath = Path.GetRelativePath(source, directory);
            Directory.CreateDirectory(Path.Combine(destination, relativePath));
        }

        foreach (string file in Directory.GetFiles(
                     source,
                     "*",
                     SearchOption.AllDirectories))
        {
            string relativePath = Path.GetRelativePath(source, file);
            string destinationFile = Path.Combine(destination, relativePath);

            // The ! is safe because destinationFile is always a path inside destination, so it has
            // a parent.
            Directory.CreateDirectory(Path.GetDirectoryName(destinationFile)!);

            CopyFileWithRetry(file, destinationFile, overwrite, logFile);
        }
    }

    /// <summary>
    /// File.Copy with overwrite false throws IOException when the destination exists, and that case
    /// would be retried like a lock until the attempts run out.
    /// </summary>
    private static void CopyFileWithRetry(
        string source,
        string destination,
        bool overwrite,
        string logFile)
    {
        Exception? lastException = null;

        for (int attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            try
            {
                File.Copy(source, destination, overwrite);
                return;
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException)
            {
                lastException = exception;

                WriteLog(
                    logFile,
                    $"Kopírování selhalo, pokus {attempt}/{MaxAttempts}: " +
                    exception.Message);

                Thread.Sleep(RetryDelayMs);
            }
        }

        throw new IOException(
            $"Soubor nelze zkopírovat z '{source}' do " +
            $"'{destination}'.",
            lastException
        );
    }

    private static void DeleteDirectoryWithRetry(string path, string logFile)
    {
        // A missing path returns at once, so clearing a target that was never created does
        // nothing.
        if (!Directory.Exists(path))
        {
            return;
        }

        Exception? lastException = null;

        for (int attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            try
            {
                NormalizeAttributes(path);
                Directory.Delete(path, true);
                return;
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException)
            {
                lastException = exception;

                WriteLog(
                    logFile,
                    $"Mazání selhalo, pokus {attempt}/{MaxAttempts}: " +
                    exception.Message);

                Thread.Sleep(RetryDelayMs);
            }
        }

        throw new IOException(
            "Adresář nelze odstranit: " + path,
            lastException
        );
    }

    /// <summary>
    /// Every exception, including the final IOException from the retries, is logged and swallowed,
    /// so cleanup never interrupts success or rollback.
    /// </summary>
    private static void TryDeleteDirectory(string path, string logFile)
    {
        try
        {
            DeleteDirectoryWithRetry(path, logFile);
        }
        catch (Exception exception)
        {
            WriteLog(
                logFile,
                "Zálohu se nepodařilo odstranit: " + exception.Message);
        }
    }

    /// <summary>
    /// Failures on individual files are ignored; the Directory.Delete that follows surfaces them
    /// and the retry loop handles them.
    /// </summary>
    private static void NormalizeAttributes(string directory)
    {
        foreach (string file in Directory.GetFiles(
                     directory,
                     "*",
                     SearchOption.AllDirectories))
        {
            try
            {
                File.SetAttributes(file, FileAttributes.Normal);
            }
            catch
            {
                // Pokračujeme dál a chybu dohledáme až v retry smyčce.
            }
        }
    }

    /// <summary>
    /// Each token starting with -- takes the next token as its value, even if that token also
    /// starts with --. Keys are case-insensitive and later duplicates win, stray tokens are
    /// skipped, and a final --name with no value is dropped. For example
    /// ["--pid","42","x","--PID","7"] gives pid=7.
    /// </summary>
    private static Dictionary<string, string> ParseArgs(string[] args)
    {
        var result = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase);

        for (int index = 0; index < args.Length; index++)
        {
            if (args[index].StartsWith("--", StringComparison.Ordinal)
                && index + 1 < args.Length)
            {
                result[args[index][2..]] = args[++index];
            }
        }

        return result;
    }

    /// <summary>
    /// A key that is missing, empty or whitespace throws ArgumentException, which the outer handler
    /// in Main reports.
    /// </summary>
    private static string Require(
        Dictionary<string, string> values,
        string key)
    {
        if (!values.TryGetValue(key, out string? value)
            || string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException(
                "Chybí parametr --" + key);
        }

        return value;
    }

    /// <summary>
    /// Each call opens the file, appends one line stamped in round-trip "O" format and closes it,
    /// so earlier lines survive a later crash. Every exception is swallowed, including the one
    /// thrown when the path has no directory part.
    /// </summary>
    private static void WriteLog(string file, string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);

            File.AppendAllText(
                file,
                $"[{DateTimeOffset.Now:O}] {message}{Environment.NewLine}",
                Encoding.UTF8);
        }
        catch
        {
            // Logování nesmí způsobit další pád updateru.
        }
    }

    /// <summary>
    /// CharSet.Unicode binds the wide-character MessageBox, so non-ASCII characters in the text and
    /// caption display correctly.
    /// </summary>
    [DllImport(
        "user32.dll",
        CharSet = CharSet.Unicode,
        SetLastError = true)]
    private static extern int MessageBox(
        IntPtr windowHandle,
        string text,
        string caption,
        uint type);
}
