/*
 * Runs the built Capture.exe and CaptureSetup.exe as child processes through Drive.Run and
 * Drive.Start, which give back the exit code (Item1) and the output (Item2). Optionally each runs
 * under a throwaway home folder from Drive.NewHome. The installer test checks files, a shortcut
 * and the uninstall registry entry under that home. Then it waits for the uninstaller's delayed
 * removal. The single-instance test holds one Capture open and checks that a second start and the
 * installer both back off while it runs.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

/// <summary>Capture.exe and CaptureSetup.exe run as processes through the Windows stand-in.</summary>
public class ProgramTests
{
    [Fact]
    public void SelfTestPasses()
    {
        // /test runs Capture's built-in self test and must exit with 0.
        Assert.Equal(0, Drive.Run("Capture/bin/Capture.exe", "/test").Item1);
    }

    [Fact]
    public void TestOnlinePrintsTheDeviceAndRefusesAnUnsignedCode()
    {
        var device = Drive.Run("Capture/bin/Capture.exe", "/test-online device");
        Assert.Equal(0, device.Item1);
        // The device id is printed as exactly 20 uppercase hex characters, the same form the
        // license tests sign.
        Assert.Matches(new Regex("^[0-9A-F]{20}$"), device.Item2.Trim());
        string code = Path.GetTempFileName();
        // Writes a base64 code that no seller key produced, and Capture must refuse it with exit
        // code 1.
        File.WriteAllText(code, "c2lnbmVkIGJ5IG5vYm9keQ==");
        Assert.Equal(1, Drive.Run("Capture/bin/Capture.exe", "/test-online \"" + code + "\"").Item1);
    }

    [Fact]
    public void InstallerInstallsAndUninstalls()
    {
        string home = Drive.NewHome();
        string folder = Path.Combine(home, ".local/share/Programs/Capture");
        string shortcut = Path.Combine(home, ".config/Microsoft/Windows/Start Menu/Programs/Capture.lnk");
        // The Mono registry keeps each key as a values.xml file under the home folder, so the
        // uninstall entry can be checked as a file.
        string uninstallKey = Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/capture/values.xml");
        // /verify must pass before anything is installed.
        Assert.Equal(0, Drive.Run("CaptureSetup/bin/CaptureSetup.exe", "/verify", home).Item1);

        Assert.Equal(0, Drive.Run("CaptureSetup/bin/CaptureSetup.exe", "/quiet", home).Item1);
        // The installed Capture.exe must be byte for byte the build output.
        Assert.Equal(File.ReadAllBytes(Path.Combine(Drive.Root, "Capture/bin/Capture.exe")), File.ReadAllBytes(Path.Combine(folder, "Capture.exe")));
        Assert.True(File.Exists(Path.Combine(folder, "UninstallCapture.exe")));
        // The shortcut's first line holds the installed program's path, which is what is checked
        // here.
        Assert.Equal(Path.Combine(folder, "Capture.exe"), File.ReadLines(shortcut).First());
        Assert.Contains("1.4.9", File.ReadAllText(uninstallKey));

        // The uninstaller is started from inside the folder it removes, which is why removal
        // finishes later.
        Assert.Equal(0, Drive.Run(Path.Combine(folder, "UninstallCapture.exe"), "/uninstall /quiet", home).Item1);
        // The removal copy waits for the uninstaller to end, then deletes; PowerShell then deletes the copy.
        for (int wait = 0; wait < 100 && (Directory.Exists(folder) || Directory.GetFiles(Path.GetTempPath(), "Capture-remove-*").Length > 0); wait++) Thread.Sleep(200);
        Assert.False(Directory.Exists(folder));
        Assert.False(File.Exists(shortcut));
        Assert.False(File.Exists(uninstallKey));
        Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "Capture-remove-*"));
    }

    [Fact]
    public void RunningCaptureTurnsAwayASecondStartAndTheInstaller()
    {
        string home = Drive.NewHome();
        string installed = Path.Combine(home, ".local/share/Programs/Capture/Capture.exe");
        Process capture = Drive.Start("Capture/bin/Capture.exe", "", home), second = null;
        try
        {
            // The stand-in keeps Capture's named mutex as a lock file that the running Capture holds.
            string mutex = Path.Combine(home, ".windows-host/mutex/Local_Capture.Desktop");
            // flock -n exits with 3 only while another process holds the lock, so this waits up to
            // 150 × 200 ms = 30 s until the first Capture owns its mutex.
            for (int wait = 0; wait < 150 && Drive.Tool("flock", "-n -E 3 \"" + mutex + "\" true") != 3; wait++) Thread.Sleep(200);
            // A second start while one instance runs must end by itself within 30 s and report
            // success.
            second = Drive.Start("Capture/bin/Capture.exe", "/startup", home);
            Assert.True(second.WaitForExit(30000));
            Assert.Equal(0, second.ExitCode);
            // While Capture runs, the installer must refuse with exit code 1 and copy nothing.
            Assert.Equal(1, Drive.Run("CaptureSetup/bin/CaptureSetup.exe", "/quiet", home).Item1);
            Assert.False(File.Exists(installed));
        }
        finally
        {
            // Kills whichever instance is still running, so the later install is not refused and
            // no process outlives the test.
            foreach (Process running in new[] { capture, second })
                if (running != null && !running.HasExited) { running.Kill(); running.WaitForExit(); }
        }
        // Once Capture has ended, the same quiet install succeeds.
        Assert.Equal(0, Drive.Run("CaptureSetup/bin/CaptureSetup.exe", "/quiet", home).Item1);
        Assert.True(File.Exists(installed));
    }
}
