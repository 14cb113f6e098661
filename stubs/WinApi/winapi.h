/* Stand-in of the Windows desktop calls for this Linux build: the screen and
   taskbar that user32.c and shell32.c report. Not Windows code. */
#ifndef WINAPI_STANDIN_H
#define WINAPI_STANDIN_H

#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))

/* A 1920x1080 primary screen with a 48 px taskbar on its bottom edge. */
#define SCREEN_W 1920
#define SCREEN_H 1080
#define TASKBAR_H 48
#define TASKBAR_HWND ((intptr_t)0x10010)  /* the taskbar's handle */

typedef struct {  /* RECT */
    int32_t left, top, right, bottom;
} rect_t;

static inline rect_t taskbar_rect(void)
{
    rect_t r = { 0, SCREEN_H - TASKBAR_H, SCREEN_W, SCREEN_H };
    return r;
}

#endif
