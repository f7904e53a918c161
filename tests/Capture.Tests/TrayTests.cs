/*
 * Builds a real CaptureHost in the test process and drives it through its tray menu items, found
 * by Drive.Item from the start of their text. It checks hotkey registration and fallback, the
 * language switch, pinned windows, shortcut changes and the Windows Run value. A second Hotkeys
 * instance competes for the same keys to show which ones the host holds. xUnit creates a new
 * instance for each test and disposes it afterwards, so Dispose closes any forms a test leaves
 * open. Tests that write settings restore them in finally blocks.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

/// <summary>A real CaptureHost, driven through its menu, as the tray program joins it.</summary>
public class TrayTests : IDisposable
{
    public void Dispose() { Drive.CloseForms(); }

    [Fact]
    public void TrayStartsWithItsShortcutsAndExitReleasesThem()
    {
        NotifyIcon tray;
        using (var host = new CaptureHost())
        {
            tray = Drive.Get<NotifyIcon>(host, "tray");
            Assert.Equal("Select a region  (F1)", Drive.Item(host, "Select a region").Text);
            Assert.Equal("Pin clipboard or last capture  (F3)", Drive.Item(host, "Pin clipboard").Text);
            // The License item carries the trial status text in parentheses.
            Assert.Equal("License / Activate…  (7-day trial · 7 days left)", Drive.Item(host, "License").Text);
            // Application.Run ends on ThreadExit; Main's using then disposes the host.
            bool exited = false;
            host.ThreadExit += delegate { exited = true; };
            // Clicking Exit must raise ThreadExit during the click itself.
            Drive.Item(host, "Exit Capture").PerformClick();
            Assert.True(exited);
        }
        // Leaving the using block must have hidden the tray icon and freed F1 and F3, which is why
        // the next Hotkeys can take them.
        Assert.False(tray.Visible);
        using (var other = new Hotkeys(delegate { }))
        {
            // With F1 and F3 held elsewhere, a new host has to fall back to its Ctrl+Alt forms.
            Assert.True(other.Register(1, Keys.F1));
            Assert.True(other.Register(2, Keys.F3));
            // A refused F1 falls back to Ctrl+Alt+F1.
            using (var host = new CaptureHost())
            {
                Assert.Equal("Select a region  (Ctrl+Alt+F1)", Drive.Item(host, "Select a region").Text);
                Assert.Equal("Pin clipboard or last capture  (Ctrl+Alt+F3)", Drive.Item(host, "Pin clipboard").Text);
            }
        }
    }

    [Fact]
    public void LanguageMenuSwitchesAndPersists()
    {
        try
        {
            using (var host = new CaptureHost())
            {
                var languages = (ToolStripMenuItem)Drive.Item(host, "Language");
                Assert.Equal(new[] { "English", "Deutsch" }, languages.DropDownItems.Cast<ToolStripItem>().Select(item => item.Text));
                // Index 1 is Deutsch in the order asserted above. Selecting it relabels the whole
                // menu at once and checks that entry.
                languages.DropDownItems[1].PerformClick();
                Assert.True(((ToolStripMenuItem)languages.DropDownItems[1]).Checked);
                Assert.Equal("Bereich auswählen  (F1)", Drive.Item(host, "Bereich").Text);
                Assert.NotNull(Drive.Item(host, "Capture beenden"));
            }
            // A restart reads the choice back from the registry.
            typeof(UiLanguage).GetField("selected", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, -1);
            using (var host = new CaptureHost())
                Assert.Equal("Sprache", Drive.Item(host, "Sprache").Text);
        }
        finally { UiLanguage.Select(0); }
    }

    [Fact]
    public void PinLastCaptureAndHotkeyPinOpenThePinnedWindow()
    {
        // Leaves text rather than an image on the clipboard, so pinning falls back to the last
        // capture.
        Drive.ClipboardText();
        using (var host = new CaptureHost())
        {
            // Remember is private and is called by reflection to store a 200×100 lime image as the
            // last capture.
            Drive.Call(host, "Remember", Drive.Filled(200, 100, Color.Lime));
            Drive.Item(host, "Pin last capture").PerformClick();
            Pinned pin = Drive.OpenPin();
            Assert.Equal(new Size(200, 100), pin.ClientSize);
            Point at = pin.Location;
            // One wheel notch (delta 120) at client point (50,50) is expected to scale the pin
            // 1.25 times, to 250×125, and to move it 12 up and left. That matches keeping the
            // point under the cursor fixed: 50 × 0.25 = 12.5, which becomes 12.
            Drive.Call(pin, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 50, 50, 120));
            Assert.Equal(new Rectangle(at.X - 12, at.Y - 12, 250, 125), pin.Bounds);
            // Ctrl+C copies the image at its own 200×100 size, not the zoomed size.
            Assert.True(Drive.Key(pin, Keys.Control | Keys.C));
            using (Image copied = Clipboard.GetImage())
            {
                Assert.Equal(new Size(200, 100), copied.Size);
                Assert.Equal(Color.Lime.ToArgb(), ((Bitmap)copied).GetPixel(10, 10).ToArgb());
            }
            // Escape must close and dispose the pin.
            Assert.True(Drive.Key(pin, Keys.Escape));
            Assert.True(pin.IsDisposed);

            // Hotkey id 2 (Pin): the clipboard holds no image, so the last capture is pinned.
            Drive.ClipboardText();
            // 0x0312 is the Windows hotkey message, and wParam carries the hotkey id. It is fed to
            // the Hotkeys window directly, with no real key press.
            Message hotkey = Message.Create(IntPtr.Zero, 0x0312, new IntPtr(2), IntPtr.Zero);
            Drive.Call(Drive.Get<Hotkeys>(host, "hotkeys"), "WndProc", hotkey);
            Assert.Equal(new Size(200, 100), Drive.OpenPin().ClientSize);
        }
    }

    [Fact]
    public void PinClipboardPinsTheClipboardImageFirst()
    {
        using (var host = new CaptureHost())
        {
            Drive.Call(host, "Remember", Drive.Filled(200, 100, Color.Lime));
            // copy is true, so the clipboard keeps its own copy after the bitmap is disposed,
            // retrying 5 times 100 ms apart.
            using (Bitmap copied = Drive.Filled(30, 20, Color.Blue)) Clipboard.SetDataObject(copied, true, 5, 100);
            Drive.Item(host, "Pin clipboard").PerformClick();
            Pinned pin = Drive.OpenPin();
            Assert.Equal(new Size(30, 20), pin.ClientSize);
            pin.Close();
            Drive.ClipboardText();
            Drive.Item(host, "Pin clipboard").PerformClick();
            // With text on the clipboard, Pin clipboard falls back to the last capture.
            Assert.Equal(new Size(200, 100), Drive.OpenPin().ClientSize);
        }
    }

    [Fact]
    public void ShortcutsAnswerKeyPressesApplySaveAndRefuseATakenKey()
    {
        try
        {
            using (var host = new CaptureHost())
            using (var other = new Hotkeys(delegate { }))
            {
                Assert.True(PressOpensOverlay("F1"));
                var changed = new Shortcuts();
                changed[Command.Snip] = Keys.F2;
                // ApplyShortcuts returns null on success and an error message otherwise.
                Assert.Null(Drive.Call(host, "ApplyShortcuts", changed));
                Assert.False(PressOpensOverlay("F1"));
                Assert.True(PressOpensOverlay("F2"));
                Assert.Equal(Keys.F2, Shortcuts.Load()[Command.Snip]);
                // F2 is now held by the host, while F1 has been released.
                Assert.False(other.Register(1, Keys.F2));
                Assert.True(other.Register(3, Keys.F1));

                Assert.True(other.Register(4, Keys.F4));
                var taken = new Shortcuts();
                taken[Command.Snip] = Keys.F4;
                // F4 is held by other, so applying fails with this message and the saved shortcut
                // stays F2.
                Assert.Equal("F4 is unavailable in Windows.", Drive.Call(host, "ApplyShortcuts", taken));
                Assert.Equal(Keys.F2, Shortcuts.Load()[Command.Snip]);
                // The failed apply leaves the host's F2 registration in place.
                Assert.False(other.Register(5, Keys.F2));
                // Hotkeys.Dispose releases only ids 1 and 2.
                other.Unregister(3);
                other.Unregister(4);
            }
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Capture"))
            {
                // This list repeats 46. The test expects Load to give DeleteAlternate Keys.Back
                // rather than the repeated value.
                key.SetValue("Shortcuts", "113,114,131139,13,131155,131162,131161,46,46,27");
                Assert.Equal(Keys.Back, Shortcuts.Load()[Command.DeleteAlternate]);
                // The second entry is not a number, and Pin is expected to come back as F3.
                key.SetValue("Shortcuts", "113,x,131139,13,131155,131162,131161,46,8,27");
                Assert.Equal(Keys.F3, Shortcuts.Load()[Command.Pin]);
            }
        }
        finally
        {
            // Deletes the saved list even when an assertion fails, so later tests start from the
            // defaults.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Capture")) key.DeleteValue("Shortcuts", false);
        }
    }

    /// <summary>
    /// Presses a key on the display and runs this thread's message loop for up to 3 seconds;
    /// true when the overlay opened. Snip shows it modally, so a timer inside that loop closes it.
    /// </summary>
    static bool PressOpensOverlay(string key)
    {
        bool opened = false;
        // A Windows Forms timer ticks inside whatever message loop runs on this thread, including
        // Snip's modal loop. That is how the overlay can be seen and closed without this method
        // ever getting control back.
        using (var timer = new Timer { Interval = 50 })
        {
            timer.Tick += delegate
            {
                Selection overlay = Application.OpenForms.OfType<Selection>().FirstOrDefault();
                // Setting DialogResult on a modal form ends its ShowDialog, which returns control
                // to Snip.
                if (overlay != null) { opened = true; overlay.DialogResult = DialogResult.Cancel; }
            };
            timer.Start();
            // xdotool sends a real key press, so the key has to go through the host's registered
            // hotkey.
            Drive.Tool("xdotool", "key " + key);
            // DoEvents pumps messages until the overlay is seen or 3 s pass, and false means the
            // key did not open it.
            for (DateTime until = DateTime.Now.AddSeconds(3); !opened && DateTime.Now < until; System.Threading.Thread.Sleep(10)) Application.DoEvents();
        }
        return opened;
    }

    [Fact]
    public void StartWithWindowsWritesAndRemovesTheRunValue()
    {
        using (var host = new CaptureHost())
        {
            var startup = (ToolStripMenuItem)Drive.Item(host, "Start with Windows");
            startup.PerformClick();
            using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal("\"" + Application.ExecutablePath + "\" /startup", run.GetValue("CaptureDesktop"));
            Assert.True(startup.Checked);
            // A second click must delete the value again, not just clear the check mark.
            startup.PerformClick();
            using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Null(run.GetValue("CaptureDesktop"));
        }
    }
}
