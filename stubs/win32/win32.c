/* Stand-in for the two Windows calls the program's turns reach, kernel32 SetThreadExecutionState and user32
   FlashWindowEx, which Linux has no library for. Mono maps them here through the <dllmap> in src/App.config.
   Build: cc -shared -fPIC -o libstratum-win32.so win32.c */
#include <stdint.h>

/* ES_CONTINUOUS: the state given stays until the next call; without it the call asks once and keeps nothing. */
#define ES_CONTINUOUS 0x80000000u

static uint32_t held = ES_CONTINUOUS;

/* Returns the state held before the call, as Windows does, and holds the new one when it is continuous. */
uint32_t SetThreadExecutionState(uint32_t flags)
{
    uint32_t before = held;
    if (flags & ES_CONTINUOUS)
        held = flags;
    return before;
}

/* FLASHWINFO as the program lays it out: cbSize, hwnd, dwFlags, uCount, dwTimeout. */
typedef struct { uint32_t cbSize; void *hwnd; uint32_t dwFlags; uint32_t uCount; uint32_t dwTimeout; } FLASHWINFO;

/* Returns whether the window was shown active before the call: Mono's windows have no taskbar button to flash,
   so none ever was. */
int FlashWindowEx(FLASHWINFO *info)
{
    (void)info;
    return 0;
}
