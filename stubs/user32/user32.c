/* Stand-in for the Windows user32 calls that the shell makes (ShellForm, EngineWindow and
 * VPlusNative.DisplayMode), built as libuser32.so beside CyneRen.exe on machines that aren't
 * Windows. The window system here is the X display that Xvfb gives, and each call answers from it
 * through Xlib. A window handle is an X window id. The top-level windows are the client windows
 * below the root, inside a window manager's frames or not, with their owner pid (_NET_WM_PID), class
 * (WM_CLASS), title (_NET_WM_NAME or WM_NAME), mapped state and geometry. Showing maps a window and
 * hiding withdraws it; the foreground window is the window manager's active one (_NET_ACTIVE_WINDOW)
 * or else the input focus; a tool window is one kept off the taskbar (_NET_WM_STATE_SKIP_TASKBAR).
 * A WinEvent hook gets a handle and is never called back. All calls share one display connection
 * behind one lock, so they may come from any thread, and an X error on it (a window that has gone)
 * fails the call instead of ending the process. The drag and resize calls succeed and do nothing. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t size; uint32_t flags; void *cursor; POINT pos; } CURSORINFO;
/* DEVMODEW as EnumDisplaySettingsW fills it for a display device. */
typedef struct {
    uint16_t device_name[32], spec_version, driver_version, size, driver_extra;
    uint32_t fields;
    int32_t x, y;
    uint32_t orientation, fixed_output;
    int16_t color, duplex, y_resolution, tt_option, collate;
    uint16_t form_name[32], log_pixels;
    uint32_t bits_per_pel, pels_width, pels_height, display_flags, display_frequency;
} DEVMODEW;
typedef int (*WNDENUMPROC)(void *hwnd, void *param);

enum { SW_HIDE = 0, GWL_EXSTYLE = -20, GA_ROOT = 2, WS_EX_TOOLWINDOW = 0x80, WS_EX_APPWINDOW = 0x40000 };
enum { SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_SHOWWINDOW = 0x40, SWP_HIDEWINDOW = 0x80, CURSOR_SHOWING = 1 };
enum { DM_BITSPERPEL = 0x40000, DM_PELSWIDTH = 0x80000, DM_PELSHEIGHT = 0x100000 };

static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static int (*other_errors)(Display *, XErrorEvent *);
static int failed;
static uintptr_t hooks;

/* Errors on this library's connection fail the current call; those of the program's own go on to
 * the handler it had. */
static int on_error(Display *d, XErrorEvent *e)
{
    if (d == dpy) { failed = 1; return 0; }
    return other_errors ? other_errors(d, e) : 0;
}

/* Takes the lock and opens the display on first use; 0, with the lock released, when there is none. */
static int enter(void)
{
    pthread_mutex_lock(&gate);
    if (!dpy && (dpy = XOpenDisplay(NULL)) != NULL) other_errors = XSetErrorHandler(on_error);
    if (!dpy) { pthread_mutex_unlock(&gate); return 0; }
    failed = 0;
    return 1;
}

/* Sends what the call asked for, so that its errors have come in; nonzero when there were none. */
static int leave(void)
{
    XSync(dpy, False);
    int ok = !failed;
    pthread_mutex_unlock(&gate);
    return ok;
}

static Window root(void) { return DefaultRootWindow(dpy); }

static Atom atom(const char *name) { return XInternAtom(dpy, name, False); }

/* The property's items (longs for format 32), or NULL when the window has none; XFree the result. */
static unsigned char *property(Window w, const char *name, unsigned long *count)
{
    Atom type;
    int format;
    unsigned long after;
    unsigned char *data = NULL;
    *count = 0;
    if (XGetWindowProperty(dpy, w, atom(name), 0, 65536, False, AnyPropertyType, &type, &format, count, &after, &data) != Success || type == None)
    {
        if (data) XFree(data);
        return NULL;
    }
    return data;
}

/* The first item of a format-32 property, or the fallback. */
static long first(Window w, const char *name, long fallback)
{
    unsigned long n;
    long *v = (long *)property(w, name, &n);
    long value = v && n > 0 ? v[0] : fallback;
    if (v) XFree(v);
    return value;
}

static int has(Window w, const char *name)
{
    unsigned long n;
    unsigned char *v = property(w, name, &n);
    if (v) XFree(v);
    return v != NULL;
}

/* A client window names its program, its process or its state; a window manager's frame does not. */
static int is_client(Window w)
{
    int n, found = 0;
    Atom *names = XListProperties(dpy, w, &n), class = atom("WM_CLASS"), pid = atom("_NET_WM_PID"), state = atom("WM_STATE");
    while (names && n-- > 0) found |= names[n] == class || names[n] == pid || names[n] == state;
    if (names) XFree(names);
    return found;
}

/* The top-level client window that holds w, or w itself when none does. */
static Window top(Window w)
{
    Window found = w, at = w, r, parent, *kids;
    unsigned int n;
    while (at != root() && XQueryTree(dpy, at, &r, &parent, &kids, &n))
    {
        if (kids) XFree(kids);
        if (is_client(at)) found = at;
        at = parent;
    }
    return found;
}

typedef struct { Window *items; size_t count, size; } List;

/* Adds the client windows among n windows, taken from the last, that the list doesn't hold yet. */
static void collect(const Window *windows, unsigned long n, List *list)
{
    while (n-- > 0)
    {
        size_t i = 0;
        while (i < list->count && list->items[i] != windows[n]) i++;
        if (i < list->count || !is_client(windows[n])) continue;
        if (list->count == list->size) list->items = realloc(list->items, (list->size = list->size * 2 + 16) * sizeof(Window));
        list->items[list->count++] = windows[n];
    }
}

/* A withdrawn window is hidden; a minimized one is still shown, as on Windows. */
static int visible(Window w)
{
    XWindowAttributes a;
    return XGetWindowAttributes(dpy, w, &a) && (a.map_state != IsUnmapped || first(w, "WM_STATE", WithdrawnState) == IconicState);
}

static int has_window_manager(void) { return has(root(), "_NET_SUPPORTING_WM_CHECK"); }

/* Asks the window manager for a change to a client window, as a pager does for the user. */
static void ask_window_manager(Window w, const char *message, long a, long b)
{
    XEvent e = { 0 };
    e.xclient.type = ClientMessage;
    e.xclient.window = w;
    e.xclient.message_type = atom(message);
    e.xclient.format = 32;
    e.xclient.data.l[0] = a;
    e.xclient.data.l[1] = b;
    e.xclient.data.l[3] = 2;
    XSendEvent(dpy, root(), False, SubstructureRedirectMask | SubstructureNotifyMask, &e);
}

static int skips_taskbar(Window w)
{
    unsigned long n;
    Atom *states = (Atom *)property(w, "_NET_WM_STATE", &n), skip = atom("_NET_WM_STATE_SKIP_TASKBAR");
    int found = 0;
    while (states && n-- > 0) found |= states[n] == skip;
    if (states) XFree(states);
    return found;
}

/* A tool window is kept off the taskbar; an app window is on it. */
static int ex_style(int skips) { return skips ? WS_EX_TOOLWINDOW : WS_EX_APPWINDOW; }

/* A mapped window's state is the window manager's to change; an unmapped one's is read when it is mapped. */
static void set_skips_taskbar(Window w, int on)
{
    XWindowAttributes a;
    if (!XGetWindowAttributes(dpy, w, &a)) return;
    Atom skip = atom("_NET_WM_STATE_SKIP_TASKBAR"), state = atom("_NET_WM_STATE");
    if (a.map_state != IsUnmapped) ask_window_manager(w, "_NET_WM_STATE", on ? 1 : 0, (long)skip);
    else if (on) XChangeProperty(dpy, w, state, XA_ATOM, 32, PropModeAppend, (unsigned char *)&skip, 1);
    else
    {
        unsigned long n, kept = 0;
        Atom *states = (Atom *)property(w, "_NET_WM_STATE", &n);
        for (unsigned long i = 0; states && i < n; i++)
            if (states[i] != skip) states[kept++] = states[i];
        XChangeProperty(dpy, w, state, XA_ATOM, 32, PropModeReplace, (unsigned char *)states, (int)kept);
        if (states) XFree(states);
    }
}

/* UTF-8 text as UTF-16 in a buffer of max units, ended by a zero; the number of units written. */
static int utf16(const unsigned char *s, uint16_t *out, int max)
{
    int n = 0;
    if (max <= 0) return 0;
    while (s && *s && n < max - 1)
    {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- > 0 && (*s & 0xC0) == 0x80) c = c << 6 | (*s++ & 0x3F);
        if (c < 0x10000) out[n++] = (uint16_t)c;
        else if (n + 2 < max)
        {
            out[n++] = (uint16_t)(0xD800 | (c - 0x10000) >> 10);
            out[n++] = (uint16_t)(0xDC00 | (c & 0x3FF));
        }
        else break;
    }
    out[n] = 0;
    return n;
}

int ReleaseCapture(void) { return 1; }
void *SendMessage(void *hwnd, int msg, void *wparam, void *lparam) { return 0; }

/* The top of the stacking order first: the windows that a window manager manages, then those that
 * stand on the root itself (all of them without a window manager; the unmapped ones with one). */
int EnumWindows(WNDENUMPROC callback, void *param)
{
    List list = { 0 };
    Window r, parent, *kids;
    unsigned int n;
    unsigned long managed;
    if (!enter()) return 0;
    Window *stacking = (Window *)property(root(), "_NET_CLIENT_LIST_STACKING", &managed);
    collect(stacking, managed, &list);
    if (stacking) XFree(stacking);
    if (XQueryTree(dpy, root(), &r, &parent, &kids, &n))
    {
        collect(kids, n, &list);
        if (kids) XFree(kids);
    }
    leave();
    /* The callbacks make calls of their own, so they run outside the lock. */
    for (size_t i = 0; i < list.count && callback((void *)list.items[i], param); i++) { }
    free(list.items);
    return 1;
}

/* There is one input thread a process here, so the process id stands for the thread id too. */
uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid)
{
    uint32_t owner = 0;
    if (enter())
    {
        owner = (uint32_t)first((Window)hwnd, "_NET_WM_PID", 0);
        leave();
    }
    if (pid) *pid = owner;
    return owner;
}

int IsWindowVisible(void *hwnd)
{
    if (!enter()) return 0;
    int shown = visible((Window)hwnd);
    return leave() && shown;
}

int IsWindow(void *hwnd)
{
    XWindowAttributes a;
    if (!enter()) return 0;
    int found = XGetWindowAttributes(dpy, (Window)hwnd, &a);
    return leave() && found;
}

/* Hides or shows the window; nonzero when it was shown before. */
int ShowWindow(void *hwnd, int cmd)
{
    if (!enter()) return 0;
    Window w = (Window)hwnd;
    int was = visible(w);
    if (cmd == SW_HIDE) XWithdrawWindow(dpy, w, DefaultScreen(dpy));
    else XMapWindow(dpy, w);
    leave();
    return was;
}

int SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, uint32_t flags)
{
    if (!enter()) return 0;
    Window w = (Window)hwnd;
    if (!(flags & SWP_NOSIZE) && cx > 0 && cy > 0) XResizeWindow(dpy, w, (unsigned)cx, (unsigned)cy);
    if (!(flags & SWP_NOMOVE)) XMoveWindow(dpy, w, x, y);
    if (flags & SWP_SHOWWINDOW) XMapRaised(dpy, w);
    if (flags & SWP_HIDEWINDOW) XWithdrawWindow(dpy, w, DefaultScreen(dpy));
    return leave();
}

int GetWindowRect(void *hwnd, RECT *rect)
{
    XWindowAttributes a;
    Window child;
    int x = 0, y = 0;
    if (!enter()) return 0;
    int ok = XGetWindowAttributes(dpy, (Window)hwnd, &a) && XTranslateCoordinates(dpy, (Window)hwnd, root(), 0, 0, &x, &y, &child);
    if (ok) *rect = (RECT){ x, y, x + a.width, y + a.height };
    return leave() && ok;
}

int GetWindowTextW(void *hwnd, uint16_t *text, int max)
{
    unsigned long n;
    if (!enter()) return 0;
    unsigned char *title = property((Window)hwnd, "_NET_WM_NAME", &n);
    if (!title) title = property((Window)hwnd, "WM_NAME", &n);
    int length = utf16(title, text, max);
    if (title) XFree(title);
    leave();
    return length;
}

int GetClassNameW(void *hwnd, uint16_t *text, int max)
{
    XClassHint hint = { 0 };
    if (!enter()) return 0;
    int length = XGetClassHint(dpy, (Window)hwnd, &hint) ? utf16((unsigned char *)hint.res_class, text, max) : utf16(NULL, text, max);
    if (hint.res_name) XFree(hint.res_name);
    if (hint.res_class) XFree(hint.res_class);
    leave();
    return length;
}

void *GetAncestor(void *hwnd, uint32_t flags)
{
    if (!enter()) return NULL;
    Window found = flags == GA_ROOT ? top((Window)hwnd) : 0;
    return leave() ? (void *)found : NULL;
}

void *GetForegroundWindow(void)
{
    Window focus = 0;
    int revert;
    if (!enter()) return NULL;
    if (has_window_manager()) focus = (Window)first(root(), "_NET_ACTIVE_WINDOW", 0);
    else
    {
        XGetInputFocus(dpy, &focus, &revert);
        if (focus == PointerRoot) focus = 0;
    }
    if (focus) focus = top(focus);
    return leave() ? (void *)focus : NULL;
}

int SetForegroundWindow(void *hwnd)
{
    XWindowAttributes a;
    if (!enter()) return 0;
    Window w = top((Window)hwnd);
    if (has_window_manager()) ask_window_manager(w, "_NET_ACTIVE_WINDOW", 2, CurrentTime);
    else
    {
        XRaiseWindow(dpy, w);
        if (XGetWindowAttributes(dpy, w, &a) && a.map_state == IsViewable) XSetInputFocus(dpy, w, RevertToParent, CurrentTime);
    }
    return leave();
}

int BringWindowToTop(void *hwnd)
{
    if (!enter()) return 0;
    XRaiseWindow(dpy, top((Window)hwnd));
    return leave();
}

/* X keeps no input queue a thread, so there is none to join. */
int AttachThreadInput(uint32_t attach, uint32_t attach_to, int on) { return 1; }

int GetWindowLongA(void *hwnd, int index)
{
    if (index != GWL_EXSTYLE || !enter()) return 0;
    int style = ex_style(skips_taskbar((Window)hwnd));
    return leave() ? style : 0;
}

/* Only the extended style is kept, as whether the window is on the taskbar; the old value is returned. */
int SetWindowLongA(void *hwnd, int index, int value)
{
    if (index != GWL_EXSTYLE || !enter()) return 0;
    Window w = (Window)hwnd;
    int skips = skips_taskbar(w), wanted = (value & WS_EX_TOOLWINDOW) != 0;
    if (wanted != skips) set_skips_taskbar(w, wanted);
    return leave() ? ex_style(skips) : 0;
}

static int pointer(POINT *point)
{
    Window r, child;
    int x, y;
    unsigned int mask;
    return XQueryPointer(dpy, root(), &r, &child, &point->x, &point->y, &x, &y, &mask);
}

int GetCursorPos(POINT *point)
{
    if (!enter()) return 0;
    int ok = pointer(point);
    return leave() && ok;
}

/* X confines the pointer only within another client's grab, which no client can see: the whole
 * screen, as Windows gives for a cursor that is not confined. */
int GetClipCursor(RECT *rect)
{
    if (!enter()) return 0;
    *rect = (RECT){ 0, 0, DisplayWidth(dpy, DefaultScreen(dpy)), DisplayHeight(dpy, DefaultScreen(dpy)) };
    return leave();
}

/* The X pointer is always drawn; its cursor is the window's own, of no handle here. */
int GetCursorInfo(CURSORINFO *info)
{
    if (!enter()) return 0;
    info->flags = CURSOR_SHOWING;
    info->cursor = NULL;
    int ok = pointer(&info->pos);
    return leave() && ok;
}

void *SetWinEventHook(uint32_t event_min, uint32_t event_max, void *module, void *callback, uint32_t pid, uint32_t thread, uint32_t flags)
{
    return (void *)__atomic_add_fetch(&hooks, 1, __ATOMIC_SEQ_CST);
}

int UnhookWinEvent(void *hook) { return hook != NULL; }

/* The screen's one mode; X has no refresh rate, which 0 gives as the hardware's default. */
int EnumDisplaySettingsW(const uint16_t *device, int mode, DEVMODEW *dm)
{
    if (mode > 0 || !enter()) return 0;
    int screen = DefaultScreen(dpy);
    dm->fields = DM_BITSPERPEL | DM_PELSWIDTH | DM_PELSHEIGHT;
    dm->bits_per_pel = (uint32_t)DefaultDepth(dpy, screen);
    dm->pels_width = (uint32_t)DisplayWidth(dpy, screen);
    dm->pels_height = (uint32_t)DisplayHeight(dpy, screen);
    dm->display_frequency = 0;
    return leave();
}
