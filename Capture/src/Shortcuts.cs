/*
 * Keeps one key binding per command in an array indexed by the Command value, loads and saves it
 * as comma-separated integers under the current user's registry key, and edits it in a dialog.
 * Load and the dialog's Save button apply the same rules: every entry must pass ValidKey, the
 * first two (global) entries need F1–F12 or Ctrl/Alt, and no two commands may share a binding. The
 * dialog hands a fresh instance to the caller's apply callback, which returns null on success or a
 * message to show.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>The key bindings that act while the overlay and editor are open.</summary>
sealed class Shortcuts {
    const string Path = @"Software\Capture";
    /// <summary>
    /// Order matches the Command indexes; entries 0 and 1 are the global bindings, which is why
    /// callers test i &lt; 2.
    /// </summary>
    static readonly Keys[] Defaults = {Keys.F1, Keys.F3, Keys.Control | Keys.C, Keys.Enter, Keys.Control | Keys.S, Keys.Control | Keys.Z, Keys.Control | Keys.Y, Keys.Delete, Keys.Back, Keys.Escape};
    /// <summary>
    /// Parallel to Defaults; used in the Save error message and as the fallback text in LocalLabel.
    /// </summary>
    static readonly string[] Labels = { "Capture region (global)", "Pin image (global)", "Copy image", "Quick copy", "Save PNG", "Undo", "Redo", "Delete selected object", "Delete selected object (alternate)", "Close / cancel" };
    readonly Keys[] keys;

    /// <summary>Gets or sets the key code and Shift/Ctrl/Alt modifiers stored for a command.</summary>
    public Keys this[Command command] { get { return keys[(int)command]; } set { keys[(int)command] = value; } }

    /// <summary>Initializes an instance using the default setting.</summary>
    public Shortcuts() { keys = (Keys[])Defaults.Clone(); }
    /// <summary>
    /// Keeps the given array itself, so callers pass a fresh one.
    /// </summary>
    Shortcuts(Keys[] values) { keys = values; }

    /// <summary>Copies the values from another instance.</summary>
    public void CopyFrom(Shortcuts other) { Array.Copy(other.keys, keys, keys.Length); }

    /// <summary>Loads settings from the current user's registry key.</summary>
    public static Shortcuts Load() {
        using (var key = Registry.CurrentUser.OpenSubKey(Path)) {
            if (key != null) {
                // Default Ctrl+C is stored as 131139, Control (131072) plus C (67), so the value
                // reads like "112,114,131139,…".
                string[] saved = key.GetValue("Shortcuts", "").ToString().Split(',');
                // A different count means the value does not match this command list, so defaults
                // are used.
                if (saved.Length == Defaults.Length) {
                    var values = new Keys[saved.Length];
                    for (int i = 0; i < values.Length; i++) {
                        int value;
                        // One bad entry discards the whole saved set rather than mixing saved and
                        // default keys.
                        if (!int.TryParse(saved[i], out value) || !ValidKey((Keys)value, i < 2)) return new Shortcuts();
                        values[i] = (Keys)value;
                    }
                    // A duplicate binding also falls back to all defaults.
                    if (new System.Collections.Generic.HashSet<Keys>(values).Count == values.Length) return new Shortcuts(values);
                }
            }
        }
        return new Shortcuts();
    }

    /// <summary>Saves the current settings to the current user's registry key.</summary>
    public void Save() {
        // Invariant culture keeps the digits plain so Load can parse them back.
        string[] values = Array.ConvertAll(keys, key => ((int)key).ToString(CultureInfo.InvariantCulture));
        using (var key = Registry.CurrentUser.CreateSubKey(Path)) key.SetValue("Shortcuts", string.Join(",", values));
    }
    static bool ValidKey(Keys value, bool global) {
        Keys key = value & Keys.KeyCode;
        Keys modifiers = value & Keys.Modifiers;
        // Rejects modifiers other than Ctrl/Alt/Shift, no key, Tab, and bare Shift, Ctrl, Alt or
        // Windows keys.
        if ((modifiers & ~(Keys.Control | Keys.Alt | Keys.Shift)) != 0 || key == Keys.None || key == Keys.Tab ||
            key == Keys.ShiftKey || key == Keys.ControlKey || key == Keys.Menu || key == Keys.LShiftKey ||
            key == Keys.RShiftKey || key == Keys.LControlKey || key == Keys.RControlKey || key == Keys.LMenu ||
            key == Keys.RMenu || key == Keys.LWin || key == Keys.RWin) return false;
        // For global bindings, F5 or Ctrl+Shift+A passes but Shift+A or plain A fails; other
        // bindings only need the checks above.
        return !global || (key >= Keys.F1 && key <= Keys.F12) || (modifiers & (Keys.Control | Keys.Alt)) != 0;
    }
    /// <summary>
    /// Modifiers always appear as Ctrl, Alt, Shift in that order, so Control|Shift|S shows as
    /// "Ctrl+Shift+S"; Return and Back get friendlier names.
    /// </summary>
    public static string Display(Keys value) {
        Keys key = value & Keys.KeyCode;
        string prefix = (value & Keys.Control) != 0 ? "Ctrl+" : "";
        prefix += (value & Keys.Alt) != 0 ? "Alt+" : "";
        prefix += (value & Keys.Shift) != 0 ? "Shift+" : "";
        string name = key == Keys.Return ? "Enter" : key == Keys.Back ? "Backspace" : key.ToString();
        return prefix + name;
    }

    /// <summary>Opens the dialog that captures and validates new key bindings.</summary>
    public void Show(Func<Shortcuts, string> apply) {
        using (var dialog = new Form{Text = "Capture · " + UiLanguage.Text("Keyboard shortcuts"), ClientSize = new Size(440, 485),
            StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, Font = SystemFonts.MessageBoxFont}) {
            // One field per command, at the same index as keys.
            var fields = new KeyField[keys.Length];
            var help = new Label{Left = 16, Top = 14, Width = 410, Height = 36,
                Text = "Click a shortcut field and press the keys you want.\r\nGlobal shortcuts use F1–F12 or Ctrl/Alt with another key."};
            dialog.Controls.Add(help);
            for (int i = 0; i < fields.Length; i++) {
                // Rows sit 29 pixels apart, so the tenth row is at 317, above the hints label at
                // 350.
                int y = 56 + i * 29;
                fields[i] = new KeyField{Left = 246, Top = y, Width = 176, ShortcutsEnabled = false, AccessibleName = LocalLabel(i)};
                fields[i].Set(keys[i]);
                dialog.Controls.Add(new Label{Left = 16, Top = y + 3, Width = 229, Text = LocalLabel(i)});
                dialog.Controls.Add(fields[i]);
            }
            var hints = new Label{Left = 16, Top = 350, Width = 410, Height = 79,
                Text = "In the F1 overlay, right-click to view the selection shortcuts.\r\nIn the editor, Ctrl+Z on the discard prompt keeps your edits.\r\nWhile typing a note: Enter confirms, Shift+Enter adds a line, Esc cancels."};
            var reset = new Button{Left = 16, Top = 435, Width = 120, Text = UiLanguage.Text("Reset defaults")};
            var save = new Button{Left = 342, Top = 435, Width = 80, Text = UiLanguage.Text("Save")};
            // Only the fields change; nothing is stored until Save succeeds.
            reset.Click += delegate {
                for (int i = 0; i < fields.Length; i++) fields[i].Set(Defaults[i]);
            };
            save.Click += delegate {
                // Fields accept any key that passes the non-global check, so the global rule is
                // enforced only here.
                Keys[] values = Array.ConvertAll(fields, field => field.Value);
                for (int i = 0; i < values.Length; i++)
                    if (!ValidKey(values[i], i < 2)) {
                        MessageBox.Show(dialog, "Choose a valid shortcut for " + Labels[i] + ".", "Capture"); return;
                    }
                if (new System.Collections.Generic.HashSet<Keys>(values).Count != values.Length) {
                    MessageBox.Show(dialog, "Each action needs a different shortcut.", "Capture"); return;
                }
                // This instance is not changed here; on an error message the dialog stays open for
                // another try.
                string error = apply(new Shortcuts(values));
                if (error != null) { MessageBox.Show(dialog, error, "Capture"); return; }
                dialog.Close();
            };
            dialog.Controls.AddRange(new Control[]{hints, reset, save});
            dialog.ShowDialog();
        }
    }
    /// <summary>
    /// Some commands get labels built from separately translated parts; the rest translate the
    /// Labels entry.
    /// </summary>
    static string LocalLabel(int index) {
        switch ((Command)index) {
        case Command.Snip: return UiLanguage.Text("Select a region") + " · " + UiLanguage.Text("Global");
        case Command.Pin: return UiLanguage.Text("Pin") + " · " + UiLanguage.Text("Global");
        case Command.Delete: return UiLanguage.Text("Delete selected object");
        case Command.DeleteAlternate: return UiLanguage.Text("Delete selected object") + " · " + UiLanguage.Text("Alternate");
        case Command.Close: return UiLanguage.Text("Close") + " / " + UiLanguage.Text("Cancel");
        default: return UiLanguage.Text(Labels[index]);
        }
    }

    sealed class KeyField : TextBox {
        public Keys Value;
        public void Set(Keys key) { Value = key; Text = Display(key); }
        /// <summary>
        /// Catches keys before the text box handles them; Tab still moves focus, every other key is
        /// consumed and kept only if valid.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message message, Keys keyData) {
            if ((keyData & Keys.KeyCode) == Keys.Tab) return base.ProcessCmdKey(ref message, keyData);
            if (ValidKey(keyData, false)) Set(keyData);
            return true;
        }
        /// <summary>
        /// Returning false leaves arrows and similar keys to ProcessCmdKey instead of normal text
        /// editing.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) { return false; }
        /// <summary>
        /// Suppressing the key press keeps typed characters out of the displayed text.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e) { e.SuppressKeyPress = true; if (ValidKey(e.KeyData, false)) Set(e.KeyData); base.OnKeyDown(e); }
        protected override void OnKeyPress(KeyPressEventArgs e) { e.Handled = true; }
    }
}
