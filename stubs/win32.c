/* Stand-in for the Windows host calls that GL.Run makes (user32, gdi32, the wgl* of opengl32 and
   kernel32's GetModuleHandle), over Xlib and GLX: one real X window of the asked size and title,
   with a GLX context on it. Not a Win32 layer: window procedures are never called. The gl* calls
   reach Mesa's libGL, which this library links. Mono's dllmap (App.config) points the DLLs here. */
#include <X11/Xlib.h>
#include <GL/glx.h>
#include <stdint.h>
#include <string.h>

typedef struct { void *hwnd; uint32_t message; void *wParam, *lParam; uint32_t time; int x, y; } MSG;
typedef struct { int l, t, r, b; } RECT;

static Display *dpy;
static XVisualInfo *vis;

static int Open(void)
{
    static int attr[] = { GLX_RGBA, GLX_DOUBLEBUFFER, GLX_RED_SIZE, 8, GLX_GREEN_SIZE, 8, GLX_BLUE_SIZE, 8, GLX_DEPTH_SIZE, 24, None };
    if (!dpy) dpy = XOpenDisplay(NULL);
    if (dpy && !vis) vis = glXChooseVisual(dpy, DefaultScreen(dpy), attr);
    return dpy && vis;
}

void *GetModuleHandle(void *name) { static int self; return &self; }
uint16_t RegisterClassEx(void *wc) { return 1; }
void *DefWindowProc(void *h, uint32_t m, void *w, void *l) { return 0; }

void *CreateWindowEx(uint32_t ex, const uint16_t *cls, const uint16_t *title, uint32_t style,
                     int x, int y, int w, int h, void *parent, void *menu, void *inst, void *lp)
{
    char name[256]; int i;
    if (!Open()) return 0;
    XSetWindowAttributes swa;
    swa.colormap = XCreateColormap(dpy, RootWindow(dpy, vis->screen), vis->visual, AllocNone);
    swa.event_mask = StructureNotifyMask | ExposureMask;
    swa.border_pixel = 0;
    Window win = XCreateWindow(dpy, RootWindow(dpy, vis->screen), x, y, w, h, 0, vis->depth, InputOutput,
                               vis->visual, CWColormap | CWEventMask | CWBorderPixel, &swa);
    /* The title arrives as UTF-16; the stand-in keeps its ASCII part. */
    for (i = 0; title && title[i] && i < 255; i++) name[i] = title[i] < 128 ? (char)title[i] : '?';
    name[i] = 0;
    XStoreName(dpy, win, name);
    if (style & 0x10000000) /* WS_VISIBLE */
    {
        XEvent e;
        XMapWindow(dpy, win);
        do XNextEvent(dpy, &e); while (e.type != MapNotify);
    }
    return (void *)win;
}

int DestroyWindow(void *h) { XDestroyWindow(dpy, (Window)h); XSync(dpy, False); return 1; }
void *GetDC(void *h) { return h; }
int ReleaseDC(void *h, void *dc) { return 1; }

int GetClientRect(void *h, RECT *r)
{
    XWindowAttributes a;
    if (!XGetWindowAttributes(dpy, (Window)h, &a)) return 0;
    r->l = 0; r->t = 0; r->r = a.width; r->b = a.height;
    return 1;
}

/* Drains the X queue; no message is handed on, since nothing here needs one. */
int PeekMessage(MSG *m, void *h, uint32_t a, uint32_t b, uint32_t rem)
{
    memset(m, 0, sizeof *m);
    while (dpy && XPending(dpy)) { XEvent e; XNextEvent(dpy, &e); }
    return 0;
}
int TranslateMessage(MSG *m) { return 0; }
void *DispatchMessage(MSG *m) { return 0; }

int ChoosePixelFormat(void *dc, void *pfd) { return Open() ? 1 : 0; }
int SetPixelFormat(void *dc, int f, void *pfd) { return f == 1; }
int SwapBuffers(void *dc) { glXSwapBuffers(dpy, (Window)dc); return 1; }

void *wglCreateContext(void *dc) { return Open() ? glXCreateContext(dpy, vis, NULL, True) : 0; }
int wglMakeCurrent(void *dc, void *rc) { return rc ? glXMakeCurrent(dpy, (Window)dc, rc) : glXMakeCurrent(dpy, None, NULL); }
int wglDeleteContext(void *rc) { glXDestroyContext(dpy, rc); return 1; }
