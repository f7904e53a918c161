/*
 * Installs, verifies or removes a per-user copy of the program that is carried inside this
 * executable as a manifest resource. Main picks the mode from the first argument: "/verify" checks
 * the embedded payload, "/uninstall" hands work to a temporary copy started with "/remove",
 * "/remove" deletes files and registry entries, and anything else installs. "/quiet" suppresses
 * every dialog. Install and uninstall call EnsureClosed first, and any exception becomes exit code
 * 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Setup {
    private const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Capture";
    private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Capture");
    private static readonly string ProgramPath = Path.Combine(Folder, "Capture.exe");
    private static readonly string Uninstaller = Path.Combine(Folder, "UninstallCapture.exe");
    private static readonly string Shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Capture.lnk");

    [STAThread]
    private static int Main(string[] args) {
        Application.EnableVisualStyles();
        var action = args.Length > 0 ? args[0] : "";
        // The switch is found at any position, so "/remove 1234 /quiet" still counts as quiet.
        bool quiet = Array.IndexOf(args, "/quiet") >= 0;
        try {
            if (action == "/verify") {
                using (var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("Capture.exe"))
                    return payload != null && payload.ReadByte() == 'M' && payload.ReadByte() == 'Z' ? 0 : 1;
            }
            if (action == "/remove") {
                Process parent;
                try {
                    // If the process already exited, GetProcessById throws ArgumentException,
                    // treated as nothing to wait for. A missing or non-numeric id falls to the
                    // outer handler and returns 1.
                    parent = Process.GetProcessById(int.Parse(args[1]));
                } catch (ArgumentException) { parent = null; }
                using (parent)
                    if (parent != null) parent.WaitForExit();
                EnsureClosed();
                // File.Delete and DeleteSubKeyTree with false do not fail on missing items, so a
                // repeated removal still succeeds.
                File.Delete(Shortcut);
                File.Delete(ProgramPath);
                File.Delete(Uninstaller);
                Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false);
                using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                    if (run != null) run.DeleteValue("CaptureDesktop", false);
                // The folder is removed only when empty, so any other files left in it survive.
                if (Directory.Exists(Folder) && Directory.GetFileSystemEntries(Folder).Length == 0) Directory.Delete(Folder);
                if (!quiet) MessageBox.Show("Capture was removed.", "Capture");
                return 0;
            }

            bool uninstalling = action == "/uninstall";
            if (!quiet && MessageBox.Show(uninstalling ? "Remove Capture from this computer?" : "Install Capture for your Windows account?", "Capture", MessageBoxButtons.OKCancel) != DialogResult.OK)
                return 0;
            EnsureClosed();
            if (uninstalling) {
                // The uninstaller lives in Folder, so removal runs from a uniquely named temporary
                // copy instead; this process's id lets the copy wait for it to exit.
                var remover = Path.Combine(Path.GetTempPath(), "Capture-remove-" + Guid.NewGuid().ToString("N") + ".exe");
                File.Copy(Application.ExecutablePath, remover);
                using (var removal = Process.Start(remover, "/remove " + Process.GetCurrentProcess().Id + (quiet ? " /quiet" : ""))) {
                    // A hidden PowerShell waits for the copy to finish, then deletes it; single
                    // quotes are doubled to escape the path inside a PowerShell literal.
                    var start = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -WindowStyle Hidden -Command \"Wait-Process -Id " + removal.Id + " -ErrorAction SilentlyContinue; Remove-Item -LiteralPath '" + remover.Replace("'", "''") + "' -ErrorAction SilentlyContinue\"");
                    start.UseShellExecute = false; start.CreateNoWindow = true;
                    using (var _ = Process.Start(start)) {}
                }
                return 0;
            }

            Install();
            if (!quiet && MessageBox.Show("Capture is installed. Open it now?", "Capture", MessageBoxButtons.YesNo) == DialogResult.Yes)
                Process.Start(ProgramPath);
            return 0;
        } catch (Exception ex) {
            if (!quiet) MessageBox.Show(ex.Message, "Capture", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static void EnsureClosed() {
        Mutex mutex;
        // The running program holds this named mutex, so opening it means an instance is active;
        // the message is shown by Main's catch.
        if (!Mutex.TryOpenExisting(@"Local\Capture.Desktop", out mutex)) return;
        mutex.Dispose();
        throw new InvalidOperationException("Exit Capture from the notification area and try again.");
    }

    private static void Install() {
        Directory.CreateDirectory(Folder);
        using (var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("Capture.exe"))
        using (var output = File.Create(ProgramPath)) payload.CopyTo(output);
        // When run as the installed uninstaller, copying the file onto itself would fail, so the
        // copy is skipped.
        if (!string.Equals(Application.ExecutablePath, Uninstaller, StringComparison.OrdinalIgnoreCase))
            File.Copy(Application.ExecutablePath, Uninstaller, true);

        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        dynamic link = shell.CreateShortcut(Shortcut);
        link.TargetPath = ProgramPath; link.WorkingDirectory = Folder;
        link.Description = "Capture screenshots and pin images"; link.Save();

        // These per-user entries list the program among installed applications; UninstallString
        // reruns this setup with "/uninstall".
        using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath)) {
            key.SetValue("DisplayName", "Capture"); key.SetValue("DisplayVersion", "1.4.9");
            key.SetValue("DisplayIcon", ProgramPath); key.SetValue("InstallLocation", Folder);
            key.SetValue("UninstallString", "\"" + Uninstaller + "\" /uninstall");
            key.SetValue("NoModify", 1); key.SetValue("NoRepair", 1);
        }
    }
}
