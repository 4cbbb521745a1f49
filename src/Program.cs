/*
 * Downloads one fixed installer into a cache folder, checks its length and SHA-256, then either
 * installs it silently into a chosen folder and starts the browser, or only runs or keeps the
 * installer. With no arguments a window drives the flow. FastDownload.Run works on a background
 * task, reports progress through a callback that is marshalled to the UI thread, and is stopped
 * through Cancel. With arguments, Main parses options and runs the same download on the console.
 * WindowsEnvironment.Normalize rewrites the process environment first, so every child process
 * inherits the cleaned block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Holds at most one download at a time; the buttons are locked while one runs and unlocked in the
/// click handler's finally block.
/// </summary>
internal sealed class DownloadWindow : Form {
    private readonly TextBox directory = new TextBox();
    private readonly Label state = new Label();
    private readonly Label progressText = new Label();
    private readonly ProgressBar progress = new ProgressBar();
    private readonly Button download = new Button();
    private readonly Button browse = new Button();
    private readonly Button cancel = new Button();
    /// <summary>
    /// The running download, kept so Pause and window closing can cancel it; it is null when idle.
    /// </summary>
    private FastDownload active;
    private bool busy;

    internal DownloadWindow() {
        Text = "小胡同学浏览器 · 下载并安装";
        ClientSize = new Size(610, 350);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Microsoft YaHei UI", 10);
        BackColor = Color.White;
        // The extracted icon is disposed by the using block, so a clone is assigned to the form.
        using (var icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)) if (icon != null) Icon = (Icon)icon.Clone();
        var title = new Label { Text = "安装或更新小胡同学浏览器", Bounds = new Rectangle(25, 22, 560, 35), Font = new Font(Font.FontFamily, 17, FontStyle.Bold), ForeColor = Color.FromArgb(46, 58, 112) };
        var note = new Label { Text = "自动下载、校验并安装。已有账号和空间资料会保留。", Bounds = new Rectangle(25, 66, 560, 28) };
        var dirLabel = new Label { Text = "安装位置", Bounds = new Rectangle(25, 105, 560, 27) };
        directory.Bounds = new Rectangle(25, 137, 438, 30);
        directory.Text = Program.InstallDirectory();
        browse.Text = "选择目录"; browse.Bounds = new Rectangle(475, 135, 110, 33);
        browse.Click += delegate {
            using (var folder = new FolderBrowserDialog { Description = "选择浏览器安装位置", SelectedPath = directory.Text })
                if (folder.ShowDialog(this) == DialogResult.OK) directory.Text = folder.SelectedPath;
        };
        progress.Bounds = new Rectangle(25, 189, 560, 20); progress.Maximum = 1000;
        // The size is shown in decimal megabytes; 220853248 bytes gives "约 221 MB".
        progressText.Text = "完整安装包 · 约 " + Math.Round(EmbeddedRelease.Bytes / 1e6) + " MB";
        progressText.Bounds = new Rectangle(25, 216, 560, 24);
        state.Text = "点击后自动完成下载和安装。"; state.Bounds = new Rectangle(25, 245, 560, 45);
        download.Text = "安装或更新"; download.Bounds = new Rectangle(370, 301, 215, 35);
        download.BackColor = Color.FromArgb(93, 105, 235); download.ForeColor = Color.White;
        cancel.Text = "暂停"; cancel.Bounds = new Rectangle(245, 301, 110, 35); cancel.Enabled = false;
        // Only requests cancellation; the awaiting click handler notices and restores the buttons.
        cancel.Click += delegate { if (active != null) { state.Text = "正在暂停，下载进度会保留…"; active.Cancel(); } };
        download.Click += async delegate {
            if (busy) return;
            string selected;
            // GetFullPath rejects malformed paths, and the rooted check rejects relative input
            // such as "browser", which GetFullPath alone would accept against the current
            // directory.
            try { selected = Path.GetFullPath(directory.Text); if (!Path.IsPathRooted(directory.Text)) throw new IOException("请选择完整的保存路径。"); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "保存目录无效", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            busy = true; download.Enabled = browse.Enabled = directory.Enabled = false; cancel.Enabled = true;
            // initial stays -1 until the first report, so bytes already on disk from an earlier
            // session are not counted toward speed.
            var timer = Stopwatch.StartNew(); long initial = -1;
            // Called from worker threads, so every control update is posted to the UI thread with
            // BeginInvoke.
            Action<long, long> report = delegate(long done, long total) {
                BeginInvoke(new Action(delegate {
                    // The first report sets the baseline and restarts the clock; resuming at 100
                    // MB, a later report of 150 MB after 10 s shows 5.00 MB/s.
                    if (initial < 0) { initial = done; timer.Restart(); }
                    // The bar runs from 0 to 1000 for one decimal of precision; 110 of 220 MB
                    // gives 500, and Math.Min caps rounding above 1000.
                    progress.Value = (int)Math.Min(1000, 1000.0 * done / total);
                    double seconds = timer.Elapsed.TotalSeconds, speed = seconds > 0 ? (done - initial) / 1e6 / seconds : 0;
                    progressText.Text = string.Format(CultureInfo.InvariantCulture, "{0:F1}%   {1:F1} / {2:F1} MB   {3:F2} MB/s", 100.0 * done / total, done / 1e6, total / 1e6, speed);
                    state.Text = done == total ? "下载已完成，正在合并并校验完整安装包…" : "正在下载；暂停或关闭后可重新打开本工具继续。";
                }));
            };
            try {
                var target = Program.Target();
                // Parts are kept in a folder beside the install folder, not inside it, so a retry
                // can resume from them.
                active = new FastDownload(target, Program.CacheDirectory(selected), report, null);
                string result = await Task.Run(() => active.Run());
                state.Text = "下载已校验，正在安装…";
                // Installing runs off the UI thread; it checks the file again before running it,
                // then starts the browser.
                await Task.Run(delegate { Program.Install(result, target, selected, true); });
                progress.Value = 1000; state.Text = "安装完成，浏览器已启动。"; download.Text = "重新检查";
            }
            catch (OperationCanceledException) { state.Text = "下载已暂停，进度已保留。点击继续即可续传。"; download.Text = "继续下载"; }
            catch (Exception ex) { state.Text = "安装未完成，下载进度已保留。"; download.Text = "重试下载并安装"; MessageBox.Show(this, ex.Message, "小胡同学浏览器", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            finally { active = null; busy = false; download.Enabled = browse.Enabled = directory.Enabled = true; cancel.Enabled = false; }
        };
        // Closing is refused while busy and cancellation is requested; the user closes again once
        // the finally block clears busy.
        FormClosing += delegate(object sender, FormClosingEventArgs args) { if (busy) { args.Cancel = true; if (active != null) active.Cancel(); state.Text = "正在暂停；进度保留后可以关闭窗口。"; } };
        Controls.AddRange(new Control[] { title, note, dirLabel, directory, browse, progress, progressText, state, download, cancel });
    }
}
internal static class Program {
    [DllImport("shell32.dll")] private static extern int SHGetKnownFolderPath(ref Guid id, uint flags, IntPtr token, out IntPtr result);
    /// <summary>
    /// Prefers a folder on D: or E: when that root exists; otherwise asks the shell for a known
    /// folder and falls back to UserProfile\Downloads if the call fails.
    /// </summary>
    internal static string Downloads() {
        foreach (string root in new string[] { "D:\\", "E:\\" })
            if (Directory.Exists(root)) return Path.Combine(root, "下载", "小胡同学浏览器");
        Guid folder = new Guid("374DE290-123F-4565-9164-39C4925E467B");
        IntPtr pointer;
        if (SHGetKnownFolderPath(ref folder, 0x4000, IntPtr.Zero, out pointer) != 0) return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // The shell allocates the returned string, so it is freed with FreeCoTaskMem after being
        // copied.
        try { return Marshal.PtrToStringUni(pointer); } finally { Marshal.FreeCoTaskMem(pointer); }
    }
    /// <summary>
    /// An earlier install on D: or E: is recognised by its resources\app\package.json and reused,
    /// so an update lands in the same place.
    /// </summary>
    internal static string InstallDirectory() {
        foreach (string root in new string[] {
            "D:\\小胡同学浏览器",
            "E:\\小胡同学浏览器"
        }) if (File.Exists(Path.Combine(root, "resources", "app", "package.json"))) return root;
        if (Directory.Exists("D:\\")) return "D:\\小胡同学浏览器";
        if (Directory.Exists("E:\\")) return "E:\\小胡同学浏览器";
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "小胡同学浏览器");
    }
    /// <summary>
    /// The trailing separator is trimmed so the parent is taken correctly: "D:\Apps\Browser\" gives
    /// "D:\Apps\.taldaria-install-downloads".
    /// </summary>
    internal static string CacheDirectory(string target) { return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar)), ".taldaria-install-downloads"); }
    internal static void Install(string file, DownloadTarget target, string directory, bool launch) {
        VerifyInstaller(file, target);
        // Trimming the trailing backslash keeps the closing quote of the argument from being read
        // as escaped by Windows argument parsing.
        directory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
        var installer = new ProcessStartInfo(file, "--install-only \"" + directory + "\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true, WorkingDirectory = Path.GetDirectoryName(file) };
        // ELECTRON_RUN_AS_NODE would make an Electron executable run as plain Node, so the child
        // does not inherit it.
        installer.EnvironmentVariables.Remove("ELECTRON_RUN_AS_NODE");
        installer.EnvironmentVariables.Remove("PSModulePath");
        using (var process = Process.Start(installer)) {
            // Both pipes are drained asynchronously before WaitForExit, so a child that fills one
            // pipe cannot block forever.
            Task<string> output = process.StandardOutput.ReadToEndAsync(), errors = process.StandardError.ReadToEndAsync();
            process.WaitForExit(); Task.WaitAll(output, errors);
            // A nonzero exit fails with the standard-error text, and any non-blank standard-error
            // output also fails, even when the exit code is 0.
            if (process.ExitCode != 0) throw new IOException("安装未完成：" + errors.Result);
            if (!string.IsNullOrWhiteSpace(errors.Result)) throw new IOException(errors.Result);
        }
        if (launch) {
            var browser = new ProcessStartInfo(Path.Combine(directory, "小胡同学浏览器.exe")) { UseShellExecute = false, WorkingDirectory = directory };
            browser.EnvironmentVariables.Remove("ELECTRON_RUN_AS_NODE");
            browser.EnvironmentVariables.Remove("PSModulePath");
            using (Process.Start(browser)) { }
        }
    }
    private static void VerifyInstaller(string file, DownloadTarget target) {
        // Length is compared first as a cheap check before hashing the whole file.
        if (new FileInfo(file).Length != target.Length) throw new IOException("安装包长度校验失败");
        using (var stream = File.OpenRead(file))
        using (var sha = new SHA256CryptoServiceProvider()) if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() != target.Sha256) throw new IOException("安装包哈希校验失败");
    }
    internal static DownloadTarget Target() {
        return new DownloadTarget(EmbeddedRelease.Url, EmbeddedRelease.FileName, EmbeddedRelease.Bytes, EmbeddedRelease.Sha256, false);
    }
    internal static void LaunchInstaller(string file, DownloadTarget target) {
        // Unlike Install, this also demands an .exe extension and runs the installer
        // interactively, without waiting for it.
        if (!string.Equals(Path.GetExtension(file), ".exe", StringComparison.OrdinalIgnoreCase) || new FileInfo(file).Length != target.Length) throw new IOException("完整安装包信息不符，未启动安装程序。");
        using (var stream = File.OpenRead(file))
        using (var sha = new SHA256CryptoServiceProvider()) {
            string digest = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            if (digest != target.Sha256) throw new IOException("完整安装包校验失败，未启动安装程序。");
        }
        var startInfo = new ProcessStartInfo(file) { WorkingDirectory = Path.GetDirectoryName(file), UseShellExecute = false };
        startInfo.EnvironmentVariables.Remove("ELECTRON_RUN_AS_NODE");
        using (Process installer = Process.Start(startInfo)) if (installer == null) throw new IOException("无法打开安装程序。完整安装包已保存在所选目录。");
    }
    [STAThread]
    internal static int Main(string[] args) {
        WindowsEnvironment.Normalize();
        // Forces TLS 1.2, and raises the per-host connection limit from the .NET Framework client
        // default of 2 so parallel part requests are not queued.
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        System.Net.ServicePointManager.DefaultConnectionLimit = 16;
        // No arguments opens the window; the console encoding and option parsing below apply only
        // to command-line runs.
        if (args.Length == 0) { Application.EnableVisualStyles(); Application.Run(new DownloadWindow()); return 0; }
        try { Console.OutputEncoding = new UTF8Encoding(false); } catch (IOException) { }
        try {
            string directory = null, installDirectory = null; bool keepOnly = false, launch = true;
            for (int i = 0; i < args.Length; i++) {
                // Options that need a value only match when one follows; otherwise the token falls
                // through to the usage error.
                if (args[i] == "--install-dir" && i + 1 < args.Length) installDirectory = args[++i];
                else if (args[i] == "--no-launch") launch = false;
                else if ((args[i] == "--directory" || args[i] == "--output") && i + 1 < args.Length) { if (args[i] == "--output") keepOnly = true; directory = args[++i]; }
                else if (args[i] == "--no-open") keepOnly = true;
                else if (args.Length == 1 && !args[i].StartsWith("-", StringComparison.Ordinal)) { directory = args[i]; keepOnly = true; }
                else throw new ArgumentException("用法：下载器 [--directory 保存目录] [--no-open]；--output 保存目录仅下载。");
            }
            // With --install-dir and no save folder, parts go beside the install folder, as in the
            // window.
            if (directory == null) directory = installDirectory != null ? CacheDirectory(installDirectory) : Downloads();
            var target = Target(); Console.WriteLine("小胡同学浏览器 · 并行断点下载");
            Console.WriteLine("安装包保存目录：" + Path.GetFullPath(directory));
            // The console reports in MiB (1048576 bytes), while the window uses decimal MB.
            var download = new FastDownload(target, directory, delegate(long done, long total) { Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:F1}%   {1:F1} / {2:F1} MiB", 100.0 * done / total, done / 1048576.0, total / 1048576.0)); }, null);
            // Setting e.Cancel keeps the process alive after Ctrl+C so the download can stop and
            // keep its progress; this then exits with 130.
            Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e) { e.Cancel = true; download.Cancel(); };
            string result = download.Run(); Console.WriteLine("已下载并通过 SHA-256 校验：" + result);
            // --install-dir installs silently; otherwise the installer is started only when
            // keepOnly is false, else the verified file is just kept.
            if (installDirectory != null) Install(result, target, installDirectory, launch);
            else if (!keepOnly) LaunchInstaller(result, target);
            return 0;
        } catch (OperationCanceledException) { Console.Error.WriteLine("下载已暂停，重新运行可继续。"); return 130; }
        catch (Exception ex) { Console.Error.WriteLine("下载未完成：" + ex.Message); return 1; }
    }
}
internal static class WindowsEnvironment {
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetEnvironmentStringsW();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool FreeEnvironmentStringsW(IntPtr value);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool SetEnvironmentStringsW(string value);
    /// <summary>
    /// Reads the environment block, keeps one entry per name compared case-insensitively with the
    /// last value winning, and writes the entries back sorted.
    /// </summary>
    internal static void Normalize() {
        IntPtr block = GetEnvironmentStringsW();
        if (block == IntPtr.Zero) throw new Win32Exception();
        var values = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try {
            IntPtr cursor = block;
            while (true) {
                string entry = Marshal.PtrToStringUni(cursor);
                if (string.IsNullOrEmpty(entry)) break;
                // Names beginning with '=' are searched for the separator from index 1, so the
                // leading '=' stays part of the name.
                int equals = entry.IndexOf('=', entry[0] == '=' ? 1 : 0);
                // Entries with no '=' after the name are dropped.
                if (equals > 0) {
                    string name = entry.Substring(0, equals);
                    values[name] = entry.Substring(equals + 1);
                }
                // Steps past the string and its terminator in UTF-16 units of 2 bytes; the block
                // ends at an empty string.
                cursor = IntPtr.Add(cursor, (entry.Length + 1) * 2);
            }
        }
        finally { FreeEnvironmentStringsW(block); }
        var lines = new List<string>();
        foreach (var pair in values) lines.Add(pair.Key + "=" + pair.Value);
        // Entries are joined with nulls, and the block ends with a double null.
        string next = string.Join("\0", lines.ToArray()) + "\0\0";
        if (!SetEnvironmentStringsW(next)) throw new Win32Exception(Marshal.GetLastWin32Error());
    }
}
/// <summary>
/// The download address, file name, expected byte length and SHA-256 that Target packs into the
/// DownloadTarget used for the download and both checks.
/// </summary>
internal static class EmbeddedRelease {
    internal const string Url = "https://downloads.example/downloads/taldaria-browser-v0.3.114-r98-setup.exe";
    internal const string FileName = "taldaria-browser-v0.3.114-r98-setup.exe";
    internal const long Bytes = 220853248L;
    internal const string Sha256 = "9beb79366bceabb334049ff6fa7f35dccb9552bd33a48060c5826f67b3a42c26";
}
