/*
 * Replaces an installed application folder with the contents of a zip archive after a given
 * process exits, then starts the new executable. Main reads name/value arguments, waits for the
 * process, extracts into a uniquely named staging folder beside the install folder, moves the old
 * folder aside as a backup, copies the new files in and launches the program. If anything fails
 * after the backup move, the partial install is removed and the backup is moved back. Every error
 * ends in a temp-folder log entry, an error dialog and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // All four options (pid, archive, install-dir and executable) are required, and names
            // match case-insensitively; a pid that is not an integer is rejected like a missing
            // one.
            var options = ParseArguments(args);
            int processId;
            if (!options.TryGetValue("pid", out var pidValue) ||
                !int.TryParse(pidValue, out processId) ||
                !options.TryGetValue("archive", out var archivePath) ||
                !options.TryGetValue("install-dir", out var installDirectory) ||
                !options.TryGetValue("executable", out var executableName))
            {
                throw new ArgumentException("Invalid updater arguments.");
            }

            // Trailing separators are trimmed so that appending the backup suffix names a sibling
            // folder rather than a path inside the install folder.
            installDirectory = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            archivePath = Path.GetFullPath(archivePath);
            if (!File.Exists(archivePath))
                throw new FileNotFoundException("Update archive was not found.", archivePath);

            // No files are touched until the old process ends; a timeout aborts the update before
            // any change.
            WaitForProcessExit(processId, TimeSpan.FromSeconds(90));

            var parent = Directory.GetParent(installDirectory).FullName;
            // A fresh GUID keeps each run's staging folder separate from leftovers of earlier
            // runs.
            var stagingRoot = Path.Combine(parent, ".luna-update-" + Guid.NewGuid().ToString("N"));
            var extractDirectory = Path.Combine(stagingRoot, "extract");
            // The backup is a sibling folder, so it stays on the same volume as the install
            // folder, which Directory.Move needs.
            var backupDirectory = installDirectory + ".backup-" + DateTime.Now.ToString("yyyyMMddHHmmss");
            // Restoring in the catch block depends on this flag, so a failed run with no backup
            // never tries to restore one.
            bool backupMoved = false;

            try
            {
                Directory.CreateDirectory(extractDirectory);
                ZipFile.ExtractToDirectory(archivePath, extractDirectory);
                var sourceDirectory = ResolveSourceDirectory(extractDirectory);

                if (Directory.Exists(installDirectory))
                {
                    Directory.Move(installDirectory, backupDirectory);
                    backupMoved = true;
                }

                // The files are copied rather than moved, so staging stays intact until cleanup.
                CopyDirectory(sourceDirectory, installDirectory);

                var executablePath = Path.Combine(installDirectory, executableName);
                if (!File.Exists(executablePath))
                    throw new FileNotFoundException("Updated executable was not found.", executablePath);

                var startInfo = new ProcessStartInfo
                {
                    FileName = executablePath,
                    WorkingDirectory = installDirectory,
                    UseShellExecute = true
                };
                // With shell execute the new program runs on its own, and the updater does not
                // wait for it.
                Process.Start(startInfo);

                // These steps run only after a successful launch, so the backup is no longer
                // needed.
                TryDeleteDirectory(backupDirectory);
                TryDeleteDirectory(stagingRoot);
                TryDeleteFile(archivePath);
                return 0;
            }
            catch
            {
                if (backupMoved)
                {
                    // The partial new install is removed first, because Directory.Move fails when
                    // the target already exists.
                    TryDeleteDirectory(installDirectory);
                    if (Directory.Exists(backupDirectory))
                        Directory.Move(backupDirectory, installDirectory);
                }
                TryDeleteDirectory(stagingRoot);
                // Rethrowing lets the outer handler log the error and show the dialog.
                throw;
            }
        }
        catch (Exception ex)
        {
            TryWriteLog(ex);
            MessageBox.Show(
                "Luna Player update failed.\n\n" + ex.Message,
                "Luna Player Updater",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
            );
            return 1;
        }
    }

    /// <summary>
    /// Each call appends one line: a round-trip timestamp followed by the exception's full text,
    /// including the stack trace.
    /// </summary>
    private static void TryWriteLog(Exception exception)
    {
        try
        {
            string logPath = Path.Combine(Path.GetTempPath(), "LunaPlayer-updater.log");
            File.AppendAllText(logPath, DateTime.Now.ToString("O") + " " + exception + Environment.NewLine);
        }
        catch
        {
            // Logging must never hide the original updater failure.
        }
    }

    /// <summary>
    /// Two archive layouts are accepted: the executable inside a top-level folder, or directly at
    /// the archive root. The nested folder is checked first, and the executable name checked here
    /// is fixed, whatever the executable argument says.
    /// </summary>
    private static string ResolveSourceDirectory(string extractDirectory)
    {
        var nested = Path.Combine(extractDirectory, "LunaPlayer");
        if (Directory.Exists(nested) &&
            File.Exists(Path.Combine(nested, "luna_player.exe")))
        {
            return nested;
        }

        if (File.Exists(Path.Combine(extractDirectory, "luna_player.exe")))
            return extractDirectory;

        throw new InvalidDataException("Update archive does not contain Luna Player.");
    }

    private static void WaitForProcessExit(int processId, TimeSpan timeout)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has this id.
            using (var process = Process.GetProcessById(processId))
            {
                // A 90-second timeout becomes 90000 ms here.
                if (!process.WaitForExit((int) timeout.TotalMilliseconds))
                    throw new TimeoutException("Luna Player did not exit before the update timeout.");
            }
        }
        catch (ArgumentException)
        {
            // The process has already exited.
        }
    }

    /// <summary>
    /// The whole source tree is recreated under destination, including empty folders, and every
    /// file is then copied over any existing file. Each relative path is what remains after cutting
    /// off the source prefix.
    /// </summary>
    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var directory in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(destination, directory.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar)));

        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar);
            var target = Path.Combine(destination, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target, true);
        }
    }

    private static Dictionary<string, string> ParseArguments(string[] args)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Arguments are read in pairs: with an odd count the last token is ignored, and a repeated
        // name keeps its last value.
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            var name = args[i];
            if (!name.StartsWith("--", StringComparison.Ordinal))
                throw new ArgumentException("Invalid updater argument: " + name);
            result[name.Substring(2)] = args[i + 1];
        }
        return result;
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }
        catch
        {
            // Cleanup is best-effort.
        }
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // Cleanup is best-effort.
        }
    }
}
