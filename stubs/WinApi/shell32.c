/* Stand-in of the Windows desktop calls for this Linux build: shell32's
   SHAppBarMessage, answering with a taskbar on the bottom edge of a
   1920x1080 screen. Not Windows code. Built by WinApi.targets. */
#include <stddef.h>
#include "winapi.h"

#define ABM_GETTASKBARPOS 0x00000005
#define ABE_BOTTOM 3

typedef struct {  /* APPBARDATA, same layout as in ScreenUtils.cs */
    int32_t cbSize;
    intptr_t hWnd;
    uint32_t uCallbackMessage;
    uint32_t uEdge;
    rect_t rc;
    intptr_t lParam;
} appbardata_t;

/* Returns 1 when it filled pData, 0 for other messages or a bad struct. */
EXPORT intptr_t SHAppBarMessage(uint32_t dwMessage, appbardata_t *pData)
{
    if (pData == NULL || pData->cbSize < (int32_t)sizeof(appbardata_t))
        return 0;
    if (dwMessage != ABM_GETTASKBARPOS)
        return 0;
    pData->hWnd = TASKBAR_HWND;
    pData->uEdge = ABE_BOTTOM;
    pData->rc = taskbar_rect();
    return 1;
}
