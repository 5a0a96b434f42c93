/* Stand-in for Windows' user32.dll (a host these machines lack), loaded by Mono as libuser32.so.
 * SendMessage answers the window messages Claim Disk sends: -1 for LVM_GETNEXTITEM (nothing is
 * focused, so callers fall back to the selection), 0 for every other message (LVM_GETHEADER:
 * Mono's ListView has no native header; LVM_SETITEMSTATE: nor native items).
 * GetWindowLong/SetWindowLong keep each window's values in a small table.
 * DestroyIcon frees an icon handle; under Mono that is the libgdiplus image Bitmap.GetHicon made. */
#include <dlfcn.h>
#include <stdint.h>

#define LVM_GETNEXTITEM 0x100C

intptr_t SendMessage(void *hwnd, int msg, intptr_t wparam, intptr_t lparam)
{
    (void)hwnd; (void)wparam; (void)lparam;
    return msg == LVM_GETNEXTITEM ? -1 : 0;
}

intptr_t SendMessageW(void *hwnd, int msg, intptr_t wparam, intptr_t lparam)
{
    return SendMessage(hwnd, msg, wparam, lparam);
}

intptr_t SendMessageA(void *hwnd, int msg, intptr_t wparam, intptr_t lparam)
{
    return SendMessage(hwnd, msg, wparam, lparam);
}

static struct { void *hwnd; int index; int32_t value; } longs[256];

int32_t GetWindowLong(void *hwnd, int index)
{
    for (int i = 0; i < 256; i++)
        if (longs[i].hwnd == hwnd && longs[i].index == index) return longs[i].value;
    return 0;
}

int32_t SetWindowLong(void *hwnd, int index, int32_t value)
{
    int free_slot = -1;
    for (int i = 0; i < 256; i++) {
        if (longs[i].hwnd == hwnd && longs[i].index == index) {
            int32_t old = longs[i].value;
            longs[i].value = value;
            return old;
        }
        if (free_slot < 0 && !longs[i].hwnd) free_slot = i;
    }
    if (free_slot < 0) return 0;
    longs[free_slot].hwnd = hwnd;
    longs[free_slot].index = index;
    longs[free_slot].value = value;
    return 0;
}

int32_t GetWindowLongA(void *hwnd, int index) { return GetWindowLong(hwnd, index); }
int32_t SetWindowLongA(void *hwnd, int index, int32_t value) { return SetWindowLong(hwnd, index, value); }

int32_t DestroyIcon(void *icon)
{
    static int (*dispose)(void *);
    if (!icon) return 0;
    if (!dispose) {
        void *gdiplus = dlopen("libgdiplus.so.0", RTLD_LAZY | RTLD_NOLOAD);
        if (!gdiplus) gdiplus = dlopen("libgdiplus.so", RTLD_LAZY | RTLD_NOLOAD);
        if (gdiplus) dispose = (int (*)(void *))dlsym(gdiplus, "GdipDisposeImage");
        if (!dispose) return 0;
    }
    return dispose(icon) == 0;
}
