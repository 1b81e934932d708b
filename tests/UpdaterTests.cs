/*
 * Runs the built updater under Mono against update archives made in a fresh temporary folder, then
 * checks the install folder, the temporary folder and the updater's log. Each test gets its own
 * instance, so the constructor builds a new folder holding an install folder with old.txt in it,
 * and Dispose deletes that folder afterwards. RunUpdater passes arguments as the player would and
 * returns the exit code. The test methods then assert on what the updater left behind.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Xunit;

public class UpdaterTests : IDisposable
{
    /// <summary>
    /// The folder above the test output folder gives the build configuration, so that the same
    /// configuration of the updater and player is used: tests/bin/Debug/&lt;framework&gt;/ gives
    /// Debug.
    /// </summary>
    private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
    /// <summary>
    /// Four levels up from tests/bin/&lt;configuration&gt;/&lt;framework&gt;/ is the repository
    /// root.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    private static readonly string UpdaterPath = Path.Combine(Root, "src/bin", Configuration, "net48/Updater.exe");
    private static readonly string PlayerPath = Path.Combine(Root, "stubs/player/bin", Configuration, "net48/luna_player.exe");

    private readonly string directory = Directory.CreateTempSubdirectory().FullName;
    private readonly string install;
    private readonly string exitedPid;

    public UpdaterTests()
    {
        install = Path.Combine(directory, "install");
        Directory.CreateDirectory(install);
        File.WriteAllText(Path.Combine(install, "old.txt"), "old");
        // Starting and waiting for a short-lived process gives the pid of a process that has
        // already exited.
        using (var player = Process.Start("true"))
        {
            player.WaitForExit();
            exitedPid = player.Id.ToString();
        }
    }

    public void Dispose() => Directory.Delete(directory, true);

    // Runs the updater as the player does, and presses OK on its error dialog if one opens.
    private int RunUpdater(params string[] args)
    {
        // The working directory makes the relative archive and install paths resolve inside the
        // temporary folder, and TMPDIR keeps the updater's temporary files there too.
        var start = new ProcessStartInfo("mono") { WorkingDirectory = directory };
        start.ArgumentList.Add(UpdaterPath);
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        start.Environment["TMPDIR"] = directory;
        using var updater = Process.Start(start);
        // With --sync, xdotool waits for the dialog window to appear and then presses Return in
        // it, so an error dialog cannot block the run.
        using var ok = Process.Start("xdotool", "search --sync --name \"Luna Player Updater\" key --window %1 Return");
        bool exited = updater.WaitForExit(60000);
        // If no dialog appeared, the waiting helper is killed so it does not outlive the test.
        if (!ok.HasExited)
            ok.Kill();
        Assert.True(exited, "The updater did not exit.");
        return updater.ExitCode;
    }

    [Theory]
    [InlineData("LunaPlayer/", "install")]
    [InlineData("", "install")]
    [InlineData("", "install/")]
    public void AppliesUpdateAndStartsPlayer(string prefix, string installArgument)
    {
        using (var zip = ZipFile.Open(Path.Combine(directory, "update.zip"), ZipArchiveMode.Create))
        {
            zip.CreateEntryFromFile(PlayerPath, prefix + "luna_player.exe");
            zip.CreateEntry(prefix + "data/level.txt");
        }

        Assert.Equal(0, RunUpdater("--pid", exitedPid, "--archive", "update.zip", "--install-dir", installArgument, "--executable", "luna_player.exe"));

        Assert.False(File.Exists(Path.Combine(install, "old.txt")));
        Assert.True(File.Exists(Path.Combine(install, "data/level.txt")));
        var started = Path.Combine(install, "started.txt");
        // The player starts asynchronously, so the test polls until started.txt shows it ran with
        // the install folder as its working directory.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(started) && File.ReadAllText(started) == install, 30000));
        // Only the install folder may remain, with no temporary or backup folders left behind.
        Assert.Equal(new[] { install }, Directory.GetDirectories(directory));
        Assert.False(File.Exists(Path.Combine(directory, "update.zip")));
    }

    [Theory]
    [InlineData(false, "luna_player.exe", "Update archive does not contain Luna Player.")]
    [InlineData(true, "other.exe", "Updated executable was not found.")]
    public void FailedUpdateLeavesInstallFolderAsItWas(bool withPlayer, string executable, string message)
    {
        using (var zip = ZipFile.Open(Path.Combine(directory, "update.zip"), ZipArchiveMode.Create))
        {
            if (withPlayer)
                zip.CreateEntryFromFile(PlayerPath, "luna_player.exe");
        }

        Assert.Equal(1, RunUpdater("--pid", exitedPid, "--archive", "update.zip", "--install-dir", "install", "--executable", executable));

        Assert.Equal(new[] { Path.Combine(install, "old.txt") }, Directory.GetFiles(install, "*", SearchOption.AllDirectories));
        Assert.Contains(message, File.ReadAllText(Path.Combine(directory, "LunaPlayer-updater.log")));
        Assert.Equal(new[] { install }, Directory.GetDirectories(directory));
    }

    [Theory]
    [InlineData("Invalid updater arguments.", "--pid", "1")]
    [InlineData("Invalid updater argument: pid", "pid", "1")]
    [InlineData("Update archive was not found.", "--pid", "1", "--archive", "missing.zip", "--install-dir", "install", "--executable", "luna_player.exe")]
    public void RejectsBadCall(string message, params string[] args)
    {
        Assert.Equal(1, RunUpdater(args));

        Assert.Contains(message, File.ReadAllText(Path.Combine(directory, "LunaPlayer-updater.log")));
    }
}
