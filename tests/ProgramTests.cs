/*
 * Exercises Program both in this process and as the built TaldariaDownloader.exe run under Mono,
 * with HOME pointed at a temporary folder so that default folders land there. The LoopbackServer
 * serves the bytes of the installer executable found in the tests' base folder, so a download of
 * server.Target() yields that executable. That executable appends each start's arguments as a line
 * to NAME.starts.txt, and the tests read those files to see whether and how it was started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public sealed class ProgramTests : IDisposable {
    private readonly string directory = Path.Combine(Path.GetTempPath(), "program-" + Guid.NewGuid().ToString("N"));
    private static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string Installer = Path.Combine(Here, "TaldariaInstallerStandIn.exe");
    private readonly LoopbackServer server = new LoopbackServer(File.ReadAllBytes(Installer));

    public ProgramTests() { Directory.CreateDirectory(directory); }

    private static Process Start(string file, string arguments, string home = null) {
        var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        if (home != null) start.EnvironmentVariables["HOME"] = home;
        return Process.Start(start);
    }

    /// <summary>Runs the built program under Mono as a user does, and returns its exit code and output.</summary>
    private static Tuple<int, string> Console(string home, string arguments) {
        using (Process process = Start("mono", "\"" + Path.Combine(Here, "TaldariaDownloader.exe") + "\" " + arguments, home)) {
            // Standard output is read to its end before standard error, and the two are joined, so
            // the checked text may sit in either.
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return Tuple.Create(process.ExitCode, output);
        }
    }

    /// <summary>
    /// Waits at most about ten seconds (200 checks, 50 ms apart) for the file to become non-empty,
    /// then reads whatever is there.
    /// </summary>
    private static string WaitForText(string file) {
        // The started program may have made the file without having written its line yet.
        for (int i = 0; i < 200 && !(File.Exists(file) && new FileInfo(file).Length > 0); i++) Thread.Sleep(50);
        return File.ReadAllText(file);
    }

    [Fact]
    public void OptionsChooseTheSaveFolder() {
        // Each save folder is taken by a file, so every run stops before any request.
        string output = Path.Combine(directory, "output"), install = Path.Combine(directory, "browser");
        File.WriteAllText(output, "");
        File.WriteAllText(Program.CacheDirectory(install), "");
        File.WriteAllText(Path.Combine(directory, "Downloads"), "");
        // Each run pairs its arguments with the folder the program should report. --output or a
        // bare path names that folder directly, and --install-dir uses CacheDirectory of the
        // install folder. With no folder given, the program falls back to Downloads under HOME.
        foreach (var run in new[] {
            Tuple.Create("--output \"" + output + "\"", output),
            Tuple.Create("\"" + output + "\"", output),
            Tuple.Create("--install-dir \"" + install + "\" --no-launch", Program.CacheDirectory(install)),
            Tuple.Create("--no-open", Path.Combine(directory, "Downloads")) }) {
            var result = Console(directory, run.Item1);
            Assert.Equal(1, result.Item1);
            Assert.Contains("安装包保存目录：" + run.Item2 + "\n", result.Item2);
        }
        Assert.Equal(1, Program.Main(new[] { "--bogus" }));
        Assert.Equal(1, Program.Main(new[] { "--directory" }));
    }

    [Fact]
    public void NormalizeLeavesOneEntryANameAndChildrenInheritIt() {
        // These are two names that differ only in case. Afterwards the child must see a single
        // entry with the first name's spelling and the last value.
        Environment.SetEnvironmentVariable("TALDARIA_CASE", "first");
        Environment.SetEnvironmentVariable("taldaria_case", "last");
        WindowsEnvironment.Normalize();
        string[] names;
        using (Process env = Start("env", "")) names = env.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(new[] { "TALDARIA_CASE=last" }, names.Where(line => line.StartsWith("taldaria_case=", StringComparison.OrdinalIgnoreCase)));
        // The child's entries must already be sorted by name, ignoring case. Searching for '='
        // from index 1 keeps a leading '=' as part of the name.
        Assert.Equal(names.OrderBy(line => line.Substring(0, line.IndexOf('=', 1)), StringComparer.OrdinalIgnoreCase), names);
    }

    [Fact]
    public void DownloadedInstallerInstallsAndStartsTheBrowser() {
        string install = Path.Combine(directory, "browser");
        // With the last argument true, the test expects the installed copy of the installer to be
        // started as the browser with no arguments.
        string file = new FastDownload(server.Target(), Program.CacheDirectory(install), null, delay => { }).Run();
        Program.Install(file, server.Target(), install, true);
        Assert.True(File.Exists(Path.Combine(install, "resources", "app", "package.json")));
        // The installer ran once, with --install-only and the install folder as its two arguments.
        Assert.Equal("--install-only " + install + "\n", File.ReadAllText(file + ".starts.txt"));
        Assert.Equal("\n", WaitForText(Path.Combine(install, "小胡同学浏览器.exe.starts.txt")));
    }

    [Fact]
    public void InstallRefusesOtherFilesAndReportsTheInstallersError() {
        string file = Path.Combine(directory, "setup.exe");
        File.Copy(Installer, file);
        var target = server.Target();
        // These targets differ from the real file only by one byte of length or only by hash.
        // Install must refuse each with an IOException naming the failed check.
        var longer = new DownloadTarget(target.Url.AbsoluteUri, "setup.exe", target.Length + 1, target.Sha256, true);
        var other = new DownloadTarget(target.Url.AbsoluteUri, "setup.exe", target.Length, new string('0', 64), true);
        Assert.Equal("安装包长度校验失败", Assert.Throws<IOException>(() => Program.Install(file, longer, directory, false)).Message);
        Assert.Equal("安装包哈希校验失败", Assert.Throws<IOException>(() => Program.Install(file, other, directory, false)).Message);
        // The install folder is a file, so the installer fails and says why on standard error.
        string blocked = Path.Combine(directory, "taken");
        File.WriteAllText(blocked, "");
        // The installer exits with 1 after writing its error to standard error. Install must throw
        // an IOException whose message starts with a fixed prefix and contains the blocked path.
        string error = Assert.Throws<IOException>(() => Program.Install(file, target, blocked, false)).Message;
        Assert.StartsWith("安装未完成：", error);
        Assert.Contains(blocked, error);
        Assert.False(File.Exists(Path.Combine(blocked, "小胡同学浏览器.exe")));
    }

    [Fact]
    public void LaunchInstallerChecksTheFileAndStartsIt() {
        string file = Path.Combine(directory, "setup.exe"), renamed = Path.Combine(directory, "setup.bin");
        File.Copy(Installer, file);
        File.Copy(file, renamed);
        var target = server.Target();
        // The renamed copy has the right bytes but a .bin name, and must still be refused.
        Assert.Throws<IOException>(() => Program.LaunchInstaller(renamed, target));
        Program.LaunchInstaller(file, target);
        Assert.Equal("\n", WaitForText(file + ".starts.txt"));
    }

    public void Dispose() {
        server.Dispose();
        Directory.Delete(directory, true);
    }
}
