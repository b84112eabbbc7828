/*
 * Stand-in for Windows' user32.dll under Mono, which has none. Built as libuser32.so beside
 * TalviLor.exe and the tests, it holds the three calls the program makes and does nothing in them:
 * there are no native windows to send messages to.
 */
#include <stdint.h>

/* DownloadItemControl sets the progress bar's state (PBM_SETSTATE); nothing to do here. */
uint32_t SendMessage(void *hWnd, uint32_t msg, uintptr_t wParam, intptr_t lParam)
{
    return 0;
}

/* A fixed number in the range of registered messages (0xC000-0xFFFF), which Mono never sends
   itself, so MainForm1.WndProc never mistakes another message for it. */
uint32_t RegisterWindowMessage(const void *name)
{
    return 0xC0DE;
}

/* The broadcast from a second start reaches no window. */
int32_t PostMessage(void *hWnd, uint32_t msg, uintptr_t wParam, intptr_t lParam)
{
    return 1;
}
