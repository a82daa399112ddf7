/*
 * Runs the installer end to end in child processes and checks the exit code, standard error, the
 * files it leaves and a log file. Each test gets a fresh temp folder with copies of
 * InstallUtil.exe and InstallerDLL.dll. It then launches either the program at Setup with that
 * folder as its argument, or mono directly, and inspects the results.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class CustomInstallerTests
{
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Resolves four directory levels above the test output folder.
    /// </summary>
    static readonly string Setup = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs/setup"));

    static string NewDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(dir);
        foreach (string file in new[] { "InstallUtil.exe", "InstallerDLL.dll" })
            File.Copy(Path.Combine(Bin, file), Path.Combine(dir, file));
        return dir;
    }

    static Process Run(string dir, string file, string args, string registry = null)
    {
        var info = new ProcessStartInfo(file, args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true };
        // Setting Mono's registry path lets a test control which registry the installer reads.
        if (registry != null)
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
        Process process = Process.Start(info);
        process.WaitForExit();
        return process;
    }

    static void AssertLogged(string dir, params string[] lines)
    {
        string log = Path.Combine(dir, "stand-ins.log");
        // Polls up to 50 times at 100 ms (about five seconds) until the log exists and holds every
        // line, because the processes that write it may still be running.
        for (int i = 0; i < 50 && !(File.Exists(log) && lines.All(File.ReadAllText(log).Contains)); i++)
            Thread.Sleep(100);
        // Each line is asserted separately so a failure names the missing line.
        foreach (string line in lines)
            Assert.Contains(line, File.ReadAllText(log));
    }

    [Fact]
    public void InstallCopiesDeviceFilesToActiveSyncAndStartsServer()
    {
        string dir = NewDir();
        // The second part is rooted, so Path.Combine returns it unchanged: this is
        // \TEMP\RemoteTouch at the current drive root, not a folder under dir.
        string temp = Path.Combine(dir, @"\TEMP\RemoteTouch");
        Directory.CreateDirectory(temp);
        File.WriteAllText(Path.Combine(temp, "extra.txt"), "extra");

        Assert.Equal(0, Run(dir, Setup, dir).ExitCode);

        string installed = Path.Combine(dir, @"ActiveSync\RemoteTouch");
        // Ordinal ordering puts the uppercase names before "extra.txt".
        Assert.Equal(new[] { "RemoteTouch.cab", "RemoteTouch.ini", "extra.txt" },
            Directory.GetFiles(installed).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
        Assert.Empty(Directory.GetFiles(temp));
        AssertLogged(dir, "CEAPPMGR.EXE " + Path.Combine(installed, "RemoteTouch.ini"),
            "Remote Touch Server.exe started", "FINDLOCALIP.bat");
    }

    [Fact]
    public void UninstallDeletesActiveSyncFolderAndKillsServer()
    {
        string dir = NewDir();
        Assert.Equal(0, Run(dir, Setup, dir).ExitCode);

        Assert.Equal(0, Run(dir, Setup, dir + " /u").ExitCode);

        Assert.False(Directory.Exists(Path.Combine(dir, @"ActiveSync\RemoteTouch")));
        AssertLogged(dir, "taskkill.exe /f /im Remote Touch Server.exe");
    }

    [Fact]
    public void InstallWithoutActiveSyncFails()
    {
        string dir = NewDir();
        string registry = Directory.CreateDirectory(Path.Combine(dir, "registry")).FullName;

        Process process = Run(dir, "mono", "InstallUtil.exe", registry);

        Assert.NotEqual(0, process.ExitCode);
        Assert.Contains("ActiveSync is not installed.", process.StandardError.ReadToEnd());
        // The registry folder is the only subfolder, so the failed install created no ActiveSync
        // folder.
        Assert.Equal(new[] { registry }, Directory.GetDirectories(dir));
    }
}
