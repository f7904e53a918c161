/*
 * Stand-in for the user32 and gdi32 entry points that Capture calls, for Mono on Linux, where
 * they do not exist. WindowsHost.exe maps the DllImports to this library. It plays the host
 * plainly on the X display: a hotkey is a key grab on the root window, whose presses
 * WaitHotkey hands to WindowsHost.exe; the pointer is the X server's cursor (XFixes), drawn
 * through libgdiplus; paint regions are left to the clip rectangle.
 */
#include <poll.h>
#include <pthread.h>
#include <stdlib.h>
#include <X11/XKBlib.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/Xfixes.h>

static Display *display;
static unsigned numlock;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* Called with the lock held; the display is this library's own connection. */
static Display *open_display(void)
{
    if (display || !(display = XOpenDisplay(NULL))) return display;
    /* A held key then repeats presses without releases, so MOD_NOREPEAT can tell them apart. */
    XkbSetDetectableAutoRepeat(display, True, NULL);
    XModifierKeymap *map = XGetModifierMapping(display);
    KeyCode code = XKeysymToKeycode(display, XK_Num_Lock);
    for (int i = 0; code && i < 8 * map->max_keypermod; i++)
        if (map->modifiermap[i] == code) numlock = 1u << (i / map->max_keypermod);
    XFreeModifiermap(map);
    return display;
}

typedef struct { void *window; int id; unsigned modifiers, key, mask; int code, norepeat, held; } hotkey;
static hotkey hotkeys[64];
static int count;

/* The virtual keys a hotkey may use here; 0 for the others. */
static KeySym key_symbol(unsigned key)
{
    static const struct { unsigned key; KeySym symbol; } named[] = {
        { 0x0D, XK_Return }, { 0x1B, XK_Escape }, { 0x20, XK_space }, { 0x08, XK_BackSpace },
        { 0x2E, XK_Delete }, { 0x2D, XK_Insert }, { 0x24, XK_Home }, { 0x23, XK_End },
        { 0x21, XK_Prior }, { 0x22, XK_Next }, { 0x25, XK_Left }, { 0x26, XK_Up },
        { 0x27, XK_Right }, { 0x28, XK_Down }, { 0x2C, XK_Print }, { 0x13, XK_Pause } };
    if (key >= 0x70 && key <= 0x87) return XK_F1 + (key - 0x70);
    if (key >= 'A' && key <= 'Z') return XK_a + (key - 'A');
    if (key >= '0' && key <= '9') return XK_0 + (key - '0');
    for (size_t i = 0; i < sizeof named / sizeof *named; i++)
        if (named[i].key == key) return named[i].symbol;
    return 0;
}

static int failed;
static XErrorHandler previous;
static int on_error(Display *from, XErrorEvent *error)
{
    if (from != display) return previous ? previous(from, error) : 0;
    failed = 1;
    return 0;
}

/* Each chord is grabbed also with CapsLock and NumLock on, so they do not block it. */
static void grab(int code, unsigned mask, int take)
{
    unsigned locks[] = { 0, LockMask, numlock, LockMask | numlock };
    for (int i = 0; i < 4; i++)
        if (take) XGrabKey(display, code, mask | locks[i], DefaultRootWindow(display), False, GrabModeAsync, GrabModeAsync);
        else XUngrabKey(display, code, mask | locks[i], DefaultRootWindow(display));
}

/* A chord that another registration of this process or another X client holds is refused. */
int RegisterHotKey(void *window, int id, unsigned modifiers, unsigned key)
{
    int slot = count, result = 0, norepeat = (modifiers & 0x4000u) != 0;
    modifiers &= ~0x4000u;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < count; i++) {
        if (hotkeys[i].window == window && hotkeys[i].id == id) slot = i;
        else if (hotkeys[i].modifiers == modifiers && hotkeys[i].key == key) goto done;
    }
    KeySym symbol = key_symbol(key);
    int code = symbol && open_display() ? XKeysymToKeycode(display, symbol) : 0;
    if (slot == (int)(sizeof hotkeys / sizeof *hotkeys) || !code) goto done;
    /* MOD_ALT, MOD_CONTROL, MOD_SHIFT and MOD_WIN */
    unsigned mask = (modifiers & 1 ? Mod1Mask : 0) | (modifiers & 2 ? ControlMask : 0) | (modifiers & 4 ? ShiftMask : 0) | (modifiers & 8 ? Mod4Mask : 0);
    failed = 0;
    previous = XSetErrorHandler(on_error);
    grab(code, mask, 1);
    XSync(display, False);
    XSetErrorHandler(previous);
    if (failed) { grab(code, mask, 0); XFlush(display); goto done; }
    if (slot < count && (hotkeys[slot].code != code || hotkeys[slot].mask != mask)) grab(hotkeys[slot].code, hotkeys[slot].mask, 0);
    hotkeys[slot] = (hotkey){ window, id, modifiers, key, mask, code, norepeat, 0 };
    if (slot == count) count++;
    XFlush(display);
    result = 1;
done:
    pthread_mutex_unlock(&lock);
    return result;
}

int UnregisterHotKey(void *window, int id)
{
    int result = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < count && !result; i++)
        if (hotkeys[i].window == window && hotkeys[i].id == id) {
            grab(hotkeys[i].code, hotkeys[i].mask, 0);
            XFlush(display);
            hotkeys[i] = hotkeys[--count];
            result = 1;
        }
    pthread_mutex_unlock(&lock);
    return result;
}

/* Called with the lock held: reads the queued events up to the first press of a registered chord. */
static int next_press(void **window, int *id)
{
    while (XPending(display)) {
        XEvent event;
        XNextEvent(display, &event);
        if (event.type != KeyPress && event.type != KeyRelease) continue;
        unsigned state = event.xkey.state & (Mod1Mask | ControlMask | ShiftMask | Mod4Mask);
        for (int i = 0; i < count; i++) {
            hotkey *key = &hotkeys[i];
            if (key->code != (int)event.xkey.keycode) continue;
            if (event.type == KeyRelease) { key->held = 0; continue; }
            if (key->mask != state || (key->held && key->norepeat)) continue;
            key->held = 1;
            *window = key->window;
            *id = key->id;
            return 1;
        }
    }
    return 0;
}

/*
 * Gives the window and id of a registered chord pressed since the last call, for WM_HOTKEY, or
 * waits up to 100 ms for the display and answers 0; the caller's thread thus comes back to Mono
 * often, which Mono needs in order to end the process.
 */
int WaitHotkey(void **window, int *id)
{
    pthread_mutex_lock(&lock);
    int pressed = display && next_press(window, id);
    /* With no display yet the fd is -1, which poll skips, so it only waits. */
    struct pollfd wait = { display ? ConnectionNumber(display) : -1, POLLIN, 0 };
    pthread_mutex_unlock(&lock);
    if (!pressed) poll(&wait, 1, 100);
    return pressed;
}

/* A cursor handle: the X server's cursor image as premultiplied ARGB, kept per cursor serial. */
typedef struct cursor { struct cursor *next; unsigned long serial; int width, height, hot_x, hot_y; unsigned pixels[]; } cursor;
static cursor *cursors;

typedef struct { unsigned size, flags; cursor *handle; int x, y; } cursor_info;

int GetCursorInfo(cursor_info *info)
{
    int event, error;
    cursor *found = NULL;
    pthread_mutex_lock(&lock);
    XFixesCursorImage *image = open_display() && XFixesQueryExtension(display, &event, &error) ? XFixesGetCursorImage(display) : NULL;
    if (image) {
        for (found = cursors; found; found = found->next)
            if (found->serial == image->cursor_serial && found->width == image->width && found->height == image->height) break;
        if (!found && (found = malloc(sizeof *found + sizeof(unsigned) * image->width * image->height))) {
            *found = (cursor){ cursors, image->cursor_serial, image->width, image->height, image->xhot, image->yhot };
            for (int i = 0; i < image->width * image->height; i++) found->pixels[i] = (unsigned)image->pixels[i];
            cursors = found;
        }
        /* CURSOR_SHOWING */
        if (found) { info->flags = 1; info->handle = found; info->x = image->x; info->y = image->y; }
        XFree(image);
    }
    pthread_mutex_unlock(&lock);
    return found != NULL;
}

/* A bitmap handle holds its width and height; DeleteObject frees it. */
typedef struct { int icon; unsigned hot_x, hot_y; void *mask, *color; } icon_info;

int GetIconInfo(cursor *handle, icon_info *info)
{
    int *bitmap = malloc(2 * sizeof(int));
    if (!handle || !bitmap) { free(bitmap); return 0; }
    bitmap[0] = handle->width;
    bitmap[1] = handle->height;
    *info = (icon_info){ 0, handle->hot_x, handle->hot_y, NULL, bitmap };
    return 1;
}

typedef struct { int type, width, height, row_bytes; unsigned short planes, bits_per_pixel; void *bits; } bitmap_info;

int GetObjectW(void *handle, int size, bitmap_info *info)
{
    const int *bitmap = handle;
    if (!bitmap || size < (int)sizeof *info) return 0;
    *info = (bitmap_info){ 0, bitmap[0], bitmap[1], 4 * bitmap[0], 1, 32, NULL };
    return sizeof *info;
}

/* Under Mono an HDC is libgdiplus's graphics; a second graphics on it draws while it is out. */
int GdipCreateFromHDC(void *dc, void **graphics);
int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, void *pixels, void **bitmap);
int GdipDrawImageRectI(void *graphics, void *image, int x, int y, int width, int height);
int GdipDeleteGraphics(void *graphics);
int GdipDisposeImage(void *image);

int DrawIconEx(void *dc, int x, int y, cursor *handle, int width, int height, unsigned frame, void *brush, unsigned flags)
{
    (void)frame; (void)brush; (void)flags;
    void *graphics, *image;
    int drawn = 0;
    if (!handle || GdipCreateFromHDC(dc, &graphics) != 0) return 0;
    /* PixelFormat32bppPARGB, as XFixes gives the colours premultiplied by alpha. */
    if (GdipCreateBitmapFromScan0(handle->width, handle->height, 4 * handle->width, 0xE200B, handle->pixels, &image) == 0) {
        drawn = GdipDrawImageRectI(graphics, image, x, y, width ? width : handle->width, height ? height : handle->height) == 0;
        GdipDisposeImage(image);
    }
    GdipDeleteGraphics(graphics);
    return drawn;
}

/* ERROR: no update region is known, so the window paints by its clip rectangle. */
int GetUpdateRgn(void *window, void *region, int erase) { (void)window; (void)region; (void)erase; return 0; }
void *CreateRectRgn(int left, int top, int right, int bottom)
{
    int *region = malloc(4 * sizeof(int));
    if (region) { region[0] = left; region[1] = top; region[2] = right; region[3] = bottom; }
    return region;
}
int DeleteObject(void *handle) { free(handle); return handle != NULL; }
int SetProcessDpiAwarenessContext(void *context) { (void)context; return 1; }
