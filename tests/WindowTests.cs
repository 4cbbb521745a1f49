/*
 * Drives DownloadWindow through its buttons on one shared STA thread that runs a Windows Forms
 * message loop. Show posts the window's creation to that thread through the control Ui, runs the
 * test's steps once the window is shown, then closes it and rethrows any failure on the test
 * thread. A click that opens a modal dialog does not return until the dialog closes. So OnDialog
 * starts a timer beforehand that finds and handles the dialog from inside that modal loop. Until
 * polls for changes that arrive later, such as a paused download.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public sealed class WindowTests : IDisposable {
    private readonly string directory = Path.Combine(Path.GetTempPath(), "window-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Carries an exception from the UI thread to the test thread for both Show and OnDialog; Show
    /// clears it before each window.
    /// </summary>
    private static ExceptionDispatchInfo failure;

    /// <summary>One thread runs the message loop for every window, as a Windows Forms program has one UI thread.</summary>
    private static readonly Control Ui = StartUi();

    private static Control StartUi() {
        var ready = new TaskCompletionSource<Control>();
        var thread = new Thread(() => {
            // The control is created on the new thread, so BeginInvoke on it runs delegates there.
            // Application.Run with no form keeps the loop going.
            var control = new Control();
            control.CreateControl();
            ready.SetResult(control);
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return ready.Task.Result;
    }

    /// <summary>Shows the window on the UI thread and runs the steps there once it is shown.</summary>
    private static void Show(Func<DownloadWindow, Task> steps) {
        failure = null;
        var done = new TaskCompletionSource<bool>();
        Ui.BeginInvoke(new Action(() => {
            var window = new DownloadWindow();
            window.Shown += async delegate {
                try { await steps(window); } catch (Exception ex) { failure = ExceptionDispatchInfo.Capture(ex); }
                window.Close();
                done.SetResult(true);
            };
            window.Show();
        }));
        // Waits up to 60 seconds. ExceptionDispatchInfo rethrows the failure with its original
        // stack trace.
        Assert.True(done.Task.Wait(60000));
        if (failure != null) failure.Throw();
    }

    private static T Find<T>(Control parent, Func<T, bool> match) where T : Control {
        // Searches the direct children first and only then each child's subtree, so a shallower
        // match wins.
        return parent.Controls.OfType<T>().FirstOrDefault(match) ?? parent.Controls.Cast<Control>().Select(child => Find(child, match)).FirstOrDefault(found => found != null);
    }

    private static Button Button(Control window, string text) { return Find<Button>(window, button => button.Text == text); }

    private static TextBox Folder(Control window) { return Find<TextBox>(window, box => true); }

    /// <summary>Acts on the next modal dialog as soon as it opens, while the window waits for it.</summary>
    private static void OnDialog(Action<Form> act) {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += delegate {
            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal);
            if (dialog == null) return;
            timer.Dispose();
            // The timer is disposed first, so it acts on one dialog only. If the action fails,
            // closing the dialog lets the blocked click return.
            try { act(dialog); } catch (Exception ex) { failure = ExceptionDispatchInfo.Capture(ex); dialog.Close(); }
        };
        timer.Start();
    }

    private static async Task Until(Func<bool> condition) {
        // Checks up to 400 times, 25 ms apart (about ten seconds), before the final assert.
        for (int i = 0; i < 400 && !condition(); i++) await Task.Delay(25);
        Assert.True(condition());
    }

    [Fact]
    public void OpensWithTheInstallFolderAndThePackageSize() {
        Show(async window => {
            Assert.Equal(Program.InstallDirectory(), Folder(window).Text);
            Assert.NotNull(Find<Label>(window, label => label.Text == "完整安装包 · 约 221 MB"));
            await Task.Yield();
        });
    }

    [Fact]
    public void ChosenFolderFillsTheBox() {
        string chosen = Path.Combine(directory, "apps");
        Directory.CreateDirectory(Path.Combine(chosen, "browser"));
        Show(async window => {
            // The box starts at a subfolder of the chosen folder. The test expects the dialog's
            // choice to replace it with the folder picked.
            Folder(window).Text = Path.Combine(chosen, "browser");
            // Mono's dialog shows the file system as the first folder under My Computer; the user walks
            // down from there to the chosen folder.
            OnDialog(dialog => {
                var tree = Find<TreeView>(dialog, t => true);
                TreeNode node = tree.Nodes[0].Nodes.Cast<TreeNode>().First(child => child.Text == "My Computer");
                node.Expand();
                node = node.Nodes[0];
                // Walks the path one '/'-separated name at a time, expanding each node before
                // searching its children.
                foreach (string name in chosen.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)) { node.Expand(); node = node.Nodes.Cast<TreeNode>().First(child => child.Text == name); }
                tree.SelectedNode = node;
                ((Button)dialog.AcceptButton).PerformClick();
            });
            Button(window, "选择目录").PerformClick();
            Assert.Equal(chosen, Folder(window).Text);
            await Task.Yield();
        });
    }

    [Fact]
    public void InstallRunsAndPauseKeepsTheProgress() {
        Show(async window => {
            Folder(window).Text = Path.Combine(directory, "browser");
            Button(window, "安装或更新").PerformClick();
            // Pause is clicked right after the install starts; the resume button appears once the
            // pause takes effect.
            Button(window, "暂停").PerformClick();
            await Until(() => Button(window, "继续下载") != null);
            Assert.NotNull(Find<Label>(window, label => label.Text == "下载已暂停，进度已保留。点击继续即可续传。"));
        });
    }

    [Fact]
    public void RelativeFolderIsRefused() {
        Show(async window => {
            Folder(window).Text = "browser";
            string caption = null;
            OnDialog(dialog => { caption = dialog.Text; dialog.Close(); });
            Button(window, "安装或更新").PerformClick();
            // PerformClick returned only after the dialog closed, so caption is already set.
            Assert.Equal("保存目录无效", caption);
            Assert.False(Button(window, "暂停").Enabled);
            await Task.Yield();
        });
    }

    [Fact]
    public void ClosingWhileDownloadingIsRefusedAndPauses() {
        Show(async window => {
            Folder(window).Text = Path.Combine(directory, "browser");
            Button(window, "安装或更新").PerformClick();
            window.Close();
            // Closing during a download leaves the window visible and pauses the download, which
            // the resume button shows.
            Assert.True(window.Visible);
            await Until(() => Button(window, "继续下载") != null);
        });
    }

    [Fact]
    public void FailedDownloadShowsTheErrorAndOffersARetry() {
        string install = Path.Combine(directory, "browser");
        // The constructor creates no folder, so it is made here. Its cache path is then taken by a
        // file, which makes the download fail.
        Directory.CreateDirectory(directory);
        File.WriteAllText(Program.CacheDirectory(install), "");
        Show(async window => {
            Folder(window).Text = install;
            string caption = null;
            OnDialog(dialog => { caption = dialog.Text; dialog.Close(); });
            Button(window, "安装或更新").PerformClick();
            await Until(() => caption != null && Button(window, "重试下载并安装") != null && Button(window, "重试下载并安装").Enabled);
            Assert.Equal("小胡同学浏览器", caption);
        });
    }

    public void Dispose() { if (Directory.Exists(directory)) Directory.Delete(directory, true); }
}
