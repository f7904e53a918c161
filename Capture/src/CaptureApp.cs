/*
 * Runs a tray-resident screen capture program. Main handles the self-test and license-check
 * switches, enforces a single instance with a named mutex, then runs CaptureHost as the
 * message-loop context. CaptureHost owns the tray icon, its menu, the global hotkeys and the
 * license check; hotkey id 1, the tray double-click and the menu lead to Snip, which snapshots the
 * whole virtual screen, lets Selection pick a region and hands the result to an Editor, whose
 * output returns through PinEdited. Captures are kept as a single last image and in a bounded
 * history list passed to later selections. The selecting and showingDialog flags keep snips,
 * pastes and dialogs from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// The first two members double as hotkey ids: CaptureHost registers Command index + 1, so Snip is
/// id 1 and Pin is id 2, and reordering the enum changes which shortcuts become global hotkeys.
/// </summary>
enum Command { Snip, Pin, Copy, QuickCopy, Save, Undo, Redo, Delete, DeleteAlternate, Close }

static class CaptureApp
{
    public const string Version = "1.4.9";
    [DllImport("user32.dll", SetLastError = true)]
    static extern bool SetProcessDpiAwarenessContext(IntPtr context);
    [STAThread]
    static void Main(string[] args)
    {
        // /test runs the built-in checks and sets the exit code to the first failing check's code,
        // or 0 when all pass.
        if (args.Length == 1 && args[0] == "/test")
        {
            Environment.ExitCode = Test();
            return;
        }
        // /test-online either prints the device identifier to standard output (argument "device")
        // or verifies the contents of the named file, exiting 0 on success and 1 otherwise.
        if (args.Length == 2 && args[0] == "/test-online")
        {
            Licensing check = new Licensing();
            Environment.ExitCode = args[1] == "device" ? WriteDevice(check.Device)
                : (check.Verify(File.ReadAllText(args[1])) ? 0 : 1);
            return;
        }
        // On systems whose user32 lacks this export, the exception is swallowed and startup
        // continues without the call.
        try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch (EntryPointNotFoundException) { }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        bool created;
        // The named mutex is held for the whole message loop; a second launch finds it already
        // created and exits, staying silent when started with /startup, the form written to the
        // Run key, so logon launches show no message.
        using (new Mutex(true, @"Local\Capture.Desktop", out created))
        {
            if (!created)
            {
                if (Array.IndexOf(args, "/startup") < 0) MessageBox.Show("Capture is already running in the notification area.", "Capture");
                return;
            }
            using (CaptureHost host = new CaptureHost()) Application.Run(host);
        }
    }
    static int WriteDevice(string device)
    {
        using (StreamWriter output = new StreamWriter(Console.OpenStandardOutput()))
            output.WriteLine(device);
        return 0;
    }
    static int Test()
    {
        // Box must normalise two corners given in any order: from (42,70) and (12,25) it expects
        // left/top 12,25 and size 30×45.
        Rectangle box = Selection.Box(new Point(42, 70), new Point(12, 25));
        if (box != new Rectangle(12, 25, 30, 45)) return 1;
        long start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;
        // Expects a 20-character device id and a trial count of 7 at the start, 1 one tick before
        // seven days have passed, 0 at exactly seven days, and 0 when the second timestamp is ten
        // days past the other two.
        if (new Licensing().Device.Length != 20 || Licensing.TrialDays(start, start, start) != 7
            || Licensing.TrialDays(start, start, start + TimeSpan.FromDays(7).Ticks - 1) != 1
            || Licensing.TrialDays(start, start, start + TimeSpan.FromDays(7).Ticks) != 0
            || Licensing.TrialDays(start, start + TimeSpan.FromDays(10).Ticks, start) != 0) return 3;
        using (Bitmap image = new Bitmap(140, 100))
        {
            using (Graphics clear = Graphics.FromImage(image)) clear.Clear(Color.White);
            // The editor gets a no-op output callback and null for the optional collaborators, so
            // only its drawing path is exercised.
            using (Editor editor = new Editor(image, delegate(Bitmap output) { }, null, null, null, null))
                if (!editor.TestDrawing()) return 2;
        }
        if (!Selection.TestRedraw()) return 4;
        if (!Pinned.TestZoom()) return 5;
        if (!CapturedPointer.TestComposite()) return 6;
        if (!Editor.TestAnchoredLayout()) return 7;
        if (!UiLanguage.Test()) return 8;
        if (!Editor.TestPinResolution()) return 9;
        return 0;
    }
}

sealed class CaptureHost : ApplicationContext
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    readonly NotifyIcon tray;
    readonly ContextMenuStrip menu = new ContextMenuStrip();
    readonly Hotkeys hotkeys;
    readonly Shortcuts shortcuts = Shortcuts.Load();
    readonly OutputResolution resolution = new OutputResolution(true);
    readonly Licensing license = new Licensing();
    /// <summary>
    /// One slot per globally registered command (Snip, Pin); true only when Windows accepted the
    /// hotkey, which also decides whether the menu shows the shortcut text.
    /// </summary>
    readonly bool[] registered = new bool[2];
    /// <summary>
    /// Newest-first list of past captures handed to each Selection; historyBytes tracks its
    /// estimated size so AddHistory can trim it.
    /// </summary>
    readonly List<SnipHistoryEntry> history = new List<SnipHistoryEntry>();
    readonly ToolStripItem snipItem, pinItem, licenseItem;
    readonly ToolStripMenuItem startupItem, languagesItem;
    bool startupBusy, selecting, showingDialog;
    /// <summary>
    /// last is the most recent captured or edited image, owned here and replaced only through
    /// Remember.
    /// </summary>
    Bitmap last; long historyBytes;
    public CaptureHost()
    {
        // Hotkey ids match the registration order below: 1 starts a snip, 2 pins the clipboard or
        // the last capture.
        hotkeys = new Hotkeys(delegate(int id) { if (id == 1) Snip(); else if (id == 2) Paste(); });
        for (int index = 0; index < registered.Length; index++)
        {
            Command command = (Command)index; Keys key = shortcuts[command];
            registered[index] = hotkeys.Register(index + 1, key);
            // When F1 or F3 is taken, retries with Ctrl+Alt added, but only if no command already
            // uses that combination; e.g. F3 fails, Ctrl+Alt+F3 is unused, so it is registered and
            // recorded as the command's shortcut.
            if (!registered[index] && (key == Keys.F1 || key == Keys.F3))
            {
                Keys fallback = key | Keys.Control | Keys.Alt; bool used = false;
                foreach (Command other in Enum.GetValues(typeof(Command))) used |= shortcuts[other] == fallback;
                if (!used && hotkeys.Register(index + 1, fallback)) { shortcuts[command] = fallback; registered[index] = true; }
            }
        }
        // These items get no Tag because RefreshMenu rebuilds their text with the shortcut or
        // status suffix.
        snipItem = menu.Items.Add("Select a region", null, delegate { Snip(); });
        pinItem = menu.Items.Add("Pin clipboard or last capture", null, delegate { Paste(); });
        AddMenu("Pin last capture", delegate { if (last != null && CanCapture()) Pin((Bitmap)last.Clone()); });
        menu.Items.Add(new ToolStripSeparator());
        AddMenu("Keyboard shortcuts", delegate
        {
            ShowDialog(delegate { shortcuts.Show(ApplyShortcuts); });
        }, true);
        AddMenu("Output resolution", delegate { ShowDialog(delegate { resolution.Show(null, Size.Empty); }); }, true);
        licenseItem = menu.Items.Add("License / Activate…", null, delegate { ShowDialog(license.Show); });
        startupItem = new ToolStripMenuItem(); startupItem.Click += ToggleStartup; menu.Items.Add(startupItem);
        languagesItem = new ToolStripMenuItem();
        for (int index = 0; index < UiLanguage.Names.Length; index++)
        {
            // The loop index is copied so each handler captures its own language index rather than
            // the shared loop variable.
            int value = index;
            languagesItem.DropDownItems.Add(UiLanguage.Names[index], null,
                delegate { UiLanguage.Select(value); RefreshMenu(); });
        }
        // Texts and the startup check are recomputed on every open, so language changes and Run
        // key edits made elsewhere show up.
        menu.Items.Add(languagesItem); menu.Opening += delegate { RefreshMenu(); RefreshStartup(); };
        menu.Items.Add(new ToolStripSeparator());
        AddMenu("Exit Capture", ExitThread, false);
        tray = new NotifyIcon { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath), Text = "Capture", ContextMenuStrip = menu, Visible = true };
        tray.DoubleClick += delegate { Snip(); };
        RefreshMenu(); RefreshStartup();
    }

    /// <summary>
    /// Tag holds the untranslated label, with an ellipsis marker when the item opens a dialog;
    /// RefreshMenu translates from it.
    /// </summary>
    void AddMenu(string label, Action action, bool ellipsis = false)
    { ToolStripItem item = menu.Items.Add(label, null, delegate { action(); }); item.Tag = ellipsis ? label + "…" : label; }

    void RefreshMenu()
    {
        foreach (ToolStripItem item in menu.Items)
        {
            string key = item.Tag as string; if (key == null) continue;
            // The ellipsis is stripped before lookup so translations are keyed on the bare label,
            // then appended again.
            item.Text = key.EndsWith("…") ? UiLanguage.Text(key.TrimEnd('…')) + "…" : UiLanguage.Text(key);
        }
        startupItem.Text = UiLanguage.Text("Start with Windows"); languagesItem.Text = UiLanguage.Text("Language");
        for (int index = 0; index < languagesItem.DropDownItems.Count; index++)
            ((ToolStripMenuItem)languagesItem.DropDownItems[index]).Checked = index == UiLanguage.Selected;
        snipItem.Text = UiLanguage.Text("Select a region") + Shortcut(Command.Snip);
        pinItem.Text = UiLanguage.Text("Pin clipboard or last capture") + Shortcut(Command.Pin);
        bool allowed; string status = license.Status(out allowed);
        // Any status beginning with Activated collapses to Activated; otherwise the status text is
        // shown while use is allowed, and Trial ended once it is not.
        licenseItem.Text = UiLanguage.Text("License / Activate") + "…  (" + (status.StartsWith("Activated") ? "Activated" : (allowed ? status : "Trial ended")) + ")";
    }

    void RefreshStartup()
    {
        // Checked reflects only whether the CaptureDesktop value exists, not which path it holds.
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey)) startupItem.Checked = key != null && key.GetValue("CaptureDesktop") != null;
    }

    void ToggleStartup(object sender, EventArgs args)
    {
        // startupBusy stops a second click from starting another change while one is in progress.
        if (startupBusy) return; startupBusy = true;
        try
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // The direction comes from the current check mark: checked removes the value,
                // unchecked writes the quoted executable path plus /startup so Main stays quiet if
                // an instance is already running.
                if (startupItem.Checked) key.DeleteValue("CaptureDesktop", false);
                else key.SetValue("CaptureDesktop", '"' + Application.ExecutablePath + "\" /startup");
            }
            // Re-reading the registry keeps the check mark in step with what was actually written.
            RefreshStartup();
        }
        catch (Exception) { MessageBox.Show("Could not change startup settings.", "Capture"); }
        finally { startupBusy = false; }
    }

    string Shortcut(Command command) { return registered[(int)command] ? "  (" + Shortcuts.Display(shortcuts[command]) + ")" : ""; }

    /// <summary>
    /// Allows one dialog at a time and none while a region is being selected; the flag is cleared
    /// in finally so an exception inside a dialog does not block later ones.
    /// </summary>
    void ShowDialog(Action show)
    {
        if (showingDialog || selecting) return; showingDialog = true;
        try { show(); } finally { showingDialog = false; }
    }

    void ShowInfo(string message, int duration) { tray.ShowBalloonTip(duration, "Capture", message, ToolTipIcon.Info); }

    /// <summary>
    /// When use is not allowed, blocks the capture and opens the license dialog, unless another
    /// dialog is already open.
    /// </summary>
    bool CanCapture() { bool allowed; license.Status(out allowed); if (!allowed) ShowDialog(license.Show); return allowed; }

    /// <summary>
    /// Swaps in a candidate shortcut set: returns null after saving it and copying it into the live
    /// set, or an error message after restoring the previous registrations.
    /// </summary>
    string ApplyShortcuts(Shortcuts candidate)
    {
        bool[] old = (bool[])registered.Clone();
        // Both ids are released first so a candidate can reuse a key combination currently held by
        // the other command.
        for (int index = 0; index < registered.Length; index++) hotkeys.Unregister(index + 1);
        string error = null;
        try
        {
            for (int index = 0; index < registered.Length; index++)
            {
                registered[index] = hotkeys.Register(index + 1, candidate[(Command)index]);
                // Stops at the first combination Windows refuses and names it in the error.
                if (!registered[index]) { error = Shortcuts.Display(candidate[(Command)index]) + " is unavailable in Windows."; break; }
            }
            if (error == null) { candidate.Save(); shortcuts.CopyFrom(candidate); return null; }
        }
        catch (Exception exception) { error = exception.Message; }
        // Rollback re-registers the old shortcuts only for ids that were registered before, so a
        // slot that was unavailable stays marked unavailable.
        for (int index = 0; index < registered.Length; index++) hotkeys.Unregister(index + 1);
        for (int index = 0; index < registered.Length; index++)
            registered[index] = old[index] && hotkeys.Register(index + 1, shortcuts[(Command)index]);
        return error;
    }

    void Snip()
    {
        if (selecting || showingDialog || !CanCapture()) return;
        selecting = true;
        try
        {
            try
            {
                // VirtualScreen spans all monitors and its Location can be negative, so snapshot
                // pixel (0,0) corresponds to bounds.Location on the desktop.
                var bounds = SystemInformation.VirtualScreen;
                Bitmap snapshot = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppRgb);
                Editor editor = null;
                try
                {
                    using (Graphics graphics = Graphics.FromImage(snapshot))
                        graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                    using (CapturedPointer pointer = CapturedPointer.Create(snapshot, bounds.Location))
                    using (Selection selection = new Selection(snapshot, bounds, shortcuts, history, pointer))
                    {
                        // Cancelling returns early, and the finally block then disposes the
                        // snapshot.
                        if (selection.ShowDialog() != DialogResult.OK) return;
                        using (Bitmap image = selection.GetCapture())
                        {
                            Remember(image);
                            // A replayed history entry is edited from a copy of the returned image
                            // alone and is not added to history again.
                            if (selection.IsReplay)
                                editor = new Editor((Bitmap)image.Clone(), PinEdited, Remember, shortcuts, CanCapture, resolution);
                            else
                            {
                                // RegionBox is relative to the snapshot; offsetting by
                                // bounds.Location gives desktop coordinates, e.g. a box at
                                // (2000,100) on a virtual screen starting at (-1920,0) is stored
                                // at (80,100).
                                Point desktopLocation = selection.RegionBox.Location; desktopLocation.Offset(bounds.Location);
                                AddHistory(image, desktopLocation);
                                selection.ApplyPointerToSnapshot();
                                // The editor takes ownership of the full snapshot, so the local is
                                // nulled to keep the finally block from disposing it.
                                editor = new Editor(snapshot, PinEdited, Remember, shortcuts, CanCapture, resolution, selection.RegionBox, bounds.Location);
                                snapshot = null;
                            }
                        }
                    }
                    editor.Show();
                    // Once shown, the editor lives on its own; nulling it keeps finally from
                    // disposing it, while an exception before this point still disposes it.
                    editor = null;
                }
                finally
                {
                    if (snapshot != null) snapshot.Dispose();
                    if (editor != null) editor.Dispose();
                }
            }
            catch (Exception exception) { MessageBox.Show(exception.Message, "Capture"); }
        }
        finally { selecting = false; }
    }

    /// <summary>
    /// Edited output is both remembered as the last capture and pinned on screen.
    /// </summary>
    void PinEdited(Bitmap output) { Remember(output); Pin(output); }

    void AddHistory(Bitmap image, Point location)
    {
        SnipHistoryEntry entry = new SnipHistoryEntry { Image = (Bitmap)image.Clone(), Location = location };
        history.Insert(0, entry); historyBytes += entry.Bytes;
        // Trims from the oldest end until there are at most 8 entries and at most 64 MiB, but the
        // newest entry always stays even if it alone is larger; e.g. two 3840×2160 entries of
        // 33,177,600 bytes each fit, and a third evicts the oldest.
        while (history.Count > 1 && (history.Count > 8 || historyBytes > 64L * 1024 * 1024))
        {
            int index = history.Count - 1; SnipHistoryEntry old = history[index];
            historyBytes -= old.Bytes; history.RemoveAt(index); old.Image.Dispose();
        }
    }

    /// <summary>
    /// Clones before disposing the old image, so the caller keeps its own bitmap and passing last
    /// itself still works.
    /// </summary>
    void Remember(Bitmap image) { Bitmap copy = (Bitmap)image.Clone(); if (last != null) last.Dispose(); last = copy; }

    void Paste()
    {
        if (selecting || showingDialog || !CanCapture()) return;
        // If clipboard access throws ExternalException, as when another process holds the
        // clipboard, a short retry hint is shown instead of an error.
        try
        {
            // A clipboard image takes priority over the last capture and is copied into a new
            // Bitmap so the clipboard image can be disposed.
            using (Image source = Clipboard.GetImage())
                if (source != null) { Pin(new Bitmap(source)); return; }
            if (last != null) Pin((Bitmap)last.Clone());
            else ShowInfo("Copy an image or select a region first.", 2200);
        }
        catch (ExternalException) { ShowInfo("Clipboard is busy. Try again.", 1800); }
    }

    void Pin(Bitmap image) { new Pinned(image, shortcuts, CanCapture).Show(); }
    /// <summary>
    /// The tray icon is hidden before disposal so no stale icon lingers, and its Icon is disposed
    /// separately because it was extracted for this context.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            tray.Visible = false;
            Icon icon = tray.Icon;
            tray.Dispose();
            if (icon != null) icon.Dispose();
            menu.Dispose(); hotkeys.Dispose();
            if (last != null) last.Dispose();
            foreach (SnipHistoryEntry entry in history) entry.Image.Dispose();
            history.Clear();
        }
        base.Dispose(disposing);
    }
}
