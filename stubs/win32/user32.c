/* Stand-in for user32.dll (Windows' window manager) on a machine without Windows:
 * the window, message and icon calls that AlroZo and AlroZoSetup declare. There are
 * no native windows or icon resources here, so each call reports success or "nothing found". */
#include <stdint.h>

typedef int32_t BOOL;
typedef uint32_t UINT;
typedef intptr_t LRESULT;

/* Messages (drag the window, cue banners) have no native window to go to: 0 = not handled. */
LRESULT SendMessageW(void *hwnd, UINT msg, intptr_t wparam, intptr_t lparam) { return 0; }
BOOL PostMessageW(void *hwnd, UINT msg, intptr_t wparam, intptr_t lparam) { return 1; }

/* A registered message id lies in 0xC000..0xFFFF and is the same for the same name (UTF-16). */
UINT RegisterWindowMessageW(const uint16_t *name)
{
    uint32_t h = 2166136261u;
    if (!name) return 0;
    while (*name) h = (h ^ *name++) * 16777619u;
    return 0xC000 + h % 0x4000;
}

BOOL SetForegroundWindow(void *hwnd) { return 1; }
BOOL ReleaseCapture(void) { return 1; }
BOOL DestroyIcon(void *hicon) { return 1; }

/* No icon resources can be read here: 0 icons extracted (callers then fall back). */
UINT PrivateExtractIconsW(const void *file, int index, int cx, int cy, void **icons, UINT *ids, UINT n, UINT flags) { return 0; }
