/*
 * Stand-in for Windows' user32.dll on X11 (Xvfb): built to libuser32.so beside Watchdog.exe so
 * that Win32's DllImport("user32.dll") resolves under Mono. Only what WindowManager calls.
 * Windows are found by their WM_NAME (Mono names every control's X window after its Text);
 * class names are ignored, X11 windows have none of Windows' classes.
 */
#include <stdlib.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/extensions/XTest.h>

#define BM_CLICK 0xf5
#define WM_CLOSE 0x10

static int ignore_errors(Display *display, XErrorEvent *error)
{
    return 0;
}

static int has_name(Display *display, Window window, const char *name)
{
    char *window_name = NULL;
    int same = 0;

    if (XFetchName(display, window, &window_name) && window_name) {
        same = strcmp(window_name, name) == 0;
        XFree(window_name);
    }
    return same;
}

/* Depth-first below parent; the first window named name after `after` (0: from the start). */
static Window find_below(Display *display, Window parent, Window *after, const char *name, int deep)
{
    Window root, up, *children = NULL, found = 0;
    unsigned int count, i;

    if (!XQueryTree(display, parent, &root, &up, &children, &count))
        return 0;
    for (i = 0; i < count && !found; i++) {
        if (*after == 0 && has_name(display, children[i], name))
            found = children[i];
        else if (*after == children[i])
            *after = 0;
        if (!found && deep)
            found = find_below(display, children[i], after, name, deep);
    }
    if (children)
        XFree(children);
    return found;
}

static void *find(Window parent, Window after, const char *name, int deep)
{
    Display *display;
    XErrorHandler previous;
    Window found;

    if (!name || !(display = XOpenDisplay(NULL)))
        return NULL;
    previous = XSetErrorHandler(ignore_errors);
    found = find_below(display, parent ? parent : DefaultRootWindow(display), &after, name, deep);
    XSync(display, False);
    XSetErrorHandler(previous);
    XCloseDisplay(display);
    return (void *)found;
}

void *FindWindow(const char *class_name, const char *window_name)
{
    return find(0, 0, window_name, 0);
}

void *FindWindowEx(void *parent, void *child_after, const char *class_name, const char *window_name)
{
    return find((Window)parent, (Window)child_after, window_name, 1);
}

static void click(Display *display, Window window)
{
    XWindowAttributes attributes;
    Window child;
    int x, y;

    if (!XGetWindowAttributes(display, window, &attributes))
        return;
    XTranslateCoordinates(display, window, DefaultRootWindow(display),
                          attributes.width / 2, attributes.height / 2, &x, &y, &child);
    XTestFakeMotionEvent(display, -1, x, y, CurrentTime);
    XTestFakeButtonEvent(display, 1, True, CurrentTime);
    XTestFakeButtonEvent(display, 1, False, CurrentTime);
}

static void close_window(Display *display, Window window)
{
    XEvent event;

    memset(&event, 0, sizeof(event));
    event.xclient.type = ClientMessage;
    event.xclient.window = window;
    event.xclient.message_type = XInternAtom(display, "WM_PROTOCOLS", False);
    event.xclient.format = 32;
    event.xclient.data.l[0] = XInternAtom(display, "WM_DELETE_WINDOW", False);
    event.xclient.data.l[1] = CurrentTime;
    XSendEvent(display, window, False, NoEventMask, &event);
}

int SendMessage(void *window, unsigned int message, long w_param, long l_param)
{
    Display *display;
    XErrorHandler previous;

    if (!window || !(display = XOpenDisplay(NULL)))
        return 0;
    previous = XSetErrorHandler(ignore_errors);
    if (message == BM_CLICK)
        click(display, (Window)window);
    else if (message == WM_CLOSE)
        close_window(display, (Window)window);
    XSync(display, False);
    XSetErrorHandler(previous);
    XCloseDisplay(display);
    return 0;
}
