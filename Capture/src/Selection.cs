/*
 * Shows a frozen screen image under a dark translucent overlay and lets the user pick a rectangle
 * by dragging, nudging with keys or selecting a whole screen. The form closes with OK or Cancel,
 * and the caller then reads RegionBox or GetCapture. For each WM_PAINT, WndProc saves the update
 * region's scan rectangles, OnPaint draws each one through PaintPatch, and every state change
 * invalidates only the area it altered. A replay mode steps through history entries and draws a
 * saved image in place of the live selection, restoring the saved live box on exit. A hint label,
 * and an optional info panel, follow the screen under the cursor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

sealed class Selection : Form {
    /// <summary>
    /// Client coordinates equal pixel coordinates in this bitmap, so its size is the range that
    /// Limit and MoveRegion clamp to.
    /// </summary>
    readonly Bitmap snapshot;
    /// <summary>
    /// Built on first paint as the snapshot with the overlay applied; owned and disposed by this
    /// form.
    /// </summary>
    Bitmap dimmed;
    readonly IList<SnipHistoryEntry> history;
    readonly CapturedPointer pointer;
    readonly Shortcuts shortcuts;
    readonly Font label = new Font("Segoe UI", 11f);
    /// <summary>
    /// Measured once from the snapshot's own size text, so the live size label during a drag needs
    /// no remeasuring on each move; the box never exceeds the snapshot.
    /// </summary>
    readonly Size sizeHint;
    bool tracking, includePointer, showInfo;
    /// <summary>
    /// -1 means the live selection; any other value indexes history.
    /// </summary>
    int replayIndex = -1;
    Point start;
    /// <summary>
    /// hintScreen is in screen coordinates; hintBounds and infoBounds are client coordinates;
    /// liveRegion keeps the live box while replaying.
    /// </summary>
    Rectangle hintScreen, hintBounds, infoBounds, liveRegion;
    string hintText, infoText;
    /// <summary>
    /// Non-null only while base.WndProc handles a WM_PAINT whose update region is complex.
    /// </summary>
    RectangleF[] paintPatches;

    [DllImport("gdi32.dll")]
    static extern IntPtr CreateRectRgn(int left, int top, int right, int bottom);
    [DllImport("user32.dll")]
    static extern int GetUpdateRgn(IntPtr window, IntPtr region, bool erase);
    [DllImport("gdi32.dll")]
    static extern bool DeleteObject(IntPtr handle);

    /// <summary>
    /// Client-coordinate selection, changed only through SetRegion; empty means nothing is
    /// selected.
    /// </summary>
    public Rectangle RegionBox { get; private set; }
    public bool IsReplay { get { return replayIndex >= 0; } }

    /// <summary>
    /// The caller keeps ownership of image; Dispose does not release it.
    /// </summary>
    public Selection(Bitmap image, Rectangle bounds, Shortcuts shortcuts,
                     IList<SnipHistoryEntry> history, CapturedPointer pointer) {
        snapshot = image;
        this.shortcuts = shortcuts;
        this.history = history;
        this.pointer = pointer;
        sizeHint = TextRenderer.MeasureText(snapshot.Width + " × " + snapshot.Height, label);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = bounds;
        AutoScaleMode = AutoScaleMode.None;
        TopMost = true;
        ShowInTaskbar = false;
        DoubleBuffered = true;
        // Opaque skips background erasing because PaintPatch covers every damaged pixel with the
        // dimmed image.
        SetStyle(ControlStyles.Opaque, true);
        Cursor = Cursors.Cross;
        KeyPreview = true;
        // Runs last because hint placement subtracts the form's Left and Top, which Bounds has
        // just set.
        UpdateHint(Cursor.Position);
        Shown += delegate { Activate(); };
    }

    /// <summary>
    /// Orders the corners whatever the drag direction, e.g. (30,40) and (10,5) give 10,5 with size
    /// 20 × 35.
    /// </summary>
    public static Rectangle Box(Point a, Point b) {
        return Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
                                  Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
    }

    /// <summary>
    /// The overlay is rendered into dimmed once, so later paints are plain pixel copies.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) {
        if (dimmed == null) {
            dimmed = new Bitmap(snapshot.Width, snapshot.Height,
                                PixelFormat.Format32bppRgb);
            using (Graphics graphics = Graphics.FromImage(dimmed))
            using (var brush = new SolidBrush(Color.FromArgb(145, 12, 18, 28))) {
                graphics.DrawImageUnscaled(snapshot, 0, 0);
                graphics.FillRectangle(brush, 0, 0, dimmed.Width, dimmed.Height);
            }
        }
        Graphics g = e.Graphics;
        // Nearest-neighbour with half-pixel offset keeps 1:1 copies exact, so adjacent patches
        // meet without blurred seams.
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        // Without scans the clip rectangle is the whole damage; with them each scan is clipped and
        // painted alone, so the untouched interior of a bounding box is not redrawn.
        if (paintPatches == null) {
            PaintPatch(g, e.ClipRectangle);
            return;
        }
        foreach (RectangleF area in paintPatches) {
            Rectangle rect = Rectangle.Intersect(Rectangle.Round(area), e.ClipRectangle);
            if (rect.Width <= 0 || rect.Height <= 0) continue;
            GraphicsState state = g.Save();
            g.SetClip(rect, CombineMode.Intersect);
            PaintPatch(g, rect);
            g.Restore(state);
        }
    }

    /// <summary>
    /// Draws the layers in order so that later ones cover earlier ones: the dimmed base, then the
    /// bright selection or the replay image, the border, the hint and the info panel.
    /// </summary>
    void PaintPatch(Graphics g, Rectangle damaged) {
        // Damage outside the snapshot gets nothing drawn.
        damaged.Intersect(new Rectangle(Point.Empty, snapshot.Size));
        if (damaged.Width <= 0 || damaged.Height <= 0) return;
        DrawPatch(g, dimmed, damaged);
        Rectangle selected = RegionBox;
        if (selected.Width > 0 && selected.Height > 0) {
            Rectangle visible = Rectangle.Intersect(selected, damaged);
            // The replay image is stretched into the whole box but clipped to the damaged part, so
            // partial repaints stay consistent with full ones.
            if (IsReplay && visible.Width > 0 && visible.Height > 0) {
                Bitmap capture = history[replayIndex].Image;
                GraphicsState state = g.Save();
                g.SetClip(visible, CombineMode.Intersect);
                g.DrawImage(capture, selected, 0,0, capture.Width,capture.Height,
                            GraphicsUnit.Pixel);
                g.Restore(state);
            } else if (!IsReplay) {
                DrawPatch(g, snapshot, visible);
                if (includePointer && pointer != null)
                    pointer.Draw(g, visible, Point.Empty);
            }
            // The 2 px pen straddles the box edge; BorderBounds grows boxes by 2 px so
            // invalidation covers it.
            using (var pen = new Pen(Color.FromArgb(93, 232, 192), 2f))
                g.DrawRectangle(pen, selected);
        }
        if (hintBounds.IntersectsWith(damaged))
            using (var back = new SolidBrush(Color.FromArgb(235, 19, 30, 44)))
                g.FillRectangle(back, hintBounds);
        // The 12 and 8 px text offset matches the 24 by 16 padding added to hintBounds in
        // UpdateHint; PreserveGraphicsClipping keeps the text inside the current patch.
        if (hintBounds.IntersectsWith(damaged))
            TextRenderer.DrawText(g, hintText, label,
                                  new Point(hintBounds.X + 12, hintBounds.Y + 8),
                                  Color.White,
                                  TextFormatFlags.PreserveGraphicsClipping);
        if (showInfo && infoBounds.IntersectsWith(damaged)) {
            using (var back = new SolidBrush(Color.FromArgb(245, 19, 30, 44)))
                g.FillRectangle(back, infoBounds);
            TextRenderer.DrawText(g, infoText, label,
                                  Rectangle.Inflate(infoBounds, -12, -8),
                                  Color.White,
                                  TextFormatFlags.NoPrefix |
                                  TextFormatFlags.PreserveGraphicsClipping);
        }
    }

    /// <summary>
    /// The update region must be read before base.WndProc, whose paint handling validates it.
    /// </summary>
    protected override void WndProc(ref Message message) {
        const int wmPaint = 0x000F;
        if (message.Msg != wmPaint) {
            base.WndProc(ref message);
            return;
        }
        IntPtr region = CreateRectRgn(0, 0, 0, 0);
        try {
            if (region != IntPtr.Zero &&
                GetUpdateRgn(message.HWnd, region, false) == 3) {
                using (var value = Region.FromHrgn(region))
                using (var matrix = new Matrix()) {
                    paintPatches = value.GetRegionScans(matrix);
                }
            }
            base.WndProc(ref message);
        } finally {
            paintPatches = null;
            if (region != IntPtr.Zero) DeleteObject(region);
        }
    }

    /// <summary>
    /// Source and destination are the same rectangle because client and bitmap coordinates
    /// coincide.
    /// </summary>
    static void DrawPatch(Graphics g, Bitmap bitmap, Rectangle rect) {
        if (rect.Width <= 0 || rect.Height <= 0) return;
        g.DrawImage(bitmap, rect, rect, GraphicsUnit.Pixel);
    }

    /// <summary>
    /// The screen is looked up again only when the point leaves the cached one. The hint sits 20 px
    /// inside that screen's top-left corner, converted to client coordinates; e.g. a form at Left
    /// -1920 and a screen at -1920 give x 20.
    /// </summary>
    void UpdateHint(Point screenPoint) {
        Rectangle screen = hintScreen.Contains(screenPoint)
            ? hintScreen : Screen.FromPoint(screenPoint).Bounds;
        // Must run before hintScreen is reassigned, because UpdateInfo compares against it to
        // detect a screen change.
        if (showInfo) UpdateInfo(screen, screenPoint);
        string text = IsReplay ? "History " + (replayIndex + 1) + "/" + history.Count + "  •  Enter to open"
            : tracking ? RegionBox.Width + " × " + RegionBox.Height
            : RegionBox.Width > 1 && RegionBox.Height > 1
                ? RegionBox.Width + " × " + RegionBox.Height + "  •  Enter to edit"
                : "Capture  •  " + UiLanguage.Text("Drag and release to edit") + "  •  "
                  + UiLanguage.Text("Right-click for controls");
        // Returning early keeps ordinary mouse moves from invalidating anything.
        if (hintScreen == screen && text == hintText) return;
        Rectangle old = hintBounds;
        hintScreen = screen;
        hintText = text;
        Size size = tracking ? sizeHint
            : TextRenderer.MeasureText(text, label);
        hintBounds = new Rectangle(screen.Left - Left + 20, screen.Top - Top + 20,
                                   size.Width + 24, size.Height + 16);
        // Both the old and the new rectangles repaint, so a label that moves to another screen
        // leaves no trace.
        if (!old.IsEmpty) Invalidate(old);
        Invalidate(hintBounds);
    }

    /// <summary>
    /// Shows the replay image's full size rather than the possibly scaled box, and the cursor
    /// position relative to its screen.
    /// </summary>
    void UpdateInfo(Rectangle screen, Point position) {
        Size selected = IsReplay ? history[replayIndex].Image.Size : RegionBox.Size;
        string text = string.Format("{0} {1} × {2} px   |   {3} {4} × {5} px\n{6} X {7}, Y {8}   |   {9}: {10}",
                                    UiLanguage.Text("Screen"),
                                    screen.Width, screen.Height,
                                    UiLanguage.Text("Selection"),
                                    selected.Width, selected.Height,
                                    UiLanguage.Text("Cursor"),
                                    position.X - screen.Left, position.Y - screen.Top,
                                    UiLanguage.Text("Include pointer"),
                                    IsReplay ? "as saved" : UiLanguage.Text(includePointer && pointer != null ? "On" : "Off"));
        text += "\n\nW A S D   Move the pointer by 1 px\nArrow keys   Move the selection by 1 px\nCtrl+A   Select this screen   ·   Ctrl+Shift+A   All screens\n, / .   Previous / next capture\n` / !   Show or hide the captured pointer\nEnter   " + UiLanguage.Text("Edit screenshot") + "   ·   " +
                Shortcuts.Display(shortcuts[Command.Close]) + "   " + UiLanguage.Text("Cancel");
        if (screen == hintScreen && text == infoText) return;
        Rectangle old = infoBounds;
        // Layout is recomputed only when first shown or on a screen change. The text wraps at the
        // screen width minus 48, and the panel's width is kept between 425 and the screen width
        // minus 36. For example, a 1920 × 1080 screen at 0,0 with 200 px of text gives a height of
        // 216 at y max(4, 844) = 844.
        if (old.IsEmpty || screen != hintScreen) {
            Size textSize = TextRenderer.MeasureText(text, label,
                new Size(Math.Max(1, screen.Width - 48), int.MaxValue),
                TextFormatFlags.NoPrefix);
            int height = textSize.Height + 16;
            infoBounds = new Rectangle(screen.Left - Left + 20,
                Math.Max(screen.Top + 4, screen.Bottom - 20 - height) - Top,
                Math.Min(screen.Width - 36, Math.Max(textSize.Width + 32, 425)),
                height);
        }
        infoText = text;
        if (!old.IsEmpty && old != infoBounds) Invalidate(old);
        Invalidate(infoBounds);
    }

    /// <summary>
    /// An empty box has no border, so it adds nothing to the damage.
    /// </summary>
    static Rectangle BorderBounds(Rectangle box) {
        return box.Width <= 0 || box.Height <= 0 ? Rectangle.Empty
                                                 : Rectangle.Inflate(box, 2, 2);
    }

    /// <summary>
    /// The area to repaint when the selection changes is the union of the old and new boxes, each
    /// grown by 2 px to cover the 2 px pen, minus their shared interior shrunk by 2 px. For
    /// example, 10,10,150x120 changing to 10,10,155x117 leaves 12..158 by 12..125 untouched, so
    /// only the edges repaint.
    /// </summary>
    static Region ChangedRegion(Rectangle before, Rectangle after) {
        var region = new Region(BorderBounds(before));
        region.Union(BorderBounds(after));
        Rectangle unchangedInterior = Rectangle.Intersect(before, after);
        // Only an interior larger than 4 px in both directions is excluded, so that the shrunk
        // rectangle still has positive size.
        if (unchangedInterior.Width > 4 && unchangedInterior.Height > 4) {
            unchangedInterior.Inflate(-2, -2);
            region.Exclude(unchangedInterior);
        }
        return region;
    }

    /// <summary>
    /// The damage is computed from the old box before RegionBox is reassigned.
    /// </summary>
    void SetRegion(Rectangle next) {
        if (RegionBox == next) return;
        using (Region old = ChangedRegion(RegionBox, next)) {
            RegionBox = next;
            Invalidate(old);
        }
    }

    /// <summary>
    /// The upper bound is inclusive, so a drag can reach the far edge; Box then gives a right edge
    /// equal to the width.
    /// </summary>
    Point Limit(Point p) {
        return new Point(Math.Max(0, Math.Min(snapshot.Width, p.X)),
                         Math.Max(0, Math.Min(snapshot.Height, p.Y)));
    }

    protected override void OnMouseDown(MouseEventArgs e) {
        if (e.Button == MouseButtons.Right) {
            // Hiding the panel clears infoBounds, so the next show recomputes its layout.
            showInfo = !showInfo;
            if (!showInfo) {
                Invalidate(infoBounds);
                infoBounds = Rectangle.Empty;
                infoText = null;
            }
            UpdateHint(PointToScreen(e.Location));
            return;
        }
        // A left press leaves replay, clears the box and captures the mouse so the drag continues
        // outside the form.
        if (e.Button != MouseButtons.Left) return;
        LeaveReplay();
        SetRegion(Rectangle.Empty);
        start = Limit(e.Location);
        tracking = true;
        Capture = true;
        UpdateHint(PointToScreen(e.Location));
    }

    protected override void OnMouseMove(MouseEventArgs e) {
        if (tracking) SetRegion(Box(start, Limit(e.Location)));
        UpdateHint(PointToScreen(e.Location));
    }

    protected override void OnMouseUp(MouseEventArgs e) {
        if (!tracking || e.Button != MouseButtons.Left) return;
        tracking = false;
        Capture = false;
        Rectangle box = Box(start, Limit(e.Location));
        // A box 1 px or thinner counts as a click and is discarded; a real box closes the form
        // with OK.
        SetRegion(box.Width > 1 && box.Height > 1 ? box : Rectangle.Empty);
        if (!RegionBox.IsEmpty)
            DialogResult = DialogResult.OK;
        else
            UpdateHint(PointToScreen(e.Location));
    }

    /// <summary>
    /// Offsets the box and then clamps it inside the canvas. Example: 15,20,30 × 35 moved by
    /// -50,+200 on 100 × 100 gives X max(0, min(70, -35)) = 0 and Y max(0, min(65, 220)) = 65.
    /// </summary>
    static Rectangle MoveRegion(Rectangle source, Size canvas, int x, int y) {
        return new Rectangle(Math.Max(0, Math.Min(canvas.Width - source.Width, source.X + x)),
                             Math.Max(0, Math.Min(canvas.Height - source.Height, source.Y + y)),
                             source.Width, source.Height);
    }

    void Nudge(int x, int y, bool movePointer) {
        if (movePointer) {
            Point point = PointToClient(Cursor.Position);
            // A 1 × 1 box lets MoveRegion clamp the pointer to the snapshot.
            Rectangle current = new Rectangle(point, new Size(1, 1));
            Cursor.Position = PointToScreen(MoveRegion(current, snapshot.Size, x, y).Location);
            if (tracking) SetRegion(Box(start, Limit(PointToClient(Cursor.Position))));
        } else {
            if (RegionBox.Width > 1 && RegionBox.Height > 1) {
                Rectangle before = RegionBox;
                SetRegion(MoveRegion(before, snapshot.Size, x, y));
                // Moving the anchor by the distance actually moved keeps an ongoing drag
                // consistent with the shifted box.
                if (tracking) start.Offset(RegionBox.X - before.X,
                                           RegionBox.Y - before.Y);
                // The replay image is drawn stretched into the box, so its interior changes as
                // well; ChangedRegion repaints only the edges.
                if (IsReplay) Invalidate(RegionBox);
            }
        }
        UpdateHint(Cursor.Position);
    }

    void LeaveReplay() {
        if (!IsReplay) return;
        replayIndex = -1;
        // The whole box showed the replay image and must be redrawn from the snapshot.
        Invalidate(RegionBox);
    }

    void Replay(int direction) {
        if (tracking || history.Count == 0) return;
        // The index is clamped to -1..Count-1; reaching -1 restores the live box that was saved on
        // entry.
        int next = Math.Max(-1, Math.Min(history.Count - 1, replayIndex + direction));
        if (next == replayIndex) return;
        if (!IsReplay) liveRegion = RegionBox;
        Invalidate(RegionBox);
        replayIndex = next;
        if (!IsReplay) {
            SetRegion(liveRegion);
        } else {
            SnipHistoryEntry entry = history[replayIndex];
            // Scales the image down to fit the snapshot, never up; e.g. a 200 × 50 image on 100 ×
            // 100 gives scale 0.5 and a 100 × 25 box, placed at the entry's location and clamped.
            double scale = Math.Min(1.0, Math.Min(
                snapshot.Width / (double)entry.Image.Width,
                snapshot.Height / (double)entry.Image.Height));
            var size = new Size(Math.Max(1, (int)(entry.Image.Width * scale)),
                                Math.Max(1, (int)(entry.Image.Height * scale)));
            SetRegion(MoveRegion(new Rectangle(PointToClient(entry.Location),
                                               size), snapshot.Size, 0, 0));
        }
        // The old box was invalidated before the switch and the new one after, because their
        // contents differ entirely.
        Invalidate(RegionBox);
        UpdateHint(Cursor.Position);
    }

    /// <summary>
    /// The caller owns the returned bitmap. Replay returns a clone of the saved image at full size.
    /// Live mode crops the snapshot and shifts the pointer drawing by the box origin so it lands in
    /// crop coordinates.
    /// </summary>
    public Bitmap GetCapture() {
        if (IsReplay) return (Bitmap)history[replayIndex].Image.Clone();
        var copy = snapshot.Clone(RegionBox, PixelFormat.Format32bppRgb);
        if (includePointer && pointer != null) {
            using (var graphics = Graphics.FromImage(copy))
                pointer.Draw(graphics, RegionBox,
                             new Point(-RegionBox.X, -RegionBox.Y));
        }
        return copy;
    }

    /// <summary>
    /// Draws into the snapshot bitmap itself, which belongs to the caller.
    /// </summary>
    public void ApplyPointerToSnapshot() {
        if (!includePointer || pointer == null) return;
        using (var graphics = Graphics.FromImage(snapshot))
            pointer.Draw(graphics, new Rectangle(Point.Empty, snapshot.Size), Point.Empty);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
        // Checked first so the configurable close key wins over the fixed keys below.
        if (keyData == shortcuts[Command.Close]) {
            DialogResult = DialogResult.Cancel;
            return true;
        }
        switch (keyData) {
            case Keys.Enter:
                if (IsReplay || (RegionBox.Width > 1 && RegionBox.Height > 1))
                    DialogResult = DialogResult.OK;
                return true;
            case Keys.W: Nudge(0, -1, true); return true;
            case Keys.A: Nudge(-1, 0, true); return true;
            case Keys.S: Nudge(0, 1, true); return true;
            case Keys.D: Nudge(1, 0, true); return true;
            case Keys.Up: Nudge(0, -1, false); return true;
            case Keys.Left: Nudge(-1, 0, false); return true;
            case Keys.Down: Nudge(0, 1, false); return true;
            case Keys.Right: Nudge(1, 0, false); return true;
            // Comma raises the history index and period lowers it.
            case Keys.Oemcomma: Replay(1); return true;
            case Keys.OemPeriod: Replay(-1); return true;
            case Keys.Oemtilde:
            case Keys.D1 | Keys.Shift:
            case Keys.Oemtilde | Keys.Shift:
                // The pointer toggle has no effect in replay, where the saved image is shown as it
                // was captured.
                if (!IsReplay) {
                    includePointer = !includePointer;
                    if (pointer != null)
                        Invalidate(Rectangle.Intersect(pointer.Bounds, RegionBox));
                    UpdateHint(Cursor.Position);
                }
                return true;
            case Keys.Control | Keys.A:
            // Ends any drag, then selects the snapshot with Shift, or else the cursor's screen
            // converted to client coordinates and clipped to the snapshot.
            case Keys.Control | Keys.Shift | Keys.A: {
                if (tracking) {
                    tracking = false;
                    Capture = false;
                }
                LeaveReplay();
                var all = new Rectangle(Point.Empty, snapshot.Size);
                Rectangle current = Screen.FromPoint(Cursor.Position).Bounds;
                current.Location = PointToClient(current.Location);
                SetRegion((keyData & Keys.Shift) != 0 ? all
                                                      : Rectangle.Intersect(current, all));
                UpdateHint(Cursor.Position);
                return true;
            }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Self-check that returns false at the first mismatch. It covers the ChangedRegion example
    /// (the interior point 50,50 is excluded, while 163,50 on the new right border and 50,129 on
    /// the old bottom border repaint), MoveRegion clamping, a replay round trip that restores the
    /// live box, and a drag from 5,6 to 35,46 giving 5,6,30 × 40 with OK.
    /// </summary>
    public static bool TestRedraw() {
        using (var change = ChangedRegion(new Rectangle(10, 10, 150, 120),
                                          new Rectangle(10, 10, 155, 117))) {
            if (change.IsVisible(50f, 50f) || !change.IsVisible(163f, 50f) ||
                !change.IsVisible(50f, 129f)) return false;
        }
        var before = new Rectangle(15, 20, 30, 35);
        if (MoveRegion(before, new Size(100, 100), 1, -1) !=
                new Rectangle(16, 19, 30, 35) ||
            MoveRegion(before, new Size(100, 100), -50, 200) !=
                new Rectangle(0, 65, 30, 35)) return false;
        using (var canvas = new Bitmap(100, 100))
        using (var capture = new Bitmap(20, 25)) {
            using (Graphics graphics = Graphics.FromImage(capture))
                graphics.Clear(Color.Lime);
            var history = new List<SnipHistoryEntry> {
                new SnipHistoryEntry { Image = capture,
                    Location = new Point(5, 10) }
            };
            using (var view = new Selection(canvas, new Rectangle(0, 0, 100, 100),
                                            new Shortcuts(), history, null)) {
                view.SetRegion(before);
                view.Replay(1);
                if (!view.IsReplay) return false;
                using (Bitmap captured = view.GetCapture()) {
                    if (captured.Size != capture.Size ||
                        captured.GetPixel(2, 2).ToArgb() !=
                        Color.Lime.ToArgb()) return false;
                }
                view.Replay(-1);
                if (view.IsReplay || view.RegionBox != before) return false;
                view.OnMouseDown(new MouseEventArgs(MouseButtons.Left,
                                                    1, 5, 6, 0));
                view.OnMouseUp(new MouseEventArgs(MouseButtons.Left,
                                                  1, 35, 46, 0));
                return view.DialogResult == DialogResult.OK &&
                    view.RegionBox == new Rectangle(5, 6, 30, 40);
            }
        }
    }

    /// <summary>
    /// The snapshot is not disposed, since the caller supplied it.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposing) {
            label.Dispose();
            if (dimmed != null) dimmed.Dispose();
        }
        base.Dispose(disposing);
    }
}

sealed class BufferedPanel : Panel {
    public BufferedPanel() {
        DoubleBuffered = true;
        // ResizeRedraw makes a resize repaint the whole panel, not just the newly exposed strip.
        ResizeRedraw = true;
        SetStyle(ControlStyles.Selectable, true);
        TabStop = false;
    }
}
