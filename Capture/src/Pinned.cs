using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// A borderless, top-most window that keeps an image on screen. It owns the bitmap and disposes it
/// with the form.
/// </summary>
sealed class Pinned : Form
{
    private readonly Bitmap image;
    private readonly Shortcuts shortcuts;
    private readonly Func<bool> canCapture;
    private double zoom = 1;
    private Point dragStart;

    public Pinned(Bitmap image, Shortcuts shortcuts, Func<bool> canCapture)
    {
        this.image = image;
        this.shortcuts = shortcuts;
        this.canCapture = canCapture;
        Text = "Capture · " + UiLanguage.Text("Pin");
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.None;
        TopMost = true;
        ShowInTaskbar = false;
        DoubleBuffered = true;
        ResizeRedraw = true;
        // The top-left corner starts at the pointer and is moved back into the working area of
        // the screen under it, as far as the image fits.
        Point pointer = Cursor.Position;
        Rectangle work = Screen.FromPoint(pointer).WorkingArea;
        Bounds = new Rectangle(Math.Max(work.Left, Math.Min(pointer.X, work.Right - image.Width)),
            Math.Max(work.Top, Math.Min(pointer.Y, work.Bottom - image.Height)), image.Width, image.Height);
    }

    /// <summary>
    /// Each 120-unit notch multiplies the zoom by 1.25, or divides it, and a smaller delta still
    /// counts as one notch; the zoom stays within 10 %–800 %. The image point under the pointer
    /// stays under it. For example, a 200×100 image at (100,100) and zoom 1, one notch up at
    /// (150,150), gives 250×125 at (88,88).
    /// </summary>
    private static Rectangle Zoom(Rectangle window, Size picture, ref double zoom, int delta, Point pointer)
    {
        if (delta == 0) return window;
        double before = zoom;
        zoom = Math.Max(0.1, Math.Min(8, zoom * Math.Pow(1.25, Math.Sign(delta) * Math.Max(1, Math.Abs(delta) / 120))));
        double x = (pointer.X - window.X) / before, y = (pointer.Y - window.Y) / before;
        return new Rectangle((int)Math.Round(pointer.X - x * zoom), (int)Math.Round(pointer.Y - y * zoom),
            Math.Max(1, (int)Math.Round(picture.Width * zoom)), Math.Max(1, (int)Math.Round(picture.Height * zoom)));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.InterpolationMode = zoom == 1 ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBicubic;
        e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
        e.Graphics.DrawImage(image, ClientRectangle);
        using (Pen frame = new Pen(Color.FromArgb(41, 173, 139)))
            e.Graphics.DrawRectangle(frame, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left) dragStart = e.Location;
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left) Location = new Point(Left + e.X - dragStart.X, Top + e.Y - dragStart.Y);
        base.OnMouseMove(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        Bounds = Zoom(Bounds, image.Size, ref zoom, e.Delta, PointToScreen(e.Location));
        base.OnMouseWheel(e);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == shortcuts[Command.Copy]) { Copy(); return true; }
        if (keyData == shortcuts[Command.Save]) { Save(); return true; }
        if (keyData == shortcuts[Command.Close]) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void Copy()
    {
        if (!canCapture()) return;
        try { Clipboard.SetDataObject(image, true, 5, 100); }
        catch (ExternalException) { MessageBox.Show(this, "Clipboard is busy. Try again.", "Capture"); }
    }

    private void Save()
    {
        if (!canCapture()) return;
        using (SaveFileDialog dialog = new SaveFileDialog { Filter = "PNG image (*.png)|*.png", DefaultExt = "png",
            FileName = "Capture-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") })
            if (dialog.ShowDialog(this) == DialogResult.OK)
                try { image.Save(dialog.FileName, ImageFormat.Png); }
                catch (Exception error) { MessageBox.Show(this, error.Message, "Capture"); }
    }

    /// <summary>
    /// Checks the zoom rule without showing a window, and returns false on the first mismatch.
    /// </summary>
    public static bool TestZoom()
    {
        double zoom = 1;
        if (Zoom(new Rectangle(100, 100, 200, 100), new Size(200, 100), ref zoom, 120, new Point(150, 150))
            != new Rectangle(88, 88, 250, 125)) return false;
        // A small delta still counts as one notch the other way, back to the image size.
        Rectangle back = Zoom(new Rectangle(88, 88, 250, 125), new Size(200, 100), ref zoom, -30, new Point(150, 150));
        if (back != new Rectangle(100, 100, 200, 100)) return false;
        zoom = 7;
        return Zoom(new Rectangle(0, 0, 1400, 700), new Size(200, 100), ref zoom, 240, Point.Empty).Size == new Size(1600, 800);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) image.Dispose();
        base.Dispose(disposing);
    }
}
