/*
 * Supplies the native helpers behind capture. Hotkeys binds global key combinations to a hidden
 * native window and forwards the firing id to a callback, SnipHistoryEntry pairs a past capture
 * with its desktop location and a size estimate, and CapturedPointer copies the area under the
 * mouse cursor out of a screenshot with the cursor drawn in. CapturedPointer.Create must run
 * against a snapshot just taken so the patch lines up with the screen, and Draw later copies
 * whatever part of that patch falls inside a visible region.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

sealed class Hotkeys : NativeWindow, IDisposable
{
    [DllImport("user32.dll", SetLastError = true)]
    static extern bool RegisterHotKey(IntPtr handle, int id, uint modifiers, uint key);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool UnregisterHotKey(IntPtr handle, int id);

    readonly Action<int> action;
    public Hotkeys(Action<int> callback)
    {
        action = callback;
        // The native window exists only to own the hotkeys and receive their messages; it must
        // exist before Register, which uses Handle.
        CreateHandle(new CreateParams { Parent = new IntPtr(-3) });
    }
    public bool Register(int id, Keys key)
    {
        // Keys modifier flags become native modifier bits, with NoRepeat added so holding the keys
        // does not fire repeatedly, and the low 16 bits are the key code; Ctrl+Alt+F3 gives
        // modifiers 0x4003 and key 0x72.
        const uint NoRepeat = 0x4000; uint modifiers = NoRepeat;
        if ((key & Keys.Alt) != 0) modifiers |= 0x0001;
        if ((key & Keys.Control) != 0) modifiers |= 0x0002;
        if ((key & Keys.Shift) != 0) modifiers |= 0x0004;
        return RegisterHotKey(Handle, id, modifiers, (uint)key & 0xffff);
    }
    public void Unregister(int id) { UnregisterHotKey(Handle, id); }
    protected override void WndProc(ref Message m)
    { if (m.Msg == 0x0312) action((int)m.WParam); else base.WndProc(ref m); }
    /// <summary>
    /// Releases ids 1 and 2, the ids CaptureHost registers, before destroying the window.
    /// </summary>
    public void Dispose() { UnregisterHotKey(Handle, 1); UnregisterHotKey(Handle, 2); DestroyHandle(); }
}

sealed class SnipHistoryEntry
{
    public Bitmap Image; public Point Location;
    /// <summary>
    /// Estimated at 4 bytes per pixel whatever the bitmap's actual format; AddHistory trims on this
    /// figure.
    /// </summary>
    public long Bytes { get { return (long)Image.Width * Image.Height * 4; } }
}

sealed class CapturedPointer : IDisposable
{
    public readonly Bitmap Patch;
    public readonly Rectangle Bounds;
    [StructLayout(LayoutKind.Sequential)]
    struct CursorInfo { public int Size, Flags; public IntPtr Cursor; public Point Position; }
    [StructLayout(LayoutKind.Sequential)]
    struct IconInfo { public int IsIcon, HotX, HotY; public IntPtr Mask, Color; }
    [StructLayout(LayoutKind.Sequential)]
    struct NativeBitmap { public int Type, Width, Height, RowBytes; public ushort Planes, BitsPerPixel; public IntPtr Pixels; }
    [DllImport("user32.dll", SetLastError = true)] static extern bool GetIconInfo(IntPtr cursor, out IconInfo info);
    [DllImport("gdi32.dll", EntryPoint = "GetObjectW", SetLastError = true)] static extern int GetBitmap(IntPtr bitmap, int size, out NativeBitmap info);
    [DllImport("gdi32.dll", SetLastError = true)] static extern bool DeleteObject(IntPtr handle);
    [DllImport("user32.dll", SetLastError = true)] static extern bool DrawIconEx(IntPtr dc, int x, int y, IntPtr cursor, int width, int height, uint frame, IntPtr brush, uint flags);
    [DllImport("user32.dll", EntryPoint="GetCursorInfo", SetLastError=true)] static extern bool ReadCursor(ref CursorInfo info);
    CapturedPointer(Bitmap patch, Rectangle bounds) { Patch = patch; Bounds = bounds; }
    public static CapturedPointer Create(Bitmap snapshot, Point desktopOrigin)
    {
        CursorInfo info = new CursorInfo { Size = Marshal.SizeOf(typeof(CursorInfo)) };
        // No patch is made when the cursor cannot be read, the flags' low bit is clear, or there
        // is no cursor handle; callers must handle null.
        if (!ReadCursor(ref info) || (info.Flags & 1) == 0 || info.Cursor == IntPtr.Zero) return null;
        IconInfo icon;
        if (!GetIconInfo(info.Cursor, out icon)) return null;
        try
        {
            // A cursor with no colour bitmap keeps two images stacked in its mask, so only half
            // the mask height is visible.
            NativeBitmap source; IntPtr bitmap = icon.Color != IntPtr.Zero ? icon.Color : icon.Mask;
            if (GetBitmap(bitmap, Marshal.SizeOf(typeof(NativeBitmap)), out source) == 0) return null;
            int visibleHeight = icon.Color == IntPtr.Zero ? source.Height / 2 : source.Height;
            // Screen position minus desktop origin minus hotspot gives the cursor image's top-left
            // in snapshot pixels; e.g. a cursor at (100,50) with hotspot (4,2) on a desktop
            // starting at (-1920,0) lands at (2016,48).
            Rectangle raw = new Rectangle(info.Position.X - desktopOrigin.X - icon.HotX,
                info.Position.Y - desktopOrigin.Y - icon.HotY, source.Width, visibleHeight);
            Rectangle clipped = Rectangle.Intersect(raw, new Rectangle(Point.Empty, snapshot.Size));
            if (clipped.Width <= 0 || clipped.Height <= 0) return null;
            // The patch copies the screen pixels under the cursor and then has the cursor drawn
            // over them at raw minus clipped, which is negative when the cursor hangs off the left
            // or top edge.
            Bitmap patch = snapshot.Clone(clipped, PixelFormat.Format32bppRgb);
            bool drawn;
            try
            {
                using (Graphics graphics = Graphics.FromImage(patch))
                {
                    IntPtr dc = graphics.GetHdc();
                    try { drawn = DrawIconEx(dc, raw.X - clipped.X, raw.Y - clipped.Y, info.Cursor, raw.Width, raw.Height, 0, IntPtr.Zero, 3); }
                    finally { graphics.ReleaseHdc(dc); }
                }
            }
            catch { patch.Dispose(); throw; }
            if (drawn) return new CapturedPointer(patch, clipped);
            patch.Dispose();
            return null;
        }
        finally
        {
            // The bitmaps GetIconInfo returns are deleted on every path, including the early
            // returns.
            if (icon.Mask != IntPtr.Zero) DeleteObject(icon.Mask);
            if (icon.Color != IntPtr.Zero) DeleteObject(icon.Color);
        }
    }
    public void Draw(Graphics graphics, Rectangle visible, Point offset)
    {
        // Bounds and visible share snapshot coordinates; the overlap is read from the patch at its
        // offset from Bounds and drawn shifted by offset. In the self-test, Bounds (5,5,8,8) and
        // visible (10,10,8,8) overlap at (10,10,3,3), read from patch (5,5) and drawn at (0,0), so
        // output pixel (1,1) is red and (4,4) stays white.
        Rectangle drawn = Rectangle.Intersect(Bounds, visible); if (drawn.Width <= 0 || drawn.Height <= 0) return;
        Rectangle source = new Rectangle(drawn.X - Bounds.X, drawn.Y - Bounds.Y, drawn.Width, drawn.Height);
        drawn.Offset(offset); graphics.DrawImage(Patch, drawn, source, GraphicsUnit.Pixel);
    }
    public static bool TestComposite()
    {
        using (CapturedPointer pointer = new CapturedPointer(new Bitmap(8, 8), new Rectangle(5, 5, 8, 8)))
        using (Bitmap output = new Bitmap(8, 8))
        {
            using (Graphics graphics = Graphics.FromImage(pointer.Patch)) graphics.Clear(Color.Red);
            using (Graphics graphics = Graphics.FromImage(output)) { graphics.Clear(Color.White); pointer.Draw(graphics, new Rectangle(10, 10, 8, 8), new Point(-10, -10)); }
            return output.GetPixel(1, 1).ToArgb() == Color.Red.ToArgb() && output.GetPixel(4, 4).ToArgb() == Color.White.ToArgb();
        }
    }
    public void Dispose() { Patch.Dispose(); }
}
