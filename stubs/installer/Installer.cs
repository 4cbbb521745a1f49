/*
 * Stand-in for the browser installer that Program.Install and Program.LaunchInstaller run, and for
 * the browser it installs. With --install-only DIR it installs for real: DIR/resources/app/package.json,
 * which Program.InstallDirectory looks for, and itself as DIR/小胡同学浏览器.exe; when it cannot, it
 * writes the reason to standard error and exits with 1. Every start, as installer or as browser,
 * appends its arguments as a line to NAME.starts.txt beside the started file NAME.
 */
using System;
using System.IO;

internal static class Installer {
    private static int Main(string[] args) {
        string self = typeof(Installer).Assembly.Location;
        File.AppendAllText(self + ".starts.txt", string.Join(" ", args) + Environment.NewLine);
        if (args.Length != 2 || args[0] != "--install-only") return 0;
        try {
            string app = Path.Combine(args[1], "resources", "app");
            Directory.CreateDirectory(app);
            File.WriteAllText(Path.Combine(app, "package.json"), "{ \"name\": \"taldaria-browser\", \"version\": \"0.3.114\" }\n");
            File.Copy(self, Path.Combine(args[1], "小胡同学浏览器.exe"), true);
            return 0;
        }
        catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
    }
}
