/*
 * Stand-in for Windows' user32.dll on Linux, over X11 (Xvfb). Mono maps the code's
 * DllImport("user32.dll") to this libuser32.so through <dllmap> in the callers' .config files.
 * It exports only the functions the code imports: windows are the display's top-level X
 * windows, a window's title is _NET_WM_NAME (or WM_NAME), its process is the X client's pid
 * (X-Resource extension), the foreground window is the one holding the input focus (else the
 * topmost shown window), SC_CLOSE sends WM_DELETE_WINDOW. The keyboard and mouse hooks are
 * accepted and held; no key or mouse message ever arrives. Strings are UTF-8 (Mono marshals the
 * imports' ANSI strings so).
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/extensions/XRes.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define WM_SYSCOMMAND 0x0112
#define SC_CLOSE 0xF060

typedef struct { int32_t left, top, right, bottom; } RECT;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static XErrorHandler previous_handler;

/* A window may vanish between two requests: errors on this connection are ignored. */
static int on_error(Display *d, XErrorEvent *e)
{
    if (d == dpy || previous_handler == NULL)
        return 0;
    return previous_handler(d, e);
}

/* Takes the lock and gives the shared connection, or NULL (lock released) when there is no display. */
static Display *enter(void)
{
    pthread_mutex_lock(&lock);
    if (dpy == NULL && (dpy = XOpenDisplay(NULL)) != NULL)
        previous_handler = XSetErrorHandler(on_error);
    if (dpy == NULL)
        pthread_mutex_unlock(&lock);
    return dpy;
}

static void leave(void)
{
    pthread_mutex_unlock(&lock);
}

/* The window's title as a malloc'ed UTF-8 string, or NULL. */
static char *title_of(Window w)
{
    Atom type;
    int format;
    unsigned long n, after;
    unsigned char *data = NULL;
    char *name = NULL;
    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, "_NET_WM_NAME", False), 0, 1024, False,
                           XInternAtom(dpy, "UTF8_STRING", False), &type, &format, &n, &after, &data) == Success
        && data != NULL && format == 8)
        name = strdup((char *)data);
    if (data != NULL)
        XFree(data);
    if (name == NULL && XFetchName(dpy, w, (char **)&data) && data != NULL) {
        name = strdup((char *)data);
        XFree(data);
    }
    return name;
}

static char *class_of(Window w)
{
    XClassHint hint = { NULL, NULL };
    char *name = NULL;
    if (XGetClassHint(dpy, w, &hint) && hint.res_class != NULL)
        name = strdup(hint.res_class);
    if (hint.res_name != NULL)
        XFree(hint.res_name);
    if (hint.res_class != NULL)
        XFree(hint.res_class);
    return name;
}

/* The top-level window (child of the root) holding w, or 0. */
static Window top_level_of(Window w)
{
    Window root, parent, *children;
    unsigned int n;
    while (w != 0 && XQueryTree(dpy, w, &root, &parent, &children, &n)) {
        if (children != NULL)
            XFree(children);
        if (parent == root)
            return w;
        if (parent == 0)
            return 0;
        w = parent;
    }
    return 0;
}

/* Without a window manager nobody sets the input focus: the window on top stands for it. */
static Window topmost_shown(void)
{
    Window root, parent, *children = NULL, found = 0;
    XWindowAttributes attr;
    unsigned int n, i;
    if (XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &children, &n)) {
        for (i = n; i-- > 0 && found == 0;)
            if (XGetWindowAttributes(dpy, children[i], &attr) && attr.map_state == IsViewable
                && !attr.override_redirect)
                found = children[i];
        if (children != NULL)
            XFree(children);
    }
    return found;
}

static int copy_text(char *text, char *buffer, int size)
{
    int len = 0;
    if (buffer == NULL || size <= 0) {
        free(text);
        return 0;
    }
    if (text != NULL) {
        len = (int)strlen(text);
        if (len > size - 1) {
            len = size - 1;
            while (len > 0 && ((unsigned char)text[len] & 0xC0) == 0x80)
                len--; /* do not cut a UTF-8 sequence */
        }
        memcpy(buffer, text, len);
        free(text);
    }
    buffer[len] = 0;
    return len;
}

/* Top-level windows in Z order, topmost first; either name may be NULL to match any. Like
 * Windows, names match without regard to case. */
int FindWindow(const char *class_name, const char *window_name)
{
    Window root, parent, *children = NULL, found = 0;
    unsigned int n, i;
    if (enter() == NULL)
        return 0;
    if (XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &children, &n)) {
        for (i = n; i-- > 0 && found == 0;) {
            char *title = title_of(children[i]);
            char *cls = class_of(children[i]);
            if ((window_name == NULL || (title != NULL && strcasecmp(title, window_name) == 0))
                && (class_name == NULL || (cls != NULL && strcasecmp(cls, class_name) == 0)))
                found = children[i];
            free(title);
            free(cls);
        }
        if (children != NULL)
            XFree(children);
    }
    leave();
    return (int)found;
}

int SendMessage(int hwnd, unsigned int msg, int wparam, int lparam)
{
    XEvent ev;
    (void)lparam;
    if (hwnd == 0 || msg != WM_SYSCOMMAND || (wparam & 0xFFF0) != SC_CLOSE || enter() == NULL)
        return 0;
    memset(&ev, 0, sizeof ev);
    ev.xclient.type = ClientMessage;
    ev.xclient.window = (Window)(unsigned int)hwnd;
    ev.xclient.message_type = XInternAtom(dpy, "WM_PROTOCOLS", False);
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = (long)XInternAtom(dpy, "WM_DELETE_WINDOW", False);
    ev.xclient.data.l[1] = CurrentTime;
    XSendEvent(dpy, (Window)(unsigned int)hwnd, False, NoEventMask, &ev);
    XSync(dpy, False);
    leave();
    return 0;
}

void *GetForegroundWindow(void)
{
    Window focus = 0, top = 0;
    int revert;
    if (enter() == NULL)
        return NULL;
    XGetInputFocus(dpy, &focus, &revert);
    if (focus != None && focus != PointerRoot)
        top = top_level_of(focus);
    else
        top = topmost_shown();
    leave();
    return (void *)(uintptr_t)top;
}

unsigned int GetWindowThreadProcessId(void *hwnd, unsigned int *process_id)
{
    XResClientIdSpec spec;
    XResClientIdValue *values = NULL;
    long count = 0, i;
    unsigned int pid = 0;
    if (hwnd != NULL && enter() != NULL) {
        spec.client = (XID)(uintptr_t)hwnd;
        spec.mask = XRES_CLIENT_ID_PID_MASK;
        if (XResQueryClientIds(dpy, 1, &spec, &count, &values) == Success) {
            for (i = 0; i < count; i++)
                if (XResGetClientPid(&values[i]) > 0)
                    pid = (unsigned int)XResGetClientPid(&values[i]);
            XResClientIdsDestroy(count, values);
        }
        leave();
    }
    if (process_id != NULL)
        *process_id = pid;
    return pid; /* X has no threads: the process stands for its thread */
}

/* uCmd: GW_HWNDFIRST 0, GW_HWNDLAST 1, GW_HWNDNEXT 2, GW_HWNDPREV 3, GW_OWNER 4, GW_CHILD 5. */
void *GetWindow(void *hwnd, unsigned int cmd)
{
    Window w = (Window)(uintptr_t)hwnd, root, parent, *children = NULL, result = 0;
    unsigned int n, i;
    if (w == 0 || enter() == NULL)
        return NULL;
    if (cmd == 4) {
        XGetTransientForHint(dpy, w, &result);
    } else if (cmd == 5) {
        if (XQueryTree(dpy, w, &root, &parent, &children, &n) && n > 0)
            result = children[n - 1];
    } else if (cmd <= 3 && XQueryTree(dpy, w, &root, &parent, &children, &n)) {
        if (children != NULL)
            XFree(children);
        children = NULL;
        /* X lists siblings bottom to top; Windows counts from the top */
        if (XQueryTree(dpy, parent, &root, &parent, &children, &n) && n > 0) {
            for (i = 0; i < n && children[i] != w; i++)
                ;
            if (cmd == 0)
                result = children[n - 1];
            else if (cmd == 1)
                result = children[0];
            else if (cmd == 2 && i < n && i > 0)
                result = children[i - 1];
            else if (cmd == 3 && i + 1 < n)
                result = children[i + 1];
        }
    }
    if (children != NULL)
        XFree(children);
    leave();
    return (void *)(uintptr_t)result;
}

int GetWindowRect(void *hwnd, RECT *rect)
{
    XWindowAttributes attr;
    Window child;
    int x, y, ok = 0;
    if (hwnd == NULL || rect == NULL || enter() == NULL)
        return 0;
    if (XGetWindowAttributes(dpy, (Window)(uintptr_t)hwnd, &attr)
        && XTranslateCoordinates(dpy, (Window)(uintptr_t)hwnd, attr.root, 0, 0, &x, &y, &child)) {
        rect->left = x;
        rect->top = y;
        rect->right = x + attr.width;
        rect->bottom = y + attr.height;
        ok = 1;
    }
    leave();
    return ok;
}

/* The X counterpart of a device context is a graphics context on the window. */
void *GetWindowDC(void *hwnd)
{
    GC gc = NULL;
    XWindowAttributes attr;
    if (enter() == NULL)
        return NULL;
    if (XGetWindowAttributes(dpy, hwnd != NULL ? (Window)(uintptr_t)hwnd : DefaultRootWindow(dpy), &attr))
        gc = XCreateGC(dpy, hwnd != NULL ? (Window)(uintptr_t)hwnd : DefaultRootWindow(dpy), 0, NULL);
    leave();
    return gc;
}

int ReleaseDC(void *hwnd, void *hdc)
{
    (void)hwnd;
    if (hdc == NULL || enter() == NULL)
        return 0;
    XFreeGC(dpy, (GC)hdc);
    leave();
    return 1;
}

int GetWindowTextLength(void *hwnd)
{
    char *title;
    int len = 0;
    if (hwnd == NULL || enter() == NULL)
        return 0;
    title = title_of((Window)(uintptr_t)hwnd);
    leave();
    if (title != NULL)
        len = (int)strlen(title);
    free(title);
    return len;
}

int GetWindowText(void *hwnd, char *buffer, int size)
{
    char *title;
    if (hwnd == NULL || enter() == NULL)
        return copy_text(NULL, buffer, size);
    title = title_of((Window)(uintptr_t)hwnd);
    leave();
    return copy_text(title, buffer, size);
}

int GetClassName(void *hwnd, char *buffer, int size)
{
    char *cls;
    if (hwnd == NULL || enter() == NULL)
        return copy_text(NULL, buffer, size);
    cls = class_of((Window)(uintptr_t)hwnd);
    leave();
    return copy_text(cls, buffer, size);
}

/* Hooks are held, never called: the stand-in receives no keys or mouse messages. */
#define MAX_HOOKS 16
static void *hooks[MAX_HOOKS];

void *SetWindowsHookEx(int id_hook, void *proc, void *module, unsigned int thread_id)
{
    int i;
    (void)id_hook; (void)module; (void)thread_id;
    if (proc == NULL)
        return NULL;
    pthread_mutex_lock(&lock);
    for (i = 0; i < MAX_HOOKS && hooks[i] != NULL; i++)
        ;
    if (i < MAX_HOOKS)
        hooks[i] = proc;
    pthread_mutex_unlock(&lock);
    return i < MAX_HOOKS ? (void *)(uintptr_t)(i + 1) : NULL;
}

int UnhookWindowsHookEx(void *hook)
{
    uintptr_t i = (uintptr_t)hook;
    int ok = 0;
    pthread_mutex_lock(&lock);
    if (i >= 1 && i <= MAX_HOOKS && hooks[i - 1] != NULL) {
        hooks[i - 1] = NULL;
        ok = 1;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

intptr_t CallNextHookEx(void *hook, int code, uintptr_t wparam, intptr_t lparam)
{
    (void)hook; (void)code; (void)wparam; (void)lparam;
    return 0;
}
