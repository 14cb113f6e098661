/* Stand-in of the Windows desktop calls for this Linux build: user32's
   GetSystemMetrics, SetWindowLong and GetWindowLong, for a 1920x1080
   screen and windows whose long values (such as the extended style) are
   kept per handle.
   Not Windows code. Built by WinApi.targets. */
#include <pthread.h>
#include "winapi.h"

#define SM_CXSCREEN 0
#define SM_CYSCREEN 1

EXPORT int32_t GetSystemMetrics(int32_t nIndex)
{
    switch (nIndex) {
    case SM_CXSCREEN: return SCREEN_W;
    case SM_CYSCREEN: return SCREEN_H;
    default: return 0;
    }
}

/* Values set by SetWindowLong, keyed by (handle, index); any handle is taken. */
#define MAX_SLOTS 256
static struct { intptr_t hWnd; int32_t index; int32_t value; } slots[MAX_SLOTS];
static int used;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int find_slot(intptr_t hWnd, int32_t nIndex)
{
    for (int i = 0; i < used; i++)
        if (slots[i].hWnd == hWnd && slots[i].index == nIndex)
            return i;
    return -1;
}

/* Stores dwNewLong and returns the previous value (0 if none was set, or if
   the table is full, in which case nothing is stored). */
EXPORT int32_t SetWindowLong(intptr_t hWnd, int32_t nIndex, uint32_t dwNewLong)
{
    int32_t prev = 0;
    pthread_mutex_lock(&lock);
    int i = find_slot(hWnd, nIndex);
    if (i < 0 && used < MAX_SLOTS) {
        i = used++;
        slots[i].hWnd = hWnd;
        slots[i].index = nIndex;
        slots[i].value = 0;
    }
    if (i >= 0) {
        prev = slots[i].value;
        slots[i].value = (int32_t)dwNewLong;
    }
    pthread_mutex_unlock(&lock);
    return prev;
}

/* Returns the value last stored by SetWindowLong, or 0. */
EXPORT int32_t GetWindowLong(intptr_t hWnd, int32_t nIndex)
{
    pthread_mutex_lock(&lock);
    int i = find_slot(hWnd, nIndex);
    int32_t v = i >= 0 ? slots[i].value : 0;
    pthread_mutex_unlock(&lock);
    return v;
}
