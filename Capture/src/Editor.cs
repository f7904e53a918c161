/*
 * A Windows Forms editor for one captured bitmap. It shows the bitmap, lets the user crop it by
 * dragging corner grips and draw pen strokes, arrows, lines, shapes and text notes over it, and
 * exports the cropped, annotated result to the clipboard, to a PNG file or to the pin callback.
 * All annotation and crop geometry is kept in source-image pixels: Target and PreviewView define
 * the on-canvas rectangle and the image region it shows, and ImagePoint and CanvasPoint convert
 * between them. Canvas mouse handlers choose a drag mode from the state fields cropGrip, adjusting
 * and current. Each finished change becomes an Edit with Undo and Redo closures on two stacks.
 * When a desktop origin is given, the window is borderless and placed over the captured region's
 * screen position, with its toolbar and a small title panel arranged around it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// Owns the bitmap passed to the constructor: Dispose disposes it along with the toolbar images and
/// the header logo.
/// </summary>
internal sealed class Editor : Form
{
    /// <summary>
    /// Fill painted behind text notes, with an alpha of 78 out of 255 so the image still shows
    /// through; IsNoteTint recognises this colour once it is blended over a light image.
    /// </summary>
    static readonly Color NoteBackground = Color.FromArgb(78, 255, 226, 70);
    private readonly Bitmap image;
    private readonly OutputResolution resolution;
    private readonly Action<Bitmap> pin, remember;
    private readonly Shortcuts shortcuts;
    private readonly Func<bool> canCapture;
    private readonly BufferedPanel canvas = new BufferedPanel();
    /// <summary>
    /// Drawn in list order, so later marks appear on top; FindText and FindDrawing scan from the
    /// end so the topmost mark is hit first.
    /// </summary>
    private readonly List<Mark> marks = new List<Mark>();
    /// <summary>
    /// Record pushes onto undo and clears redo; Undo and Redo move an edit between the two stacks
    /// and run the matching closure.
    /// </summary>
    private readonly Stack<Edit> undo = new Stack<Edit>(), redo = new Stack<Edit>();
    private readonly ToolStrip strip = new ToolStrip();
    /// <summary>
    /// When set, this is the screen position of image pixel (0,0) and the form runs in anchored
    /// mode: no border, crop shown at 1:1 at its on-screen place.
    /// </summary>
    private readonly Point? desktopOrigin;
    private readonly Panel footer;
    private Panel header;
    private Bitmap headerLogo;
    private ToolStripLabel cropSizeLabel;
    private readonly List<ToolStripButton> choices = new List<ToolStripButton>();
    /// <summary>
    /// Starts as Pen, which matches choices[1] being checked in the constructor.
    /// </summary>
    private Tool selected = Tool.Pen;
    /// <summary>
    /// current is a mark still being drawn and not yet in marks; active is the selected mark that
    /// shows handles; adjusting is the mark being moved or resized.
    /// </summary>
    private Mark current, active, adjusting;
    /// <summary>
    /// Snapshot taken by BeginMove: AdjustMark offsets from these original points, and FinishMove
    /// compares against them to build the undo entry.
    /// </summary>
    private Point[] originalPoints;
    /// <summary>
    /// handle is -1 for a whole-note move; for a text note it is a corner index in Corners order,
    /// and for other marks 0 (first point) or 1 (last point).
    /// </summary>
    private int handle = -1, originalSize;
    /// <summary>
    /// dragStart is the image point where a move began, textOrigin the note's original top-left,
    /// and inputOrigin the image point where the text box was opened.
    /// </summary>
    private Point dragStart, textOrigin, inputOrigin;
    private TextBox textInput;
    /// <summary>
    /// Defaults for new marks; the mouse wheel changes them through ChangeSize.
    /// </summary>
    private int strokeSize = 3, noteSize = 22;
    private Color color = Color.FromArgb(240, 68, 87);
    /// <summary>
    /// Crop rectangle in source-image pixels; every point handed out by Clamp lies inside it.
    /// </summary>
    private Rectangle crop;
    /// <summary>
    /// Snapshots of crop, PreviewView and Target taken when a crop drag starts, so the
    /// screen-to-image mapping stays fixed while the crop changes under the mouse.
    /// </summary>
    private Rectangle dragCrop, dragView, dragTarget;
    /// <summary>
    /// Mouse position at the start of a crop drag: in screen coordinates in anchored mode, canvas
    /// coordinates otherwise.
    /// </summary>
    private Point cropMouse;
    /// <summary>
    /// -1 when no crop drag is running; otherwise the dragged corner's index in Corners order.
    /// </summary>
    private int cropGrip = -1;
    /// <summary>
    /// When true the whole source image is shown with the area outside the crop dimmed, marks
    /// cannot be selected or drawn, and only crop grips react.
    /// </summary>
    private bool showSource;

    /// <summary>
    /// Optional arguments fall back as follows: no onRemember means exports are not remembered,
    /// canCapture defaults to always true, initialCrop to the whole image, and a null desktop
    /// origin gives a normal centred, resizable window.
    /// </summary>
    public Editor(Bitmap bitmap, Action<Bitmap> onPin, Action<Bitmap> onRemember = null,
        Shortcuts settings = null, Func<bool> canCapture = null, OutputResolution outputResolution = null,
        Rectangle? initialCrop = null, Point? capturedDesktopOrigin = null)
    {
        image = bitmap;
        desktopOrigin = capturedDesktopOrigin;
        crop = initialCrop ?? new Rectangle(Point.Empty, image.Size);
        resolution = outputResolution ?? new OutputResolution(false);
        // Unsubscribed in Dispose so that a resolution object passed in by the caller stops
        // calling into this form once it is gone.
        resolution.Changed += UpdateTitle;
        pin = onPin;
        remember = onRemember;
        shortcuts = settings ?? new Shortcuts();
        this.canCapture = canCapture ?? (() => true);
        // cropSizeLabel does not exist yet at this point, so in anchored mode UpdateTitle runs
        // again once the label has been added.
        UpdateTitle();
        StartPosition = desktopOrigin == null ? FormStartPosition.CenterScreen : FormStartPosition.Manual;
        if (desktopOrigin != null)
        {
            FormBorderStyle = FormBorderStyle.None;
            AutoScaleMode = AutoScaleMode.None;
        }
        // Sizes the window to the crop plus margins, at least 560×180 and at most the working area
        // of the screen under the cursor. For example, a 300×100 crop gives max(560, 316) by
        // max(180, 154), so 560×180. In anchored mode LayoutCaptureWindow later replaces these
        // bounds.
        Rectangle work = Screen.FromPoint(Cursor.Position).WorkingArea;
        ClientSize = new Size(Math.Min(work.Width - 20, Math.Max(560, crop.Width + 16)),
            Math.Min(work.Height - 55, Math.Max(180, crop.Height + 54)));
        if (desktopOrigin == null) MinimumSize = new Size(540, 150);
        canvas.Dock = DockStyle.Fill;
        canvas.BackColor = Color.FromArgb(242, 246, 250);
        canvas.Cursor = Cursors.Cross;
        // Paints in canvas pixels: an optional dimmed full source image, then the crop region,
        // then the marks drawn in image coordinates through a transform, and finally the selection
        // handles and the crop frame on top.
        canvas.Paint += delegate(object sender, PaintEventArgs e)
        {
            Rectangle bounds = Target();
            if (bounds.IsEmpty) return;
            Rectangle view = PreviewView();
            // The crop mapped onto the canvas. Outside source view the view equals the crop, so
            // this matches bounds.
            Rectangle cropBounds = Selection.Box(CanvasPoint(crop.Location),
                CanvasPoint(new Point(crop.Right, crop.Bottom)));
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            if (showSource)
            {
                e.Graphics.DrawImage(image, bounds, view, GraphicsUnit.Pixel);
                // Dims everything in the source preview except the crop area, which is drawn again
                // undimmed just below.
                using (Region muted = new Region(bounds))
                using (SolidBrush dim = new SolidBrush(Color.FromArgb(130, 12, 18, 28)))
                {
                    muted.Exclude(cropBounds);
                    e.Graphics.FillRegion(dim, muted);
                }
            }
            if (cropBounds.Width > 0 && cropBounds.Height > 0)
                e.Graphics.DrawImage(image, cropBounds, crop, GraphicsUnit.Pixel);
            // The transform maps image pixels to canvas pixels: shift to the target origin, scale
            // by target size over view size, and offset by the view origin. The clip hides mark
            // parts that fall outside the crop.
            GraphicsState state = e.Graphics.Save();
            e.Graphics.SetClip(cropBounds);
            e.Graphics.TranslateTransform(bounds.X, bounds.Y);
            e.Graphics.ScaleTransform((float)bounds.Width / view.Width, (float)bounds.Height / view.Height);
            e.Graphics.TranslateTransform(-view.X, -view.Y);
            RenderMarks(e.Graphics);
            // Restoring the state returns to plain canvas pixels, so handles and grips keep a
            // fixed screen size at any zoom.
            e.Graphics.Restore(state);
            if (!showSource && active != null) DrawSelection(e.Graphics);
            DrawCropFrame(e.Graphics, cropBounds);
        };
        canvas.MouseDown += BeginMark;
        // Crop dragging takes priority, then mark moving; otherwise the cursor is updated for what
        // lies under the mouse, and a stroke in progress is extended.
        canvas.MouseMove += delegate(object sender, MouseEventArgs e)
        {
            if (cropGrip >= 0) { AdjustCrop(e.Location); return; }
            if (adjusting != null) { AdjustMark(e.Location); return; }
            int grip = CropGripAt(e.Location);
            if (grip >= 0)
                canvas.Cursor = grip == 0 || grip == 3 ? Cursors.SizeNWSE : Cursors.SizeNESW;
            else if (showSource)
                canvas.Cursor = Cursors.Default;
            else
                canvas.Cursor = HandleAt(e.Location) >= 0 || ((selected == Tool.Text || selected == Tool.Select) && FindText(e.Location) != null)
                    ? Cursors.SizeAll
                    : (selected == Tool.Select ? Cursors.Default : Cursors.Cross);
            if (current == null) return;
            Point point = ImagePoint(e.Location);
            UpdateEndpoint(current, point);
            canvas.Invalidate();
        };
        // Finishes whichever drag is running. A new mark only enters the undo history here, on
        // left-button release.
        canvas.MouseUp += delegate(object sender, MouseEventArgs e)
        {
            if (cropGrip >= 0 && e.Button == MouseButtons.Left) { AdjustCrop(e.Location); FinishCrop(); return; }
            if (adjusting != null && e.Button == MouseButtons.Left) { AdjustMark(e.Location); FinishMove(); return; }
            if (current == null || e.Button != MouseButtons.Left) return;
            UpdateEndpoint(current, ImagePoint(e.Location));
            Mark mark = current;
            current = null;
            // A click without movement leaves a non-pen mark with one point, and that mark is
            // dropped; a one-point pen mark is kept and drawn as a dot.
            if (mark.Points.Count > 1 || mark.Tool == Tool.Pen)
            {
                AddMark(mark);
                active = mark;
            }
            canvas.Invalidate();
            canvas.Capture = false;
        };
        // Finishes a crop or move drag if mouse capture is lost some other way. Both Finish
        // methods clear their state before releasing capture, so the event raised again by that
        // release does nothing.
        canvas.MouseCaptureChanged += delegate
        {
            if (canvas.Capture) return;
            if (cropGrip >= 0) FinishCrop();
            if (adjusting != null) FinishMove();
        };
        canvas.Resize += (sender, e) => PositionTextInput();
        canvas.MouseWheel += delegate(object sender, MouseEventArgs e) { ChangeSize(e.Delta); };
        Controls.Add(canvas);
        // Docked at the bottom in a normal window; in anchored mode LayoutCaptureWindow places it
        // by hand next to the crop.
        footer = new Panel { Dock = desktopOrigin == null ? DockStyle.Bottom : DockStyle.None, Height = 38,
            BackColor = Color.FromArgb(242, 246, 250) };
        Controls.Add(footer);
        // In anchored mode the footer is not docked, so bringing it to the front keeps it painted
        // over the fill-docked canvas.
        if (desktopOrigin != null) footer.BringToFront();
        if (desktopOrigin != null)
        {
            // The header replaces the removed system title bar in anchored mode; it shows the
            // executable's icon and the version.
            header = new Panel { Height = 24, BackColor = Color.FromArgb(242, 246, 250) };
            using (Icon icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath))
                if (icon != null) headerLogo = icon.ToBitmap();
            header.Controls.Add(new PictureBox { Left = 6, Top = 4, Width = 16, Height = 16,
                SizeMode = PictureBoxSizeMode.Zoom, Image = headerLogo });
            header.Controls.Add(new Label { Left = 28, Top = 4, AutoSize = true,
                ForeColor = Color.FromArgb(34, 54, 70), Text = "Capture " + CaptureApp.Version });
            Controls.Add(header);
            header.BringToFront();
        }
        strip.Dock = DockStyle.None;
        strip.GripStyle = ToolStripGripStyle.Hidden;
        strip.Padding = new Padding(5, 3, 5, 3);
        strip.BackColor = Color.FromArgb(242, 246, 250);
        strip.ImageScalingSize = new Size(20, 20);
        strip.ShowItemToolTips = true;
        footer.Controls.Add(strip);
        AddTool("Select object", Tool.Select);
        AddTool("Pen", Tool.Pen);
        AddTool("Arrow", Tool.Arrow);
        AddTool("Line", Tool.Line);
        AddTool("Box", Tool.Box);
        AddTool("Ellipse", Tool.Ellipse);
        AddTool("Triangle", Tool.Triangle);
        AddTool("Diamond", Tool.Diamond);
        AddTool("Text", Tool.Text);
        // Index 1 is the Pen button, added second above, which matches the initial value of
        // selected.
        choices[1].Checked = true;
        // Switching the source view clears the selection; in anchored mode the window is laid out
        // again, centred for the full image or hugging the crop.
        ToolStripButton cropView = Add("Adjust capture bounds", delegate
        {
            showSource = !showSource;
            active = null;
            if (desktopOrigin != null) LayoutCaptureWindow();
            canvas.Invalidate();
        });
        // Runs after the toggle handler registered by Add, so showSource already holds its new
        // value.
        cropView.Click += delegate { cropView.Checked = showSource; };
        Add("Output resolution", delegate { resolution.Show(this, crop.Size); });
        ToolStripButton swatch = Add("Color", delegate
        {
            using (ColorDialog dialog = new ColorDialog { Color = color, FullOpen = true })
                if (dialog.ShowDialog(this) == DialogResult.OK) color = dialog.Color;
        });
        // Runs after the dialog handler registered by Add, so the swatch is redrawn with the newly
        // chosen colour; the old icon bitmap is disposed because ToolbarIcon creates a new one on
        // each call.
        swatch.Click += delegate
        {
            Image previous = swatch.Image;
            swatch.Image = ToolbarIcon("Color");
            previous.Dispose();
        };
        strip.Items.Add(new ToolStripSeparator());
        Add("Undo", Undo);
        Add("Redo", Redo);
        strip.Items.Add(new ToolStripSeparator());
        Add("Copy", Copy);
        Add("Save PNG", Save);
        // Pins the native-size result; the output resolution is not applied.
        Add("Pin", delegate { if (this.canCapture()) pin(Output(false)); });
        if (desktopOrigin != null)
        {
            // Only anchored windows lack a system caption, so there the crop size is shown on the
            // toolbar instead.
            cropSizeLabel = new ToolStripLabel { AutoSize = false, Width = 90 };
            strip.Items.Add(cropSizeLabel);
            ToolStripButton closeCapture = Add("Close", delegate { RequestClose(); });
            closeCapture.Alignment = ToolStripItemAlignment.Right;
            UpdateTitle();
        }
        // Keeps the strip right-aligned in the footer and no wider than the footer; it runs again
        // every time the footer is resized.
        Action align = delegate
        {
            strip.Width = Math.Min(footer.ClientSize.Width, strip.GetPreferredSize(Size.Empty).Width);
            strip.Location = new Point(footer.ClientSize.Width - strip.Width, 0);
        };
        footer.SizeChanged += delegate { align(); };
        align();
        if (desktopOrigin != null) LayoutCaptureWindow();
        // Repeats the anchored layout once the window is shown, and focuses the canvas so
        // mouse-wheel size changes reach it.
        Shown += delegate { if (desktopOrigin != null) LayoutCaptureWindow(); canvas.Focus(); };
        // Refreshes the button texts and the title from UiLanguage.Text each time the window is
        // activated.
        Activated += delegate
        {
            // Only buttons made by IconButton carry their untranslated title as a string Tag;
            // separators and the size label have no Tag and are skipped.
            foreach (ToolStripItem item in strip.Items)
                if (item.Tag is string) TranslateTool(item);
            UpdateTitle();
        };
    }

    /// <summary>
    /// The title shows the crop size, followed by "→ w × h" when an output resolution is set; in
    /// anchored mode the toolbar label repeats the size and uses the full title as its tooltip.
    /// </summary>
    private void UpdateTitle()
    {
        Size output = resolution.Size;
        Text = string.Format("Capture {0} · {1} · {2} × {3}", CaptureApp.Version, UiLanguage.Text("Edit screenshot"), crop.Width, crop.Height);
        if (!output.IsEmpty) Text += string.Format(" → {0} × {1}", output.Width, output.Height);
        if (cropSizeLabel != null)
        {
            cropSizeLabel.Text = string.Format("{0} × {1}", crop.Width, crop.Height);
            cropSizeLabel.ToolTipText = Text;
        }
    }

    /// <summary>
    /// Places the toolbar right-aligned with the frame's right edge inside the working area: 6 px
    /// below the frame if it fits there, otherwise 6 px above, otherwise overlapping the bottom of
    /// the frame.
    /// </summary>
    private static Rectangle PlaceToolbar(Rectangle frame, Rectangle work, Size size)
    {
        int width = Math.Min(size.Width, work.Width);
        int height = Math.Min(size.Height, work.Height);
        // Example: work (-1400,20,1400,860), frame right -280 and width 640 give left = max(-1400,
        // min(0-640, -280-640)) = -920.
        int left = Math.Max(work.Left, Math.Min(work.Right - width, frame.Right - width));
        int below = frame.Bottom + height + 6;
        int above = frame.Top - height - 6;
        // With the same work area, frame (-520,200,240,180) puts "below" at 380+38+6 = 424 ≤ 880,
        // so top = 386. Frame (-200,770,200,100) cannot fit below (914 > 880), so it goes above at
        // 726, giving a bottom edge of 764.
        int top = below <= work.Bottom ? frame.Bottom + 6
            : above >= work.Top ? frame.Top - height - 6
            : Math.Min(work.Bottom - height, frame.Bottom - height - 6);
        return new Rectangle(left, Math.Max(work.Top, top), width, height);
    }

    /// <summary>
    /// Chooses where the header goes: at least 142 px wide (capped at the working-area width) and
    /// left-aligned with the frame. The first candidate that lies fully inside the working area and
    /// does not overlap the toolbar wins, and Empty is returned when none fits.
    /// </summary>
    private static Rectangle PlaceTitleBar(Rectangle frame, Rectangle work, Rectangle toolbar, int height)
    {
        int width = Math.Min(work.Width, Math.Max(frame.Width, 142));
        int left = Math.Max(work.Left, Math.Min(work.Right - width, frame.Left));
        // Candidates are tried in this order: above the frame, above the toolbar, just inside the
        // frame's top, below the toolbar, at the top of the working area, and at its bottom.
        int[] tops = { frame.Top - height - 4, toolbar.Top - height - 4, frame.Top + 5,
            toolbar.Bottom + 4, work.Top, work.Bottom - height };
        foreach (int candidateY in tops)
        {
            Rectangle candidate = new Rectangle(left, candidateY, width, height);
            if (work.Contains(candidate) && !candidate.IntersectsWith(toolbar)) return candidate;
        }
        return Rectangle.Empty;
    }

    /// <summary>
    /// Only called when desktopOrigin is set, which is also the only case in which header exists.
    /// anchor is the crop in screen coordinates, and its monitor's working area bounds the layout.
    /// </summary>
    private void LayoutCaptureWindow()
    {
        Rectangle anchor = crop;
        anchor.Offset(desktopOrigin.Value);
        Rectangle work = Screen.FromRectangle(anchor).WorkingArea;
        // Source view uses a centred window sized for the whole image, with the header across the
        // top and the footer across the bottom.
        if (showSource)
        {
            int width = Math.Min(work.Width, Math.Max(560, image.Width + 16));
            int height = Math.Min(work.Height, Math.Max(180, image.Height + 54));
            Bounds = new Rectangle(work.Left + (work.Width - width) / 2,
                work.Top + (work.Height - height) / 2, width, height);
            footer.Bounds = new Rectangle(0, height - footer.Height, width, footer.Height);
            header.Visible = true;
            header.Bounds = new Rectangle(0, 0, width, header.Height);
            return;
        }
        Rectangle toolbar = PlaceToolbar(anchor, work,
            new Size(strip.GetPreferredSize(Size.Empty).Width, footer.Height));
        Rectangle title = PlaceTitleBar(anchor, work, toolbar, header.Height);
        // The window covers the crop plus a 4 px border, the toolbar and the title if one was
        // placed. The child rectangles are then shifted from screen coordinates to window-relative
        // ones.
        Rectangle window = Rectangle.Union(Rectangle.Inflate(anchor, 4, 4), toolbar);
        if (!title.IsEmpty) window = Rectangle.Union(window, title);
        if (Bounds != window) Bounds = window;
        toolbar.Offset(-window.X, -window.Y);
        footer.Bounds = toolbar;
        // When PlaceTitleBar finds no free spot, the header is hidden instead of overlapping
        // something.
        header.Visible = !title.IsEmpty;
        if (!title.IsEmpty)
        {
            title.Offset(-window.X, -window.Y);
            header.Bounds = title;
        }
    }

    /// <summary>
    /// Tag keeps the untranslated title, which is the key for both ToolbarIcon and TranslateTool;
    /// the button shows only its icon, and the translated text goes to the tooltip and accessible
    /// name.
    /// </summary>
    private ToolStripButton IconButton(string title)
    {
        ToolStripButton button = new ToolStripButton(title, ToolbarIcon(title))
        { Tag = title, DisplayStyle = ToolStripItemDisplayStyle.Image, Padding = new Padding(4, 2, 4, 2) };
        TranslateTool(button);
        return button;
    }

    private static void TranslateTool(ToolStripItem item)
    {
        string text = UiLanguage.Text((string)item.Tag);
        item.Text = text;
        item.ToolTipText = text;
        item.AccessibleName = text;
    }

    /// <summary>
    /// Every action button first commits any open text box, so a note being typed is included
    /// before copy, save, undo and the rest.
    /// </summary>
    private ToolStripButton Add(string title, Action action)
    {
        ToolStripButton button = IconButton(title);
        strip.Items.Add(button);
        button.Click += delegate { FinishText(true); action(); };
        return button;
    }

    /// <summary>
    /// Tool buttons behave like radio buttons: clicking one commits open text, clears the selection
    /// and checks only itself.
    /// </summary>
    private void AddTool(string title, Tool tool)
    {
        ToolStripButton button = IconButton(title);
        choices.Add(button);
        strip.Items.Add(button);
        button.Click += delegate
        {
            FinishText(true);
            selected = tool;
            active = null;
            canvas.Focus();
            canvas.Invalidate();
            foreach (ToolStripButton choice in choices) choice.Checked = choice == button;
        };
    }

    /// <summary>
    /// Draws a 20×20 icon by title; an unknown title gives a blank bitmap. The caller owns the
    /// bitmap, and Dispose releases all toolbar item images. The Color icon depends on the current
    /// color field.
    /// </summary>
    private Bitmap ToolbarIcon(string title)
    {
        Bitmap icon = new Bitmap(20, 20);
        using (Graphics g = Graphics.FromImage(icon))
        using (Pen pen = new Pen(Color.FromArgb(36, 61, 82), 1.65f)
        { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            switch (title)
            {
                case "Close":
                    g.DrawLine(pen, 5, 5, 15, 15); g.DrawLine(pen, 15, 5, 5, 15);
                    break;
                case "Adjust capture bounds":
                    g.DrawLines(pen, new Point[]{ new Point(6, 2), new Point(6, 14), new Point(18, 14) });
                    g.DrawLines(pen, new Point[]{ new Point(2, 6), new Point(14, 6), new Point(14, 18) });
                    break;
                case "Output resolution":
                    g.DrawRectangle(pen, 2, 4, 16, 12); g.DrawLine(pen, 5, 12, 15, 12);
                    g.DrawLine(pen, 7, 12, 7, 9); g.DrawLine(pen, 12, 12, 12, 9);
                    break;
                case "Select object":
                    g.DrawPolygon(pen, new Point[]{ new Point(5, 3), new Point(16, 11), new Point(11, 11), new Point(9, 17) });
                    break;
                case "Pen":
                    g.DrawPolygon(pen, new Point[]{ new Point(4, 16), new Point(5, 11), new Point(13, 3), new Point(17, 7), new Point(9, 15) });
                    g.DrawLine(pen, 11, 5, 15, 9);
                    break;
                case "Arrow":
                    g.DrawLine(pen, 4, 15, 16, 4);
                    g.DrawLines(pen, new Point[]{ new Point(10, 4), new Point(16, 4), new Point(16, 10) });
                    break;
                case "Box": g.DrawRectangle(pen, 3, 4, 14, 12); break;
                case "Line": g.DrawLine(pen, 4, 16, 16, 4); break;
                case "Ellipse": g.DrawEllipse(pen, 3, 4, 14, 12); break;
                case "Triangle": g.DrawPolygon(pen, new Point[]{ new Point(10, 3), new Point(17, 16), new Point(3, 16) }); break;
                case "Diamond": g.DrawPolygon(pen, new Point[]{ new Point(10, 3), new Point(17, 10), new Point(10, 17), new Point(3, 10) }); break;
                case "Text":
                    g.DrawLine(pen, 4, 4, 16, 4);
                    g.DrawLine(pen, 10, 4, 10, 16);
                    g.DrawLine(pen, 7, 16, 13, 16);
                    break;
                case "Color":
                    using (SolidBrush fill = new SolidBrush(color)) g.FillEllipse(fill, 3, 3, 14, 14);
                    g.DrawEllipse(pen, 3, 3, 14, 14);
                    break;
                case "Undo":
                case "Redo":
                    // Redo reuses the Undo drawing mirrored horizontally: shift by the icon width,
                    // then flip the X axis.
                    if (title == "Redo") { g.TranslateTransform(20, 0); g.ScaleTransform(-1, 1); }
                    g.DrawBezier(pen, 4, 8, 13, 6, 17, 9, 17, 15);
                    g.DrawLines(pen, new Point[]{ new Point(8, 4), new Point(4, 8), new Point(8, 12) });
                    break;
                case "Copy":
                    g.DrawLines(pen, new Point[]{ new Point(4,13), new Point(4,3), new Point(13,3) });
                    g.DrawRectangle(pen, 8, 7, 8, 10);
                    break;
                case "Save PNG":
                    g.DrawRectangle(pen, 3, 3, 14, 14);
                    g.DrawLines(pen, new Point[]{ new Point(6,3), new Point(6,8), new Point(13,8), new Point(13,3) });
                    g.DrawRectangle(pen, 7, 12, 6, 5);
                    break;
                case "Pin":
                    g.DrawPolygon(pen, new Point[]{ new Point(8,4), new Point(15,4), new Point(13,7), new Point(13,10),
                        new Point(16,12), new Point(6,12), new Point(9,10), new Point(9,7) });
                    g.DrawLine(pen, 11, 12, 11, 17);
                    break;
            }
        }
        return icon;
    }

    /// <summary>
    /// Image region shown by Target. In anchored mode outside source view it is the crop at 1:1.
    /// During a crop drag the start snapshot is returned so the mapping stays still; otherwise it
    /// is the whole image in source view, else the crop.
    /// </summary>
    private Rectangle PreviewView()
    {
        if (desktopOrigin != null && !showSource) return crop;
        return cropGrip < 0 ? (showSource ? new Rectangle(Point.Empty, image.Size) : crop) : dragView;
    }

    /// <summary>
    /// Canvas rectangle where PreviewView is drawn. In anchored mode outside source view it is the
    /// crop at its screen place, unscaled. Otherwise the view is fitted with an 8 px margin on each
    /// side, never enlarged, and centred. Example: canvas 500×300, view 1000×400 gives fit = min(1,
    /// 0.484, 0.71) = 0.484, so 484×193 at (8,53). Empty means the canvas is 16 px or smaller.
    /// </summary>
    private Rectangle Target()
    {
        if (desktopOrigin != null && !showSource)
        {
            Point topLeft = crop.Location;
            topLeft.Offset(desktopOrigin.Value);
            return new Rectangle(canvas.PointToClient(topLeft), crop.Size);
        }
        if (cropGrip >= 0) return dragTarget;
        if (canvas.Width <= 16 || canvas.Height <= 16) return Rectangle.Empty;
        Rectangle view = PreviewView();
        double fit = Math.Min(1, Math.Min((canvas.Width - 16d) / view.Width, (canvas.Height - 16d) / view.Height));
        int width = Math.Max(1, (int)(view.Width * fit)), height = Math.Max(1, (int)(view.Height * fit));
        return new Rectangle((canvas.Width - width) / 2, (canvas.Height - height) / 2, width, height);
    }

    /// <summary>
    /// Inverse of CanvasPoint, truncating and then clamped into the crop. With target
    /// (8,53,484,193) and view (0,0,1000,400), canvas point (250,150) maps to (500,201). An empty
    /// target yields (0,0) without clamping.
    /// </summary>
    private Point ImagePoint(Point position)
    {
        Rectangle target = Target();
        if (target.IsEmpty) return Point.Empty;
        Rectangle view = PreviewView();
        return Clamp(view.X + (int)((double)(position.X - target.X) * view.Width / target.Width),
            view.Y + (int)((double)(position.Y - target.Y) * view.Height / target.Height));
    }

    /// <summary>
    /// Order is top-left, top-right, bottom-left, bottom-right: an odd index means the right side
    /// and an index of 2 or more means the bottom. ResizeCrop, AdjustMark and the cursor choice all
    /// rely on this.
    /// </summary>
    private static Point[] Corners(Rectangle bounds)
    {
        return new Point[]
        {
            bounds.Location,
            new Point(bounds.Right, bounds.Top),
            new Point(bounds.Left, bounds.Bottom),
            new Point(bounds.Right, bounds.Bottom)
        };
    }

    /// <summary>
    /// Nearest crop corner whose squared canvas distance is under 26 (about a 5 px radius); on a
    /// tie the earlier corner wins, and -1 means none.
    /// </summary>
    private int CropGripAt(Point position)
    {
        if (Target().IsEmpty)
            return -1;
        Point[] corners = Corners(crop);
        int found = -1;
        int best = 26;
        for (int i = 0; i < corners.Length; i++)
        {
            Point point = CanvasPoint(corners[i]);
            int dx = position.X - point.X;
            int dy = position.Y - point.Y;
            int distance = dx * dx + dy * dy;
            if (distance < best)
            {
                found = i;
                best = distance;
            }
        }
        return found;
    }

    private void DrawCropFrame(Graphics g, Rectangle bounds)
    {
        using (Pen frame = new Pen(Color.FromArgb(41, 173, 139)))
        {
            g.DrawRectangle(frame, bounds);
            foreach (Point corner in Corners(bounds))
            {
                Rectangle grip = new Rectangle(corner.X - 4, corner.Y - 4, 8, 8);
                g.FillRectangle(Brushes.White, grip);
                g.DrawRectangle(frame, grip);
            }
        }
    }

    /// <summary>
    /// Moves only the two edges of the dragged corner, keeps them inside the source image, and
    /// keeps at least 2 px of width and height (or the current size if smaller). Example: before
    /// (0,0,140,100), grip 0, delta (6,7) gives (6,7,134,93).
    /// </summary>
    private static Rectangle ResizeCrop(Rectangle before, Size source, int grip, int dx, int dy)
    {
        int left = before.Left;
        int right = before.Right;
        int top = before.Top;
        int bottom = before.Bottom;
        if (grip % 2 == 0) left = Math.Max(0, Math.Min(right - Math.Min(2, before.Width), left + dx));
        else right = Math.Min(source.Width, Math.Max(left + Math.Min(2, before.Width), right + dx));
        if (grip < 2) top = Math.Max(0, Math.Min(bottom - Math.Min(2, before.Height), top + dy));
        else bottom = Math.Min(source.Height, Math.Max(top + Math.Min(2, before.Height), bottom + dy));
        return Rectangle.FromLTRB(left, top, right, bottom);
    }

    /// <summary>
    /// Converts the mouse movement since the drag began into image pixels using the snapshot scale,
    /// and applies it to dragCrop rather than the current crop, so rounding does not build up. In
    /// anchored mode screen coordinates are used because SetCrop moves the window, which shifts
    /// canvas coordinates.
    /// </summary>
    private void AdjustCrop(Point position)
    {
        if (desktopOrigin != null && !showSource) position = canvas.PointToScreen(position);
        int dx = (int)Math.Round((double)(position.X - cropMouse.X) * dragView.Width / dragTarget.Width);
        int dy = (int)Math.Round((double)(position.Y - cropMouse.Y) * dragView.Height / dragTarget.Height);
        SetCrop(ResizeCrop(dragCrop, image.Size, cropGrip, dx, dy));
    }

    /// <summary>
    /// Equal values are ignored. Also serves as the target of crop undo and redo, so the title and
    /// the anchored layout follow those as well.
    /// </summary>
    private void SetCrop(Rectangle value)
    {
        if (crop == value) return;
        crop = value;
        UpdateTitle();
        if (desktopOrigin != null && !showSource) LayoutCaptureWindow();
        canvas.Invalidate();
    }

    /// <summary>
    /// Records one edit for the whole drag, from the start rectangle to the final one. Marks keep
    /// their image coordinates and are not moved by a crop change.
    /// </summary>
    private void FinishCrop()
    {
        Rectangle before = dragCrop;
        Rectangle after = crop;
        cropGrip = -1;
        canvas.Capture = false;
        if (before != after) Record(new Edit { Undo = delegate { SetCrop(before); }, Redo = delegate { SetCrop(after); } });
        else canvas.Invalidate();
    }

    /// <summary>
    /// Resolves a left press in priority order: a handle of the selected mark, a crop grip, then
    /// (outside source view and inside the target) an existing note or drawing, and finally a new
    /// text box or a new mark.
    /// </summary>
    private void BeginMark(object sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        FinishText(true);
        canvas.Focus();
        int grip = HandleAt(e.Location);
        if (!showSource && grip >= 0)
        {
            BeginMove(active, grip, e.Location);
            return;
        }
        // This local shadows the field on purpose. The snapshots below must be taken while the
        // field is still -1, because PreviewView and Target return the snapshots once it is set.
        int cropGrip = CropGripAt(e.Location);
        if (cropGrip >= 0)
        {
            dragCrop = crop;
            dragView = PreviewView();
            dragTarget = Target();
            cropMouse = desktopOrigin != null && !showSource ? canvas.PointToScreen(e.Location) : e.Location;
            this.cropGrip = cropGrip;
            canvas.Capture = true;
            return;
        }
        if (showSource) return;
        if (!Target().Contains(e.Location)) return;
        // The Text and Select tools try notes first; the Text tool never selects drawings, and
        // other tools only hit marks of their own kind (see FindDrawing).
        active = selected == Tool.Text || selected == Tool.Select ? FindText(e.Location) : null;
        if (active == null && selected != Tool.Text)
            active = FindDrawing(e.Location);
        canvas.Invalidate();
        if (active != null)
        {
            // Pressing on a note starts a whole-note move at once; a drawing only becomes selected
            // and has to be dragged by a handle.
            if (active.Tool == Tool.Text)
                BeginMove(active, -1, e.Location);
            return;
        }
        if (selected == Tool.Select)
            return;
        if (selected == Tool.Text)
        {
            StartText(ImagePoint(e.Location));
            return;
        }
        Mark mark = new Mark { Tool = selected, Color = color, Size = strokeSize };
        mark.Points.Add(ImagePoint(e.Location));
        current = mark;
        canvas.Capture = true;
    }

    /// <summary>
    /// A pen stroke gains every distinct point. Other tools gain a second point on the first move,
    /// and that point is then overwritten, so shapes always keep exactly two points.
    /// </summary>
    private static void UpdateEndpoint(Mark mark, Point point)
    {
        int last = mark.Points.Count - 1;
        if (last == 0 || mark.Tool == Tool.Pen) { if (mark.Points[last] != point) mark.Points.Add(point); }
        else mark.Points[last] = point;
    }

    /// <summary>
    /// Expects a mark with at least one point. Saves everything that AdjustMark and FinishMove
    /// measure from and captures the mouse.
    /// </summary>
    private void BeginMove(Mark mark, int grip, Point location)
    {
        adjusting = mark;
        handle = grip;
        dragStart = ImagePoint(location);
        originalPoints = mark.Points.ToArray();
        textOrigin = originalPoints[0];
        originalSize = mark.Size;
        canvas.Capture = true;
    }

    /// <summary>
    /// Opens a borderless multi-line box at the clicked image point; Return commits and Escape
    /// cancels, both here and in ProcessCmdKey. The box grows with its text.
    /// </summary>
    private void StartText(Point origin)
    {
        inputOrigin = origin;
        textInput = new TextBox
        {
            ForeColor = color,
            BackColor = Color.FromArgb(255, 247, 208), BorderStyle = BorderStyle.FixedSingle,
            Multiline = true, AcceptsReturn = true, WordWrap = false
        };
        textInput.KeyDown += delegate(object sender, KeyEventArgs e)
        {
            if (e.KeyData != Keys.Return && e.KeyData != Keys.Escape) return;
            e.SuppressKeyPress = true;
            FinishText(e.KeyData == Keys.Return);
        };
        textInput.TextChanged += delegate { PositionTextInput(); };
        canvas.Controls.Add(textInput);
        PositionTextInput();
        textInput.Focus();
    }

    /// <summary>
    /// Keeps the text box the same size as the finished note will appear: the font is noteSize
    /// times the display scale (at least 8 px), and a new Font is created only when that size
    /// changes, with the old one taken from Tag and disposed.
    /// </summary>
    private void PositionTextInput()
    {
        if (textInput == null) return;
        Rectangle bounds = Target();
        float scale = (float)bounds.Height / PreviewView().Height;
        float font = Math.Max(8, noteSize * scale);
        if (textInput.Font.Unit != GraphicsUnit.Pixel
            || Math.Abs(textInput.Font.Size - font) > 0.01f)
        {
            Font replaced = textInput.Tag as Font;
            Font next = NoteFont(font);
            textInput.Font = next;
            textInput.Tag = next;
            if (replaced != null) replaced.Dispose();
        }
        Point start = CanvasPoint(inputOrigin);
        int left = start.X, top = start.Y, width = 100;
        // Width is at least 100 px, or the widest line plus 16. The box is then pulled back inside
        // the canvas, keeping at least 55 px to the right of its left edge.
        foreach (string line in textInput.Lines)
            width = Math.Max(width, TextRenderer.MeasureText(line, textInput.Font).Width + 16);
        textInput.Height = Math.Min(canvas.Height, textInput.Font.Height * Math.Max(1, textInput.Lines.Length) + 6);
        textInput.Location = new Point(Math.Min(left, Math.Max(0, canvas.Width - 55)),
            Math.Min(top, Math.Max(0, canvas.Height - textInput.Height)));
        textInput.Width = Math.Min(width, Math.Max(1, canvas.Width - textInput.Left));
    }

    /// <summary>
    /// Clears textInput before disposing the box, so any nested call returns at the null check.
    /// Text that is empty or only whitespace is dropped; otherwise it becomes a note with the
    /// current colour and noteSize at the point where the box was opened, added through the undo
    /// history and selected.
    /// </summary>
    private void FinishText(bool commit)
    {
        if (textInput == null) return;
        TextBox input = textInput;
        textInput = null;
        string value = input.Text;
        Font preview = input.Tag as Font;
        input.Dispose();
        if (preview != null) preview.Dispose();
        if (!commit || string.IsNullOrWhiteSpace(value)) return;
        Mark note = new Mark { Tool = Tool.Text, Text = value, Color = color, Size = noteSize };
        note.Points.Add(inputOrigin);
        AddMark(note);
        active = note;
        canvas.Focus();
    }

    /// <summary>
    /// Returns the topmost note whose measured bounds contain the point. Measuring uses a Graphics
    /// on the source image, the same as Handles.
    /// </summary>
    private Mark FindText(Point location)
    {
        if (!Target().Contains(location) || marks.Count == 0) return null;
        Point image = ImagePoint(location);
        using (Graphics measure = Graphics.FromImage(this.image))
            for (int i = marks.Count - 1; i >= 0; i--)
            {
                Mark mark = marks[i];
                if (mark.Tool == Tool.Text && NoteBounds(measure, mark).Contains(image)) return mark;
            }
        return null;
    }

    /// <summary>
    /// Pixel units make the font size equal to image pixels whatever the screen DPI, so note size
    /// and output match.
    /// </summary>
    private static Font NoteFont(float size)
    {
        return new Font("Segoe UI", size, FontStyle.Regular, GraphicsUnit.Pixel);
    }

    /// <summary>
    /// Text size plus 8×4 px of padding, matching the +4,+2 offset at which Draw places the text.
    /// </summary>
    private static RectangleF NoteBounds(Graphics graphics, Mark mark)
    {
        SizeF text;
        using (Font font = NoteFont(mark.Size))
            text = graphics.MeasureString(mark.Text, font);
        return new RectangleF(mark.Points[0].X, mark.Points[0].Y, text.Width + 8, text.Height + 4);
    }

    /// <summary>
    /// Forward mapping from image to canvas, rounded: image (500,200) with view (0,0,1000,400) and
    /// target (8,53,484,193) gives (250,150).
    /// </summary>
    private Point CanvasPoint(PointF p)
    {
        Rectangle target = Target();
        Rectangle view = PreviewView();
        return new Point(target.X + (int)Math.Round((p.X - view.X) * target.Width / view.Width),
            target.Y + (int)Math.Round((p.Y - view.Y) * target.Height / view.Height));
    }

    /// <summary>
    /// Non-text marks get two handles, at the first and last point (the ends of a pen stroke). A
    /// note gets its four corners in Corners order.
    /// </summary>
    private Point[] Handles(Mark mark)
    {
        if (mark.Tool != Tool.Text)
            return new Point[]
            {
                CanvasPoint(mark.Points[0]),
                CanvasPoint(mark.Points[mark.Points.Count - 1])
            };
        using (Graphics measure = Graphics.FromImage(image))
        {
            RectangleF bounds = NoteBounds(measure, mark);
            return new Point[]
            {
                CanvasPoint(bounds.Location),
                CanvasPoint(new PointF(bounds.Right, bounds.Top)),
                CanvasPoint(new PointF(bounds.Left, bounds.Bottom)),
                CanvasPoint(new PointF(bounds.Right, bounds.Bottom))
            };
        }
    }

    /// <summary>
    /// Nearest handle of the selected mark within a squared distance below 50 (about a 7 px
    /// radius), or -1.
    /// </summary>
    private int HandleAt(Point p)
    {
        if (active == null) return -1;
        Point[] points = Handles(active);
        int found = -1, best = 50;
        for (int i = 0; i < points.Length; i++)
        {
            int dx = p.X - points[i].X, dy = p.Y - points[i].Y;
            int distance = dx * dx + dy * dy;
            if (distance < best) { found = i; best = distance; }
        }
        return found;
    }

    private void DrawSelection(Graphics g)
    {
        // Notes get a dashed outline between handles 0 and 3; every handle is drawn as a 6 px
        // square.
        Point[] points = Handles(active);
        using (Pen pen = new Pen(Color.FromArgb(19, 119, 191)))
        {
            if (active.Tool == Tool.Text)
            {
                pen.DashStyle = DashStyle.Dash;
                g.DrawRectangle(pen, Selection.Box(points[0], points[3]));
                pen.DashStyle = DashStyle.Solid;
            }
            foreach (Point point in points)
            {
                g.FillRectangle(Brushes.White, point.X - 3, point.Y - 3, 6, 6);
                g.DrawRectangle(pen, point.X - 3, point.Y - 3, 6, 6);
            }
        }
    }

    /// <summary>Find the newest annotation under the pointer, matching the
    /// tool currently in use.</summary>
    private Mark FindDrawing(Point location)
    {
        // The hit width is the stroke width plus 8 canvas pixels converted to image pixels, so
        // small strokes stay easy to pick at any zoom. One-point pen dots are tested instead
        // against a 5 px box in canvas coordinates.
        Point image = ImagePoint(location);
        Rectangle target = Target();
        double scale = (double)target.Width / PreviewView().Width;
        for (int i = marks.Count - 1; i >= 0; i--)
        {
            Mark mark = marks[i];
            if (mark.Tool == Tool.Text || (selected != Tool.Select && mark.Tool != selected)) continue;
            if (mark.Tool == Tool.Pen && mark.Points.Count == 1)
            {
                Point dot = CanvasPoint(mark.Points[0]);
                if (Math.Abs(dot.X - location.X) <= 5 && Math.Abs(dot.Y - location.Y) <= 5) return mark;
                continue;
            }
            // Marks with an empty path, such as a line whose two points are equal, cannot be hit.
            using (GraphicsPath path = Shape(mark))
            using (Pen pen = new Pen(Color.Black, mark.Size + (float)(8 / scale)))
                if (path.PointCount > 0 && path.IsOutlineVisible(image, pen)) return mark;
        }
        return null;
    }

    /// <summary>Move the selected annotation with the mouse.  Text note
    /// corners change the note scale; all points are clamped to the
    /// cropped image.</summary>
    private void AdjustMark(Point location)
    {
        // For a corner drag of a note, the movement is projected onto the note's outward diagonal:
        // scale = 1 + (drag · diagonal) / |diagonal|². Example: before 100×40, corner 3, drag
        // (10,4) gives 1160/11600 = 0.1, so size 22 becomes 24.
        Point image = ImagePoint(location);
        int dx = image.X - dragStart.X, dy = image.Y - dragStart.Y;
        Mark mark = adjusting;
        if (mark.Tool == Tool.Text)
        {
            if (handle < 0)
                mark.Points[0] = Clamp(textOrigin.X + dx, textOrigin.Y + dy);
            else
            {
                using (Graphics measure = Graphics.FromImage(this.image))
                {
                    Mark original = new Mark { Text = mark.Text, Size = originalSize };
                    original.Points.Add(textOrigin);
                    RectangleF before = NoteBounds(measure, original);
                    // -1 marks the left or top side. There, growth is toward negative drag, and
                    // the origin moves by the size difference so the opposite edge stays put.
                    int anchorRight = handle % 2 == 0 ? -1 : 1;
                    int anchorBottom = handle < 2 ? -1 : 1;
                    double scale = 1 + (dx * anchorRight * before.Width + dy * anchorBottom * before.Height)
                        / (before.Width * before.Width + before.Height * before.Height);
                    mark.Size = LimitSize(Tool.Text, (int)Math.Round(originalSize * scale));
                    RectangleF after = NoteBounds(measure, mark);
                    mark.Points[0] = Clamp(
                        textOrigin.X + (anchorRight < 0 ? (int)Math.Round(before.Width - after.Width) : 0),
                        textOrigin.Y + (anchorBottom < 0 ? (int)Math.Round(before.Height - after.Height) : 0));
                }
            }
        }
        else
        {
            // Each point moves by the drag times a weight running from 0 at the first point to 1
            // at the last (reversed for handle 0), so a two-point shape moves only the grabbed end
            // and a pen stroke stretches. Example: handle 0 moved by (-8,5) turns (30,80)-(70,80)
            // into (22,85)-(70,80).
            for (int index = 0; index < originalPoints.Length; index++)
            {
                double amount = originalPoints.Length == 1 ? 1 : (double)index / (originalPoints.Length - 1);
                if (handle == 0) amount = originalPoints.Length == 1 ? 1 : 1 - amount;
                mark.Points[index] = Clamp(originalPoints[index].X + (int)Math.Round(dx * amount),
                    originalPoints[index].Y + (int)Math.Round(dy * amount));
            }
        }
        canvas.Invalidate();
    }

    /// <summary>
    /// Inclusive limits: the largest allowed coordinate is crop.Right - 1 or crop.Bottom - 1.
    /// </summary>
    private Point Clamp(int x, int y)
    {
        return new Point(Math.Max(crop.Left, Math.Min(crop.Right - 1, x)), Math.Max(crop.Top, Math.Min(crop.Bottom - 1, y)));
    }

    /// <summary>
    /// Records an edit only when some point or the size changed. Both closures write back into the
    /// same Mark object, whose point count a move never changes.
    /// </summary>
    private void FinishMove()
    {
        Mark mark = adjusting;
        adjusting = null;
        canvas.Capture = false;
        Point[] before = originalPoints, after = mark.Points.ToArray();
        int beforeSize = originalSize, afterSize = mark.Size;
        originalPoints = null;
        bool changed = beforeSize != afterSize;
        for (int i = 0; i < before.Length; i++) changed |= before[i] != after[i];
        if (changed)
            Record(new Edit
            {
                Undo = delegate { ApplyGeometry(mark, before, beforeSize); },
                Redo = delegate { ApplyGeometry(mark, after, afterSize); }
            });
    }

    private static void ApplyGeometry(Mark mark, Point[] points, int size)
    {
        for (int i = 0; i < points.Length; i++) mark.Points[i] = points[i];
        mark.Size = size;
    }

    private static int LimitSize(Tool tool, int size)
    {
        return tool == Tool.Text ? Math.Max(8, Math.Min(160, size)) : Math.Max(1, Math.Min(40, size));
    }

    /// <summary>
    /// Ignored during a move. It applies to the mark being drawn, else to the selected mark, else
    /// only to the selected tool's default. The new size also becomes the default. One wheel notch
    /// (120) is 1 px for strokes and 2 px for notes, and larger deltas count whole notches, so a
    /// note at 22 goes to 24.
    /// </summary>
    private void ChangeSize(int delta)
    {
        if (delta == 0 || adjusting != null) return;
        Mark mark = current ?? active;
        Tool owner = mark == null ? selected : mark.Tool;
        if (owner == Tool.Select) return;
        int before = mark == null ? (owner == Tool.Text ? noteSize : strokeSize) : mark.Size;
        int after = LimitSize(owner, before + Math.Sign(delta) * Math.Max(1, Math.Abs(delta) / 120) * (owner == Tool.Text ? 2 : 1));
        if (owner == Tool.Text) noteSize = after; else strokeSize = after;
        if (mark == null || before == after) return;
        mark.Size = after;
        // Only a change to an existing selected mark enters the undo history; a mark still being
        // drawn just repaints.
        if (mark == active)
            Record(new Edit { Undo = delegate { mark.Size = before; }, Redo = delegate { mark.Size = after; } });
        else canvas.Invalidate();
    }

    /// <summary>
    /// Shared by the on-screen paint (through its transform) and by Output, so the export matches
    /// the screen.
    /// </summary>
    private void RenderMarks(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        foreach (Mark mark in marks) Draw(g, mark);
        if (current != null) Draw(g, current);
    }

    /// <summary>
    /// Builds the outline in image coordinates from the first and last point (all points for a
    /// pen). Degenerate input gives an empty path, or a plain line when a box shape has zero width
    /// or height. The triangle's apex is at the top centre, and the diamond passes through the edge
    /// midpoints.
    /// </summary>
    private static GraphicsPath Shape(Mark mark)
    {
        GraphicsPath path = new GraphicsPath();
        Point start = mark.Points[0], end = mark.Points[mark.Points.Count - 1];
        Rectangle box = Selection.Box(start, end);
        switch (mark.Tool)
        {
            case Tool.Pen: if (mark.Points.Count > 1) path.AddLines(mark.Points.ToArray()); break;
            case Tool.Arrow:
            case Tool.Line: if (start != end) path.AddLine(start, end); break;
            case Tool.Box:
            case Tool.Ellipse:
            case Tool.Triangle:
            case Tool.Diamond:
            {
                if (box.Width == 0 || box.Height == 0)
                {
                    if (start != end) path.AddLine(start, end);
                    break;
                }
                int centerX = box.Left + box.Width / 2, centerY = box.Top + box.Height / 2;
                if (mark.Tool == Tool.Box) path.AddRectangle(box);
                else if (mark.Tool == Tool.Ellipse) path.AddEllipse(box);
                else if (mark.Tool == Tool.Triangle)
                    path.AddPolygon(new[] { new Point(centerX, box.Top), new Point(box.Right, box.Bottom), new Point(box.Left, box.Bottom) });
                else path.AddPolygon(new[] { new Point(centerX, box.Top), new Point(box.Right, centerY),
                    new Point(centerX, box.Bottom), new Point(box.Left, centerY) });
                break;
            }
        }
        return path;
    }

    /// <summary>
    /// Notes are filled with the tint and then drawn with the text inset. Arrows add a cap that
    /// scales with the pen width. A pen mark with an empty path is drawn as a filled dot of
    /// diameter Size; other marks with empty paths draw nothing.
    /// </summary>
    private void Draw(Graphics g, Mark mark)
    {
        Point p = mark.Points[0];
        if (mark.Tool == Tool.Text)
        {
            using (Font font = NoteFont(mark.Size)) using (SolidBrush ink = new SolidBrush(mark.Color))
            using (SolidBrush paper = new SolidBrush(NoteBackground))
            {
                g.FillRectangle(paper, NoteBounds(g, mark));
                g.DrawString(mark.Text, font, ink, p.X + 4, p.Y + 2);
            }
            return;
        }
        using (GraphicsPath path = Shape(mark))
        using (Pen pen = new Pen(mark.Color, mark.Size) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            if (path.PointCount > 0)
            {
                if (mark.Tool == Tool.Arrow)
                    using (AdjustableArrowCap arrow = new AdjustableArrowCap(3, 4)) { pen.CustomEndCap = arrow; g.DrawPath(pen, path); }
                else g.DrawPath(pen, path);
            }
            else if (mark.Tool == Tool.Pen)
                using (SolidBrush brush = new SolidBrush(mark.Color)) g.FillEllipse(brush, p.X - mark.Size / 2f,
                    p.Y - mark.Size / 2f, mark.Size, mark.Size);
    }

    /// <summary>
    /// Returns a new bitmap that the caller must dispose: the crop region copied without alpha,
    /// with the marks painted after shifting by the crop origin. It is resized only when requested
    /// and when a different output size is set. The intermediate bitmap is disposed on failure and
    /// rethrown.
    /// </summary>
    private Bitmap Output(bool applyResolution = true)
    {
        Bitmap result = image.Clone(crop, PixelFormat.Format32bppRgb);
        try
        {
            using (Graphics g = Graphics.FromImage(result))
            {
                g.TranslateTransform(-crop.Left, -crop.Top);
                RenderMarks(g);
            }
            Size output = resolution.Size;
            if (!applyResolution || output.IsEmpty || output == result.Size) return result;
            Bitmap resized = OutputResolution.Resize(result, output);
            result.Dispose();
            return resized;
        }
        catch
        {
            result.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The mark is already appended here; the Record call only stores the closures. Undoing clears
    /// the selection if that mark was selected.
    /// </summary>
    private void AddMark(Mark mark)
    {
        marks.Add(mark);
        Record(new Edit { Undo = delegate { marks.Remove(mark); if (active == mark) active = null; }, Redo = delegate { marks.Add(mark); } });
    }

    private void Record(Edit edit) { undo.Push(edit); redo.Clear(); canvas.Invalidate(); }
    private void Undo() { if (undo.Count == 0) return; Edit edit = undo.Pop(); edit.Undo(); redo.Push(edit); canvas.Invalidate(); }

    /// <summary>
    /// Ignored while a mark is being drawn or moved. Undo reinserts the mark at its old index, so
    /// the stacking order comes back, and selects it again.
    /// </summary>
    private void DeleteSelected()
    {
        if (active == null || adjusting != null || current != null) return;
        Mark mark = active;
        int index = marks.IndexOf(mark);
        if (index < 0) return;
        marks.RemoveAt(index);
        active = null;
        Record(new Edit
        {
            Undo = delegate { marks.Insert(index, mark); active = mark; },
            Redo = delegate { marks.Remove(mark); if (active == mark) active = null; }
        });
    }

    private void Redo() { if (redo.Count == 0) return; Edit edit = redo.Pop(); edit.Redo(); undo.Push(edit); canvas.Invalidate(); }

    /// <summary>
    /// Uses the clipboard call that keeps the data after exit and retries 5 times, 100 ms apart.
    /// The window closes only when copying succeeds; a busy clipboard raises ExternalException and
    /// the user can try again.
    /// </summary>
    private void Copy()
    {
        if (!canCapture()) return;
        try
        {
            using (Bitmap export = Output())
            {
                Clipboard.SetDataObject(export, true, 5, 100);
                RememberForPin(export);
            }
            Close();
        }
        catch (ExternalException)
        {
            MessageBox.Show(this, "Clipboard is busy. Try again.", "Capture");
        }
    }

    /// <summary>
    /// Suggests a timestamped file name. The window stays open after saving, and any error is shown
    /// as a message.
    /// </summary>
    private void Save()
    {
        if (!canCapture()) return;
        using (SaveFileDialog dialog = new SaveFileDialog { Filter = "PNG image (*.png)|*.png", DefaultExt = "png",
            FileName = "Capture-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") })
            if (dialog.ShowDialog(this) == DialogResult.OK)
                try { using (Bitmap exported = Output()) { exported.Save(dialog.FileName, ImageFormat.Png); RememberForPin(exported); } }
                catch (Exception error) { MessageBox.Show(this, error.Message, "Capture"); }
    }

    /// <summary>
    /// The callback always receives a crop-sized bitmap, rendering a native copy when the export
    /// was resized. The bitmap is disposed right after the call, so a callback that keeps it must
    /// make its own copy.
    /// </summary>
    private void RememberForPin(Bitmap exported)
    {
        if (remember == null) return;
        if (exported.Size == crop.Size) { remember(exported); return; }
        using (Bitmap native = Output(false)) remember(native);
    }

    /// <summary>
    /// While a text box is open only Return and Escape are intercepted; all other keys go to the
    /// box. Otherwise the configurable shortcuts are looked up, and the Close key first clears a
    /// selection before it closes the window.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (textInput != null)
        {
            if (keyData == Keys.Return || keyData == Keys.Escape)
            {
                FinishText(keyData == Keys.Return);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
        if (keyData == shortcuts[Command.Copy] || keyData == shortcuts[Command.QuickCopy]) { Copy(); return true; }
        if (keyData == shortcuts[Command.Save]) { Save(); return true; }
        if (keyData == shortcuts[Command.Undo]) { Undo(); return true; }
        if (keyData == shortcuts[Command.Redo]) { Redo(); return true; }
        if (keyData == shortcuts[Command.Delete] || keyData == shortcuts[Command.DeleteAlternate])
        {
            DeleteSelected();
            return true;
        }
        if (keyData == shortcuts[Command.Close])
        {
            if (active != null)
            {
                active = null;
                canvas.Invalidate();
            }
            else RequestClose();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// With both history stacks empty the window closes at once; otherwise the prompt has to return
    /// Yes, which discards the edits.
    /// </summary>
    private void RequestClose()
    {
        if (undo.Count == 0 && redo.Count == 0)
        {
            Close();
            return;
        }
        using (ExitConfirmation prompt = new ExitConfirmation(shortcuts[Command.Undo]))
            if (prompt.ShowDialog(this) == DialogResult.Yes) Close();
    }

    /// <summary>
    /// Self-check that returns false at the first mismatch. It uses a working area at negative X
    /// and the toolbar examples traced in PlaceToolbar, then checks that the title never leaves the
    /// working area or overlaps the toolbar.
    /// </summary>
    public static bool TestAnchoredLayout()
    {
        Rectangle work = new Rectangle(-1400, 20, 1400, 860);
        Size size = new Size(640, 38);
        Rectangle centerInInvertedDesktop = new Rectangle(-520, 200, 240, 180);
        if (PlaceToolbar(centerInInvertedDesktop, work, size) != new Rectangle(-920, 386, 640, 38))
            return false;
        Rectangle lowerInInvertedDesktop = PlaceToolbar(new Rectangle(-200, 770, 200, 100), work, size);
        if (lowerInInvertedDesktop.Bottom != 764) return false;
        if (!work.Contains(PlaceToolbar(work, work, size))) return false;

        Rectangle[] cases = {
            new Rectangle(-1000, 420, 840, 460),
            new Rectangle(-1000, 25, 840, 855),
            new Rectangle(-1000, 65, 840, 815),
            work
        };
        foreach (Rectangle frame in cases)
        {
            Rectangle toolbar = PlaceToolbar(frame, work, size);
            Rectangle title = PlaceTitleBar(frame, work, toolbar, 24);
            if (title.IsEmpty || !work.Contains(toolbar) || !work.Contains(title)
                || toolbar.IntersectsWith(title)) return false;
        }

        // An anchored editor over crop (20,25,60,50) with origin (100,80) must show the crop at
        // screen (120,105). Dragging the top-left grip by (-10,-15) then gives crop (10,10,70,65)
        // at screen (110,90), and undo must restore it.
        using (Bitmap bitmap = new Bitmap(200, 150))
        using (Editor editor = new Editor(bitmap, delegate { }, null, null, null, null,
            new Rectangle(20, 25, 60, 50), new Point(100, 80)))
        {
            editor.PerformLayout();
            Rectangle target = editor.Target();
            if (editor.canvas.PointToScreen(target.Location) != new Point(120, 105) || target.Size != new Size(60, 50))
                return false;
            Point grip = target.Location;
            editor.BeginMark(editor.canvas, new MouseEventArgs(MouseButtons.Left, 1, grip.X, grip.Y, 0));
            if (editor.cropGrip != 0) return false;
            editor.AdjustCrop(new Point(grip.X - 10, grip.Y - 15));
            editor.FinishCrop();
            target = editor.Target();
            if (editor.canvas.PointToScreen(target.Location) != new Point(110, 90)
                || target.Size != new Size(70, 65)) return false;
            using (Bitmap exported = editor.Output())
                if (exported.Size != target.Size) return false;
            editor.Undo();
            target = editor.Target();
            return editor.canvas.PointToScreen(target.Location) == new Point(120, 105)
                && target.Size == new Size(60, 50);
        }
    }

    /// <summary>
    /// Checks that Output(false) keeps the crop size while Output() applies the set resolution,
    /// even when that swaps the aspect ratio.
    /// </summary>
    public static bool TestPinResolution()
    {
        using (Bitmap source = new Bitmap(80, 40))
        using (Editor editor = new Editor(source, delegate { }, null, null, null, new OutputResolution(new Size(40, 80))))
        {
            using (Bitmap native = editor.Output(false))
            using (Bitmap output = editor.Output())
                return native.Size == new Size(80, 40) && output.Size == new Size(40, 80);
        }
    }

    /// <summary>
    /// Runs on this instance and expects a white 140×100 image, a full-image crop, no marks yet and
    /// a normal docked window; it returns false at the first failed check.
    /// </summary>
    public bool TestDrawing()
    {
        if (!ExitConfirmation.TestUndoKey()) return false;
        Mark box = new Mark { Tool = Tool.Box, Color = Color.Red, Size = 3 };
        box.Points.Add(new Point(4, 4));
        box.Points.Add(new Point(20, 20));
        AddMark(box);
        using (Bitmap first = Output()) if (first.GetPixel(4, 10).ToArgb() != Color.Red.ToArgb()) return false;
        Undo();
        using (Bitmap before = Output()) if (before.GetPixel(4, 10).ToArgb() != Color.White.ToArgb()) return false;
        Redo();
        using (Bitmap after = Output()) if (after.GetPixel(4, 10).ToArgb() != Color.Red.ToArgb()) return false;
        PerformLayout();
        if (canvas.Bottom != strip.Parent.Top || strip.Right != strip.Parent.ClientSize.Width) return false;

        Rectangle noteTarget = Target();
        Point noteStart = new Point(noteTarget.Left + 4, noteTarget.Top + 4);
        Point noteOutside = new Point(noteStart.X + 12, noteStart.Y + 12);
        Point resized = new Point(noteOutside.X + 6, noteOutside.Y + 5);
        selected = Tool.Text;
        BeginMark(canvas, new MouseEventArgs(MouseButtons.Left, 1, noteStart.X, noteStart.Y, 0));
        if (textInput == null || textInput.Parent != canvas) return false;
        textInput.Text = "Test\r\nNote";
        Message enter = new Message();
        ProcessCmdKey(ref enter, Keys.Return);
        if (textInput != null || marks.Count != 2) return false;
        using (Bitmap noteBitmap = Output())
            if (!IsNoteTint(noteBitmap.GetPixel(7, 7))) return false;
        BeginMark(canvas, new MouseEventArgs(MouseButtons.Left, 1, noteOutside.X, noteOutside.Y, 0));
        if (adjusting == null) return false;
        AdjustMark(resized);
        FinishMove();
        Point expected = new Point(10, 9);
        if (marks[1].Points[0] != expected) return false;
        Undo();
        if (marks[1].Points[0] != ImagePoint(noteStart)) return false;
        Redo();
        if (marks[1].Points[0] != expected) return false;
        // One wheel notch on the selected note must raise it from 22 to 24, the text step of 2.
        ChangeSize(120);
        if (marks[1].Size != 24) return false;
        Point handle = Handles(active)[3];
        BeginMove(active, 3, handle);
        AdjustMark(new Point(handle.X + 16, handle.Y + 12));
        FinishMove();
        if (marks[1].Size <= 24) return false;
        Undo();
        if (marks[1].Size != 24) return false;

        Mark line = new Mark { Tool = Tool.Line, Color = Color.Blue, Size = 3 };
        line.Points.Add(new Point(30, 80));
        line.Points.Add(new Point(70, 80));
        AddMark(line);
        active = line;
        // Selecting the line and scrolling one notch down shrinks it from 3 to 2 before its ends
        // are dragged.
        ChangeSize(-120);
        Point endpoint = Handles(line)[0];
        BeginMove(line, 0, endpoint);
        AdjustMark(new Point(endpoint.X - 8, endpoint.Y + 5));
        FinishMove();
        if (line.Size != 2 || line.Points[0] != new Point(22, 85) || line.Points[1] != new Point(70, 80)) return false;
        endpoint = Handles(line)[1];
        BeginMove(line, 1, endpoint);
        AdjustMark(new Point(endpoint.X + 10, endpoint.Y));
        FinishMove();
        if (line.Points[0] != new Point(22, 85) || line.Points[1] != new Point(80, 80)) return false;
        // Reuses the line's two points to check that each other shape tool builds a path with at
        // least two points.
        Tool[] shapes = { Tool.Arrow, Tool.Ellipse, Tool.Triangle, Tool.Diamond };
        foreach (Tool shape in shapes)
        {
            line.Tool = shape;
            using (GraphicsPath path = Shape(line)) if (path.PointCount < 2) return false;
        }
        // Expects Delete and Back to trigger the delete commands, then rebinds Delete to F8
        // through the shortcut indexer and checks that the new key works.
        ProcessCmdKey(ref enter, Keys.Delete);
        if (marks.Contains(line)) return false;
        Undo();
        if (!marks.Contains(line) || active != line) return false;
        ProcessCmdKey(ref enter, Keys.Back);
        if (marks.Contains(line)) return false;
        Undo();
        shortcuts[Command.Delete] = Keys.F8;
        ProcessCmdKey(ref enter, Keys.F8);
        if (marks.Contains(line)) return false;
        Undo();
        Redo();
        if (marks.Contains(line)) return false;

        // Drags the top-left crop grip by (6,7), expecting the ResizeCrop result (6,7,134,93) with
        // the note's position unchanged. The export must have the crop size and still show the
        // note tint near its corner.
        Point corner = CanvasPoint(crop.Location);
        BeginMark(canvas, new MouseEventArgs(MouseButtons.Left, 1, corner.X, corner.Y, 0));
        if (cropGrip != 0) return false;
        AdjustCrop(new Point(corner.X + 6, corner.Y + 7));
        FinishCrop();
        if (crop != new Rectangle(6, 7, 134, 93) || marks[1].Points[0] != expected) return false;
        using (Bitmap cropped = Output())
        {
            if (cropped.Size != crop.Size || !IsNoteTint(cropped.GetPixel(5, 3))) return false;
            using (Bitmap scaled = OutputResolution.Resize(cropped, new Size(300, 150)))
                if (scaled.Size != new Size(300, 150)) return false;
        }
        Undo();
        if (crop != new Rectangle(Point.Empty, image.Size)) return false;
        Redo();
        return crop == new Rectangle(6, 7, 134, 93);
    }

    /// <summary>
    /// Discards any open text box rather than committing it, and disposes the source bitmap, so the
    /// caller must not use that bitmap after the editor is disposed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            resolution.Changed -= UpdateTitle;
            FinishText(false);
            if (headerLogo != null) headerLogo.Dispose();
            foreach (ToolStripItem item in strip.Items)
                if (item.Image != null) item.Image.Dispose();
            image.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Modal prompt shown before closing with edits. Keep returns Cancel and is both the accept and
    /// cancel button, so Enter and Escape keep editing; only Discard returns Yes.
    /// </summary>
    private sealed class ExitConfirmation : Form
    {
        private readonly Keys undoKey;

        public ExitConfirmation(Keys undoKey)
        {
            this.undoKey = undoKey;
            Text = "Capture · " + UiLanguage.Text("Keep your edits?");
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(400, 125);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;
            Button keep = new Button { Text = UiLanguage.Text("Keep editing"), Left = 155, Top = 77, Width = 105, DialogResult = DialogResult.Cancel };
            Button discard = new Button { Text = UiLanguage.Text("Discard edits"), Left = 271, Top = 77, Width = 105, DialogResult = DialogResult.Yes };
            Label message = new Label { Text = UiLanguage.Text("Press Ctrl+Z to return to the editor with all your changes."), Left = 20, Top = 18, Width = 354, Height = 45 };
            Controls.AddRange(new Control[] { message, keep, discard });
            AcceptButton = keep;
            CancelButton = keep;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Ctrl+Z and the configured undo key both act as Keep, as the message tells the user.
            if (keyData == (Keys.Z | Keys.Control) || keyData == undoKey)
            {
                DialogResult = DialogResult.Cancel;
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        public static bool TestUndoKey()
        {
            using (ExitConfirmation prompt = new ExitConfirmation(Keys.F8))
            {
                Message message = new Message();
                if (!prompt.ProcessCmdKey(ref message, Keys.Z | Keys.Control) || prompt.DialogResult != DialogResult.Cancel)
                    return false;
                prompt.DialogResult = DialogResult.None;
                return prompt.ProcessCmdKey(ref message, Keys.F8) && prompt.DialogResult == DialogResult.Cancel;
            }
        }
    }

    /// <summary>
    /// Recognises the note fill blended over a light image. Over white, alpha 78 gives about R 255,
    /// G 246, B 198, which passes because R ≥ 250 and B lies between 180 and 225 and is below G.
    /// </summary>
    private static bool IsNoteTint(Color pixel)
    {
        return pixel.R >= 250 && pixel.G > pixel.B && pixel.B > 180 && pixel.B < 225;
    }

    /// <summary>
    /// Points are in source-image pixels. A note uses Points[0] as its top-left and Size as its
    /// font size in pixels; other marks use Size as the stroke width.
    /// </summary>
    private sealed class Mark
    {
        public Tool Tool;
        public Color Color;
        public string Text;
        public int Size;
        public readonly List<Point> Points = new List<Point>();
    }
    /// <summary>
    /// Pair of closures that capture before and after values; Undo and Redo run them and move the
    /// edit between the stacks.
    /// </summary>
    private sealed class Edit { public Action Undo, Redo; }
    private enum Tool { Select, Pen, Arrow, Line, Box, Ellipse, Triangle, Diamond, Text }
}
