/*
 * Keeps an optional fixed output size, saved per user in the registry, lets the user edit it in a
 * modal dialog, and scales bitmaps to a given size. Loading keeps the saved width and height only
 * when both read as integers and pass the same bounds the dialog enforces; otherwise Size stays
 * empty. Saving writes both values back and then raises Changed. Resize is static and does not
 * read the stored size.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Microsoft.Win32;

internal sealed class OutputResolution
{
    const string Path = @"Software\Capture";
    /// <summary>
    /// An empty size means the original resolution is kept.
    /// </summary>
    public Size Size { get; private set; }
    public event Action Changed;
    internal OutputResolution(Size size) { Size = size; }
    public OutputResolution(bool load = true)
    {
        if (!load) return;
        using (var key = Registry.CurrentUser.OpenSubKey(Path))
        {
            if (key == null) return;
            // A value stored as a non-integer registry type becomes null here, so the saved size
            // is ignored.
            var width = key.GetValue("OutputWidth") as int?;
            var height = key.GetValue("OutputHeight") as int?;
            if (width.HasValue && height.HasValue && Valid(width.Value, height.Value)) Size = new Size(width.Value, height.Value);
        }
    }
    /// <summary>
    /// Each side must be 1 to 8192 and the area at most 33554432 (8192 × 4096), so 8192 × 8192
    /// fails on area even though each side passes.
    /// </summary>
    static bool Valid(int width, int height) { return width >= 1 && height >= 1 && width <= 8192 && height <= 8192 && (long)width * height <= 33554432; }
    public void Show(IWin32Window owner, Size current = default(Size))
    {
        // Prefill order is the stored size, then the caller's current size, then 1920 × 1080.
        var size = !Size.IsEmpty ? Size : !current.IsEmpty ? current : new Size(1920, 1080);
        using (var dialog = new Form { Text = "Capture · " + UiLanguage.Text("Output resolution"), StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent, ClientSize = new Size(420, 231), FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, Font = SystemFonts.MessageBoxFont })
        {
            var original = new CheckBox { Left = 16, Top = 16, Width = 386, Text = UiLanguage.Text("Use original resolution"), Checked = Size.IsEmpty };
            // Maximum is set before Value, and Math.Min keeps Value within it, because
            // NumericUpDown throws on a value above Maximum.
            var width = new NumericUpDown { Left = 16, Top = 70, Width = 153, Minimum = 1, Maximum = 8192, Value = Math.Min(8192, size.Width), AccessibleName = "Width in pixels" };
            var height = new NumericUpDown { Left = 211, Top = 70, Width = 153, Minimum = 1, Maximum = 8192, Value = Math.Min(8192, size.Height), AccessibleName = "Height in pixels" };
            var help = new Label { Left = 16, Top = 113, Width = 386, Height = 54, Text = UiLanguage.Text("Applies to Copy and Save PNG.") + "\r\n" + UiLanguage.Text("The image keeps its proportions. Extra space is filled.") };
            var ok = new Button { Left = 316, Top = 180, Width = 86, Height = 30, Text = UiLanguage.Text("Save") };
            var cancel = new Button { Left = 222, Top = 180, Width = 86, Height = 30, Text = UiLanguage.Text("Cancel"), DialogResult = DialogResult.Cancel };
            // Disables both spinners while the original box is checked; the call below applies the
            // initial state.
            Action refresh = () => width.Enabled = height.Enabled = !original.Checked;
            original.CheckedChanged += (_, __) => refresh();
            refresh();
            ok.Click += (_, __) =>
            {
                int chosenWidth = (int)width.Value, chosenHeight = (int)height.Value;
                // Only the area check can fail here, because the spinners already bound each side.
                if (!original.Checked && !Valid(chosenWidth, chosenHeight)) { MessageBox.Show(dialog, "Choose a resolution of at most 33.5 million pixels.", "Capture"); return; }
                // Original resolution is written as 0 × 0, which Valid rejects on the next load,
                // so Size is empty again.
                Size = original.Checked ? Size.Empty : new Size(chosenWidth, chosenHeight);
                using (var key = Registry.CurrentUser.CreateSubKey(Path)) { key.SetValue("OutputWidth", Size.Width); key.SetValue("OutputHeight", Size.Height); }
                if (Changed != null) Changed();
                dialog.Close();
            };
            dialog.Controls.AddRange(new Control[] { original, width, height, help, ok, cancel,
                new Label { Left = 16, Top = 49, AutoSize = true, Text = UiLanguage.Text("Width (px)") },
                new Label { Left = 211, Top = 49, AutoSize = true, Text = UiLanguage.Text("Height (px)") } });
            // The Save button has no DialogResult, so the dialog closes only from its handler
            // after validation.
            dialog.AcceptButton = ok; dialog.CancelButton = cancel;
            dialog.ShowDialog(owner);
        }
    }
    public static Bitmap Resize(Bitmap input, Size output)
    {
        var result = new Bitmap(output.Width, output.Height, PixelFormat.Format32bppRgb);
        try
        {
            // The smaller ratio makes the image fit inside the output. For example, 1000 × 500
            // into 1920 × 1080 gives ratios 1.92 and 2.16, so the scale is 1.92, the image becomes
            // 1920 × 960, and the offset is (0, 60).
            double scale = Math.Min(output.Width / (double)input.Width, output.Height / (double)input.Height);
            int width = Math.Max(1, (int)Math.Round(input.Width * scale)), height = Math.Max(1, (int)Math.Round(input.Height * scale));
            var target = new Rectangle((output.Width - width) / 2, (output.Height - height) / 2, width, height);
            using (var graphics = Graphics.FromImage(result)) using (var attributes = new ImageAttributes())
            {
                // Mirrored wrapping keeps bicubic sampling at the edges from blending in pixels
                // from outside the source.
                attributes.SetWrapMode(WrapMode.TileFlipXY);
                // This color fills the bars left around the scaled image.
                graphics.Clear(Color.FromArgb(26, 33, 46)); graphics.InterpolationMode = InterpolationMode.HighQualityBicubic; graphics.PixelOffsetMode = PixelOffsetMode.Half;
                graphics.DrawImage(input, target, 0, 0, input.Width, input.Height, GraphicsUnit.Pixel, attributes);
            }
            return result;
        }
        catch { result.Dispose(); throw; }
    }
}
