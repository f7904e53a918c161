/*
 * Tests drive the selection overlay, the editor and the output resolution dialog by calling their
 * protected mouse and key handlers through reflection, on bitmaps filled in memory, instead of
 * sending real input. Each test builds its own forms and never shows the selection. The pointer
 * test moves the real X pointer with xdotool. The resolution test writes to the per-user registry
 * key and removes its values in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

/// <summary>The overlay, the editor and the output resolution dialog, joined as Snip joins them.</summary>
public class EditorTests : IDisposable
{
    /// <summary>
    /// Disposes every form still open after each test, so windows a test leaves behind do not reach
    /// the next one.
    /// </summary>
    public void Dispose() { Drive.CloseForms(); }

    /// <summary>
    /// Sends one left-button click straight to the named handler, outside any message loop.
    /// </summary>
    static void Mouse(Control control, string action, Point at)
    {
        Drive.Call(control, action, new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0));
    }

    [Fact]
    public void SelectedRegionOpensInTheEditor()
    {
        Bitmap snapshot = Drive.Filled(200, 150, Color.White);
        using (Graphics graphics = Graphics.FromImage(snapshot)) graphics.FillRectangle(Brushes.Blue, 40, 30, 40, 40);
        var bounds = new Rectangle(0, 0, 200, 150);
        using (var selection = new Selection(snapshot, bounds, new Shortcuts(), new List<SnipHistoryEntry>(), null))
        {
            // The drag runs from bottom-right to top-left, and the asserts expect the region to be
            // normalized to the 40×40 blue square at (40,30), so both corners of the capture are
            // blue.
            Mouse(selection, "OnMouseDown", new Point(80, 70));
            Mouse(selection, "OnMouseUp", new Point(40, 30));
            Assert.Equal(DialogResult.OK, selection.DialogResult);
            using (Bitmap capture = selection.GetCapture())
            {
                Assert.Equal(new Size(40, 40), capture.Size);
                Assert.Equal(Color.Blue.ToArgb(), capture.GetPixel(0, 0).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), capture.GetPixel(39, 39).ToArgb());
            }
            // The editor gets the whole snapshot plus the selection's box and screen origin, and
            // Output(true) must crop to the same 40×40 square.
            using (var editor = new Editor(snapshot, delegate { }, delegate { }, new Shortcuts(), () => true, new OutputResolution(false), selection.RegionBox, bounds.Location))
            using (var output = (Bitmap)Drive.Call(editor, "Output", true))
            {
                Assert.Equal(new Size(40, 40), output.Size);
                Assert.Equal(Color.Blue.ToArgb(), output.GetPixel(39, 39).ToArgb());
            }
        }
    }

    [Fact]
    public void PointerToggleDrawsThePointerIntoTheSnapshot()
    {
        Drive.Tool("xdotool", "mousemove 100 80");
        Rectangle bounds = SystemInformation.VirtualScreen;
        foreach (bool toggled in new[] { false, true })
        {
            Bitmap snapshot = Drive.Filled(bounds.Width, bounds.Height, Color.White);
            using (CapturedPointer pointer = CapturedPointer.Create(snapshot, bounds.Location))
            using (var selection = new Selection(snapshot, bounds, new Shortcuts(), new List<SnipHistoryEntry>(), pointer))
            {
                // Oemtilde must be a handled key. The scan below covers a 32×32 square around
                // (100,80), where the pointer was moved, and expects it to differ from white only
                // when the toggle was pressed.
                if (toggled) Assert.True(Drive.Key(selection, Keys.Oemtilde));
                selection.ApplyPointerToSnapshot();
                bool drawn = false;
                for (int x = 84; x < 116; x++)
                    for (int y = 64; y < 96; y++) drawn |= snapshot.GetPixel(x, y).ToArgb() != Color.White.ToArgb();
                Assert.Equal(toggled, drawn);
            }
        }
    }

    [Fact]
    public void EditorDrawsUndoesAndHandsOnItsOutput()
    {
        Bitmap pinned = null, remembered = null;
        // The output resolution of 70×50 is half the 140×100 image, so only the clipboard copy is
        // scaled, while the pinned and remembered bitmaps keep the full size.
        var editor = new Editor(Drive.Filled(140, 100, Color.White), delegate(Bitmap output) { pinned = output; },
            delegate(Bitmap output) { remembered = (Bitmap)output.Clone(); }, new Shortcuts(), () => true, new OutputResolution(new Size(70, 50)));
        editor.Show();
        var strip = Drive.Get<ToolStrip>(editor, "strip");
        Func<string, ToolStripItem> tool = name => strip.Items.Cast<ToolStripItem>().First(item => (string)item.Tag == name);
        tool("Box").PerformClick();
        var canvas = Drive.Get<Control>(editor, "canvas");
        // Canvas points are offset by the image's place on the canvas, so the box runs from image
        // point (10,10) to (50,40).
        Point origin = ((Rectangle)Drive.Call(editor, "Target")).Location;
        Mouse(canvas, "OnMouseDown", new Point(origin.X + 10, origin.Y + 10));
        Mouse(canvas, "OnMouseMove", new Point(origin.X + 50, origin.Y + 40));
        Mouse(canvas, "OnMouseUp", new Point(origin.X + 50, origin.Y + 40));
        // Image point (10,25) lies on the box's left edge, halfway down, so it turns white again
        // once the box is undone.
        Func<int> edge = () => { using (var output = (Bitmap)Drive.Call(editor, "Output", false)) return output.GetPixel(10, 25).ToArgb(); };
        Assert.NotEqual(Color.White.ToArgb(), edge());
        Drive.Key(editor, Keys.Control | Keys.Z);
        Assert.Equal(Color.White.ToArgb(), edge());
        Drive.Key(editor, Keys.Control | Keys.Y);
        Assert.NotEqual(Color.White.ToArgb(), edge());

        tool("Pin").PerformClick();
        Assert.Equal(new Size(140, 100), pinned.Size);
        Assert.NotEqual(Color.White.ToArgb(), pinned.GetPixel(10, 25).ToArgb());
        // Ctrl+C must copy at 70×50, hand a clone to the second callback and dispose the editor.
        Drive.Key(editor, Keys.Control | Keys.C);
        using (Image copied = Clipboard.GetImage()) Assert.Equal(new Size(70, 50), copied.Size);
        Assert.Equal(new Size(140, 100), remembered.Size);
        Assert.True(editor.IsDisposed);
    }

    /// <summary>Fills in and saves the output resolution dialog once it shows.</summary>
    static void SaveResolution(bool original, int width, int height)
    {
        // Soon is queued before the modal Show call, so its timer fires inside the dialog's own
        // loop.
        Drive.Soon(delegate
        {
            Form dialog = Application.OpenForms.Cast<Form>().Last(form => form.Text.EndsWith("Output resolution"));
            dialog.Controls.OfType<CheckBox>().Single().Checked = original;
            NumericUpDown[] sides = dialog.Controls.OfType<NumericUpDown>().ToArray();
            // The first box holds the width and the second the height, in control order.
            sides[0].Value = width; sides[1].Value = height;
            dialog.Controls.OfType<Button>().First(button => button.Text == "Save").PerformClick();
        });
        new OutputResolution(true).Show(null);
    }

    [Fact]
    public void OutputResolutionIsSavedAndChecked()
    {
        try
        {
            SaveResolution(false, 1280, 720);
            Assert.Equal(new Size(1280, 720), new OutputResolution(true).Size);
            SaveResolution(true, 1280, 720);
            // Choosing the original resolution reads back as Size.Empty.
            Assert.Equal(Size.Empty, new OutputResolution(true).Size);
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Capture"))
            {
                // A stored 8192×8192 also reads back as Size.Empty.
                key.SetValue("OutputWidth", 8192); key.SetValue("OutputHeight", 8192);
            }
            Assert.Equal(Size.Empty, new OutputResolution(true).Size);
        }
        finally
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Capture"))
            {
                key.DeleteValue("OutputWidth", false); key.DeleteValue("OutputHeight", false);
            }
        }
    }
}
