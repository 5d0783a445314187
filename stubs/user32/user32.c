/* Stand-in for the Windows user32.dll, built as libuser32.dll.so beside the program so that Mono
   loads it for DllImport("user32.dll"): only the functions that MainForm calls. Windows Forms itself
   runs on Mono's own X11 layer; these only answer MainForm's direct calls. */
#include <stdint.h>

/* The sizing-frame metrics that MainForm asks for when maximized (SM_CXSIZEFRAME, SM_CYSIZEFRAME,
   SM_CXPADDEDBORDER) measure the frame that Windows pushes off-screen; an X window manager
   maximizes a window with no frame off-screen, so here they are all 0. */
int GetSystemMetrics(int index)
{
    (void)index;
    return 0;
}

/* Mono keeps the mouse capture itself; there is nothing captured here to release. */
int ReleaseCapture(void)
{
    return 1;
}

/* WM_NCLBUTTONDOWN on the caption asks Windows to move the window; under X the window manager
   moves windows, so the message is taken and has no effect. */
intptr_t SendMessage(void *window, int message, intptr_t wparam, intptr_t lparam)
{
    (void)window; (void)message; (void)wparam; (void)lparam;
    return 0;
}
