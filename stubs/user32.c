/*
 * Stand-in for user32.dll, which does not exist on these machines. Built as libuser32.so and put
 * beside TellaVik.exe, where Mono looks first, it answers only the six imports of Native, backed
 * by the X server that Mono's Windows Forms draws on.
 *
 * Mono's X11 driver ignores the WS_EX_TRANSPARENT | WS_EX_LAYERED that CanvasForm asks for in
 * CreateParams, so the canvas, stacked above the input window, would take every click. So when a
 * style is applied to a window, each top-level window that is WM_TRANSIENT_FOR it and has exactly
 * its geometry (the canvas) also gets an empty input shape, as Windows would treat it; the
 * toolbar, owned by the same window but smaller, keeps its clicks.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/shape.h>
#include <X11/extensions/XRes.h>
#include <stdint.h>

#define GWL_EXSTYLE (-20)
#define WS_EX_TRANSPARENT 0x00000020
#define MAX_WINDOWS 256

static Display *display;
static struct { Window window; int32_t style; } styles[MAX_WINDOWS];
static int styleCount;

static Display *Connection(void)
{
    if (display == NULL)
    {
        display = XOpenDisplay(NULL);
    }
    return display;
}

/* The child of the root window that holds w, or w itself when it is one (or unknown). */
static Window TopLevel(Display *d, Window w)
{
    Window root, parent, *children;
    unsigned int count;
    while (XQueryTree(d, w, &root, &parent, &children, &count))
    {
        if (children != NULL)
        {
            XFree(children);
        }
        if (parent == root || parent == None)
        {
            break;
        }
        w = parent;
    }
    return w;
}

static int SameGeometry(Display *d, Window a, Window b)
{
    XWindowAttributes wa, wb;
    return XGetWindowAttributes(d, a, &wa) && XGetWindowAttributes(d, b, &wb)
        && wa.x == wb.x && wa.y == wb.y && wa.width == wb.width && wa.height == wb.height;
}

/* An empty input shape lets every click fall through; resetting it makes the window take them. */
static void SetClickThrough(Display *d, Window w, int through)
{
    if (through)
    {
        XShapeCombineRectangles(d, w, ShapeInput, 0, 0, NULL, 0, ShapeSet, Unsorted);
    }
    else
    {
        XShapeCombineMask(d, w, ShapeInput, 0, 0, None, ShapeSet);
    }
}

static void ApplyStyle(Window handle, int32_t style)
{
    Display *d = Connection();
    Window top, root, parent, *children, owner;
    unsigned int count, i;
    if (d == NULL)
    {
        return;
    }
    top = TopLevel(d, handle);
    SetClickThrough(d, top, (style & WS_EX_TRANSPARENT) != 0);
    if (XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &count))
    {
        for (i = 0; i < count; i++)
        {
            if (children[i] != top && XGetTransientForHint(d, children[i], &owner)
                && owner == top && SameGeometry(d, children[i], top))
            {
                SetClickThrough(d, children[i], 1);
            }
        }
        if (children != NULL)
        {
            XFree(children);
        }
    }
    XFlush(d);
}

int SetProcessDPIAware(void)
{
    return 1;
}

/* SM_XVIRTUALSCREEN to SM_CYVIRTUALSCREEN (76..79): the root window, which spans every monitor. */
int GetSystemMetrics(int index)
{
    Display *d = Connection();
    if (d == NULL)
    {
        return 0;
    }
    switch (index)
    {
        case 78:
            return DisplayWidth(d, DefaultScreen(d));
        case 79:
            return DisplayHeight(d, DefaultScreen(d));
        default:
            return 0;
    }
}

int32_t GetWindowLong(intptr_t hWnd, int index)
{
    int i;
    if (index != GWL_EXSTYLE)
    {
        return 0;
    }
    for (i = 0; i < styleCount; i++)
    {
        if (styles[i].window == (Window)hWnd)
        {
            return styles[i].style;
        }
    }
    return 0;
}

/* Keeps the extended style of each handle, applies it and returns the previous value. */
int32_t SetWindowLong(intptr_t hWnd, int index, int32_t value)
{
    int i;
    int32_t previous;
    if (index != GWL_EXSTYLE)
    {
        return 0;
    }
    for (i = 0; i < styleCount && styles[i].window != (Window)hWnd; i++)
    {
    }
    if (i == styleCount)
    {
        if (styleCount == MAX_WINDOWS)
        {
            return 0;
        }
        styles[styleCount].window = (Window)hWnd;
        styles[styleCount].style = 0;
        styleCount++;
    }
    previous = styles[i].style;
    styles[i].style = value;
    ApplyStyle((Window)hWnd, value);
    return previous;
}

/* The window that has the X input focus; 0 for None, PointerRoot or the root window. */
intptr_t GetForegroundWindow(void)
{
    Display *d = Connection();
    Window focus;
    int revert;
    if (d == NULL)
    {
        return 0;
    }
    XGetInputFocus(d, &focus, &revert);
    if (focus == None || focus == PointerRoot || focus == DefaultRootWindow(d))
    {
        return 0;
    }
    return (intptr_t)focus;
}

/* Writes the process id of the X client that owns the window (0 where unknown); returns 0. */
uint32_t GetWindowThreadProcessId(intptr_t hWnd, uint32_t *processId)
{
    Display *d = Connection();
    XResClientIdSpec spec;
    XResClientIdValue *values = NULL;
    long count = 0, i;
    pid_t pid;
    *processId = 0;
    if (d == NULL)
    {
        return 0;
    }
    spec.client = (XID)hWnd;
    spec.mask = XRES_CLIENT_ID_PID_MASK;
    if (XResQueryClientIds(d, 1, &spec, &count, &values) == Success)
    {
        for (i = 0; i < count; i++)
        {
            pid = XResGetClientPid(&values[i]);
            if (pid > 0)
            {
                *processId = (uint32_t)pid;
            }
        }
        XResClientIdsDestroy(count, values);
    }
    return 0;
}
