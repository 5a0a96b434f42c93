/* Stand-in for Windows' user32.dll (a host these machines lack), loaded by Mono as libuser32.so.
 * SendMessage answers the window messages Claim Disk sends: -1 for LVM_GETNEXTITEM (nothing is
 * focused, so callers fall back to the selection), 0 for every other message. */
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
