/*
 * Decides whether the app may run on this machine by hashing the Windows machine GUID into a
 * device ID. An activation code stored under the current user's registry key is accepted if it
 * verifies against either embedded public key; otherwise a seven-day trial clock in the same key
 * is checked and advanced. Show builds a modal dialog around Status and Activate, and it polls an
 * online checkout whose reply is passed to Activate.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;

internal sealed class Licensing {
    public const string Price = "$4.99 per device";
    const string StatePath = @"Software\Capture\License";
    /// <summary>
    /// Device holds 20 uppercase hex characters, which are the first 10 bytes of the hash computed
    /// in the constructor.
    /// </summary>
    readonly string publicKey, onlineKey; public readonly string Device;
    /// <summary>
    /// Splits Device into four groups of five, so 0A1B2C3D4E5F60718293 becomes
    /// 0A1B2-C3D4E-5F607-18293. This form is both shown and copied.
    /// </summary>
    public string DisplayDevice { get { return string.Join("-", new[]{Device.Substring(0,5),Device.Substring(5,5),Device.Substring(10,5),Device.Substring(15,5)}); } }
    public Licensing() { var assembly = System.Reflection.Assembly.GetExecutingAssembly(); using (var reader = new StreamReader(assembly.GetManifestResourceStream("Capture.PublicKey"))) publicKey = reader.ReadToEnd(); using (var reader = new StreamReader(assembly.GetManifestResourceStream("Capture.OnlinePublicKey"))) onlineKey = reader.ReadToEnd();
        // The 64-bit registry view is opened explicitly, so a 32-bit process reads the same
        // MachineGuid as a 64-bit one.
        using (var hStore = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var crypto = hStore.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) using (var sha = SHA256.Create()) {
            string machine = crypto == null ? "" : crypto.GetValue("MachineGuid", "").ToString(); if (machine.Length == 0) throw new InvalidOperationException("Windows device ID could not be read.");
            // Upper-casing the GUID before hashing keeps letter case from changing the ID, and the
            // Capture/ prefix ties the hash to this program.
            Device = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("Capture/" + machine.ToUpperInvariant())), 0, 10).Replace("-", "");
        }
    }
    /// <summary>
    /// All arguments are DateTime ticks of 100 ns. The result is zero for an unset start, for last
    /// or now before start, or when now is more than five minutes behind last. A clock set
    /// backwards therefore ends the trial.
    /// </summary>
    public static int TrialDays(long start, long last, long now) {
        const long week = 7L*24*60*60*10000000;
        if (start <= 0 || last < start || now < start || last - now > 5L*60*10000000) return 0;
        // Elapsed time uses the later of last and now, and the remainder is rounded up to whole
        // days. With 4.5 days left the result is 5, and any positive remainder under a day counts
        // as 1.
        long remaining = week - (Math.Max(last, now) - start);
        return remaining <= 0 ? 0 : (int)((remaining + 24L*60*60*10000000 - 1)/(24L*60*60*10000000));
    }
    public string Status(out bool allowed) {
        using (var key = Registry.CurrentUser.CreateSubKey(StatePath)) {
            string activation = key.GetValue("Activation", "").ToString();
            // A stored activation is re-verified on every call. The Activated prefix is also what
            // Show checks to disable the buy buttons.
            if (activation.Length > 0 && Verify(activation)) { allowed = true; return "Activated · lifetime license"; }
            long now = DateTime.UtcNow.Ticks, start, last; object stored = key.GetValue("TrialClock"); string[] parts;
            // On first run the trial starts now, and the start:last pair is written at once.
            if (stored == null) { start = last = now; WriteClock(key, start, last); } else {
                // Anything other than two colon-separated integers ends the trial instead of
                // restarting it.
                parts = stored.ToString().Split(':'); if (parts.Length != 2 || !long.TryParse(parts[0], out start) || !long.TryParse(parts[1], out last)) {
                allowed = false; return "Trial state is invalid. Enter an activation code."; }
            }
            // The last-seen time only moves forward, so a later backward clock change is measured
            // against the latest time recorded.
            int remaining = TrialDays(start, last, now); if (now > last) WriteClock(key, start, now);
            allowed = remaining > 0; return allowed ? "7-day trial · " + remaining + (remaining == 1 ? " day left" : " days left") : "Trial ended or the system clock changed. Enter an activation code.";
        }
    }
    static void WriteClock(RegistryKey key, long start, long last) { key.SetValue("TrialClock", start.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + last.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
    /// <summary>
    /// Tries the offline key first, then the online key, and disposes each key object after its
    /// check.
    /// </summary>
    public bool Verify(string code) { using (var offline = LicenseFormat.Open(publicKey)) { if (LicenseFormat.Verify(Device, code, offline, false)) return true; } using (var online = LicenseFormat.Open(onlineKey)) return LicenseFormat.Verify(Device, code, online, false); }
    public bool Activate(string code) {
        // Trimming before both verification and storage makes Status later verify the same string.
        code = code.Trim(); if (!Verify(code)) return false; using (var key = Registry.CurrentUser.CreateSubKey(StatePath)) key.SetValue("Activation", code); return true;
    }
    public void Show() {
        OnlineCheckout online = new OnlineCheckout(Device);
        using (var timer = new Timer { Interval = 8000 })
        using (var form = new Form { Text = "Capture · " + UiLanguage.Text("License / Activate"), ClientSize = new Size(500, 295), StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, Font = SystemFonts.MessageBoxFont }) {
        var status = new Label { Left = 16, Top = 16, Width = 468, Height = 38, Text = Status(out bool allowed) };
        var id = new TextBox { Left = 16, Top = 67, Width = 365, ReadOnly = true, Text = DisplayDevice };
        var copy = new Button { Left = 390, Top = 65, Width = 94, Text = UiLanguage.Text("Copy ID") };
        var code = new TextBox { Left = 16, Top = 123, Width = 468, MaxLength = 1024 };
        var activate = new Button { Left = 390, Top = 171, Width = 94, Height = 30, Text = UiLanguage.Text("Activate") };
        var close = new Button { Left = 390, Top = 245, Width = 94, Height = 30, Text = UiLanguage.Text("Close"), DialogResult = DialogResult.Cancel };
        var buy = new Button { Left = 16, Top = 208, Width = 168, Height = 30, Text = UiLanguage.Text("Buy online") + " · $4.99" };
        var check = new Button { Left = 194, Top = 208, Width = 160, Height = 30, Text = UiLanguage.Text("Check payment") };
        var payment = new Label { Left = 16, Top = 252, Width = 365, Height = 33 };
        // busy stops checkout requests from the buttons, the timer and the Shown handler from
        // overlapping.
        bool busy = false;
        // Buy and Check are disabled while a request runs or after activation, and Check also
        // needs an existing order. The 8-second timer runs only while Check is enabled.
        Action refresh = delegate {
            bool active = status.Text.StartsWith("Activated");
            buy.Enabled = online.Available && !busy && !active; check.Enabled = online.Available && !busy && !active && online.HasOrder;
            timer.Enabled = check.Enabled;
        };
        // When open is true, checkout is started before its status is read. An expired order is
        // cleared, pending only changes the message, and any other reply is tried as an activation
        // code.
        Func<bool, System.Threading.Tasks.Task> update = async delegate(bool open) {
            if (busy || !online.Available) return; busy = true; refresh();
            try {
                if (open) await online.Open();
                string result = await online.Status();
                // The dialog may have closed during the await, so controls are left alone once it
                // is disposed.
                if (form.IsDisposed) return;
                if (result == "expired") { online.Clear(); payment.Text = "Checkout expired. Click Buy online to start again."; }
                else if (result == "pending") payment.Text = "Waiting for payment confirmation. You can return later.";
                else if (this.Activate(result)) { online.Clear(); status.Text = Status(out allowed); payment.Text = "Online activation complete."; }
                else payment.Text = "The server returned an invalid activation code.";
            } catch (Exception) { if (!form.IsDisposed) payment.Text = "Could not reach online checkout. Try again later."; }
            finally { busy = false; if (!form.IsDisposed) refresh(); }
        };
        buy.Click += async delegate { await update(true); }; check.Click += async delegate { await update(false); };
        timer.Tick += async delegate { await update(false); };
        copy.Click += delegate { Clipboard.SetText(DisplayDevice); }; activate.Click += delegate {
            if (Activate(code.Text)) { status.Text = Status(out allowed); code.Clear(); refresh(); }
            else MessageBox.Show(form, "This code is invalid or belongs to a different device.", "Capture");
        };
        form.Controls.AddRange(new Control[] { status, id, copy, code, activate, close, buy, check, payment, new Label { Left = 16, Top = 49, AutoSize = true, Text = UiLanguage.Text("Device ID") }, new Label { Left = 16, Top = 105, AutoSize = true, Text = UiLanguage.Text("Activation code") + " · $4.99 per device" }, new Label { Left = 16, Top = 180, AutoSize = true, Text = "Send your device ID to the seller." } });
        form.AcceptButton = activate; form.CancelButton = close;
        if (!online.Available) payment.Text = "Online checkout has not been configured for this installer.";
        // If the dialog opens with an order already pending, that order's status is checked once
        // right away.
        refresh(); form.Shown += async delegate { if (check.Enabled) await update(false); };
        form.ShowDialog();
        }
    }
}
