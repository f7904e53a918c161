/*
 * Stand-in for the user32 and gdi32 entry points that Capture calls, for Mono on Linux, where
 * they do not exist. WindowsHost.exe maps the DllImports to this library. It plays the host
 * plainly: hotkeys are recorded and a chord taken by another registration is refused, there is no
 * pointer or icon to read, and paint regions are left to the clip rectangle.
 */
#include <stdlib.h>

typedef struct { void *window; int id; unsigned modifiers, key; } hotkey;
static hotkey hotkeys[64];
static int count;

/* MOD_NOREPEAT (0x4000) only changes repeating, so it is not part of the chord. */
int RegisterHotKey(void *window, int id, unsigned modifiers, unsigned key)
{
    int slot = count;
    modifiers &= ~0x4000u;
    for (int i = 0; i < count; i++) {
        if (hotkeys[i].window == window && hotkeys[i].id == id) slot = i;
        else if (hotkeys[i].modifiers == modifiers && hotkeys[i].key == key) return 0;
    }
    if (slot == (int)(sizeof hotkeys / sizeof *hotkeys)) return 0;
    hotkeys[slot] = (hotkey){ window, id, modifiers, key };
    if (slot == count) count++;
    return 1;
}

int UnregisterHotKey(void *window, int id)
{
    for (int i = 0; i < count; i++)
        if (hotkeys[i].window == window && hotkeys[i].id == id) { hotkeys[i] = hotkeys[--count]; return 1; }
    return 0;
}

int GetCursorInfo(void *info) { (void)info; return 0; }
int GetIconInfo(void *cursor, void *info) { (void)cursor; (void)info; return 0; }
int DrawIconEx(void *dc, int x, int y, void *cursor, int width, int height, unsigned frame, void *brush, unsigned flags)
{ (void)dc; (void)x; (void)y; (void)cursor; (void)width; (void)height; (void)frame; (void)brush; (void)flags; return 0; }
int GetObjectW(void *handle, int size, void *info) { (void)handle; (void)size; (void)info; return 0; }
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
