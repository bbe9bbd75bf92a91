/* Stand-in for the Windows User32 functions that the window programs' Util classes call
   (Util.EnableCloseButton). Under Mono there is no Windows system menu: here a window's system menu
   is its handle, with one item, Close, whose grayed state is kept in a small table. Built with gcc
   into libUser32.so beside each window program (stubs/User32.targets). */
#include <stdint.h>

#define SC_CLOSE 0xF060
#define MF_GRAYED 1

static struct { intptr_t menu; unsigned state; } items[64];

static unsigned *state_of(intptr_t menu)
{
    int i;
    for (i = 0; i < 64 && items[i].menu != 0 && items[i].menu != menu; i++)
        ;
    if (i == 64)
        i = 63;
    items[i].menu = menu;
    return &items[i].state;
}

intptr_t GetSystemMenu(intptr_t hWnd, int bRevert) { return hWnd; }

int GetMenuItemCount(intptr_t hMenu) { return hMenu == 0 ? -1 : 1; }

intptr_t GetMenuItemID(intptr_t hMenu, int nPos) { return nPos == 0 ? SC_CLOSE : -1; }

/* Returns the item's previous state, as Windows does, or -1 for an item that does not exist. */
int EnableMenuItem(intptr_t hMenu, intptr_t uIDEnableItem, unsigned uEnable)
{
    unsigned *state, previous;
    if (hMenu == 0 || uIDEnableItem != SC_CLOSE)
        return -1;
    state = state_of(hMenu);
    previous = *state;
    *state = uEnable & MF_GRAYED;
    return (int)previous;
}
