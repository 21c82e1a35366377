/*
 * Stand-in for the parts of user32.dll and kernel32.dll that the program declares, built only where
 * the OS is not Windows and reached through the dllmap in stubs/dllmap.config. It is not a window
 * manager: X11 and /proc answer what Windows would. Hotkeys are passive key grabs on the root
 * window, handed to the registering window as WM_HOTKEY through the ClientMessage that Mono's X11
 * driver takes as a posted message. Mono keeps the overlays unmapped, so the windows shown and
 * hidden by SetWindowPos are kept in a table; there is no compositor, so layering and capture
 * affinity change nothing, and window events are never delivered.
 */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <ctype.h>
#include <iconv.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

typedef int BOOL;
typedef intptr_t HANDLE;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int x, y; } POINT;

#define MOD_ALT 1
#define MOD_CONTROL 2
#define MOD_SHIFT 4
#define MOD_WIN 8
#define WM_HOTKEY 0x0312
#define SWP_NOMOVE 2
#define SWP_SHOWWINDOW 0x40
#define SWP_HIDEWINDOW 0x80
#define ENTRIES 64

static struct { HANDLE window; int id; unsigned state; KeyCode code; } hotkeys[ENTRIES];
static HANDLE shown[ENTRIES];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_once_t once = PTHREAD_ONCE_INIT;
static Display *display;
static XErrorHandler previous;
static HANDLE hooks;
static int failure;

/* A window named here may be gone by the time it is asked about, and a key may be grabbed by another
 * program; such errors on this library's own connection make the call fail instead of ending the
 * process. Mono's handler keeps the rest. */
static int note_own(Display *connection, XErrorEvent *error) {
    if (connection != display) return previous(connection, error);
    failure = error->error_code;
    return 0;
}

static void deliver(XKeyEvent *press) {
    unsigned state = press->state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
    for (int i = 0; i < ENTRIES; ++i) {
        if (!hotkeys[i].window || hotkeys[i].code != press->keycode || hotkeys[i].state != state) continue;
        XEvent message = { 0 };
        message.xclient.type = ClientMessage;
        message.xclient.window = hotkeys[i].window;
        message.xclient.message_type = XInternAtom(display, "_SWF_PostMessageAtom", False);
        message.xclient.format = 32;
        message.xclient.data.l[0] = hotkeys[i].window;
        message.xclient.data.l[1] = WM_HOTKEY;
        message.xclient.data.l[2] = hotkeys[i].id;
        XSendEvent(display, hotkeys[i].window, False, NoEventMask, &message);
    }
    XFlush(display);
}

/* Every Xlib call on the connection holds the lock, so the wait for key presses polls outside it. */
static void *listen_keys(void *unused) {
    struct pollfd connection = { ConnectionNumber(display), POLLIN, 0 };
    for (;;) {
        poll(&connection, 1, 50);
        pthread_mutex_lock(&lock);
        while (XPending(display)) {
            XEvent event;
            XNextEvent(display, &event);
            if (event.type == KeyPress) deliver(&event.xkey);
        }
        pthread_mutex_unlock(&lock);
    }
    return unused;
}

static void start(void) {
    pthread_t listener;
    display = XOpenDisplay(NULL);
    if (!display) return;
    previous = XSetErrorHandler(note_own);
    pthread_create(&listener, NULL, listen_keys, NULL);
}

static int connected(void) {
    pthread_once(&once, start);
    return display != NULL;
}

static unsigned x_modifiers(unsigned modifiers) {
    return (modifiers & MOD_ALT ? Mod1Mask : 0) | (modifiers & MOD_CONTROL ? ControlMask : 0)
        | (modifiers & MOD_SHIFT ? ShiftMask : 0) | (modifiers & MOD_WIN ? Mod4Mask : 0);
}

/* The top-level window is the child of the root that holds the given window; 0 when there is none. */
static Window top_level(Window window) {
    Window root, parent, *children;
    unsigned count;
    while (window != None && XQueryTree(display, window, &root, &parent, &children, &count)) {
        if (children) XFree(children);
        if (parent == root) return window;
        window = parent;
    }
    return 0;
}

HANDLE GetForegroundWindow(void) {
    Window focus;
    int revert;
    if (!connected()) return 0;
    pthread_mutex_lock(&lock);
    XGetInputFocus(display, &focus, &revert);
    HANDLE found = focus == PointerRoot ? 0 : top_level(focus);
    pthread_mutex_unlock(&lock);
    return found;
}

/* On Linux the main thread's id is the process id, so both come from _NET_WM_PID. */
unsigned GetWindowThreadProcessId(HANDLE window, unsigned *processId) {
    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    *processId = 0;
    if (!connected()) return 0;
    pthread_mutex_lock(&lock);
    if (XGetWindowProperty(display, window, XInternAtom(display, "_NET_WM_PID", False), 0, 1, False, XA_CARDINAL,
            &type, &format, &count, &after, &data) == Success && count == 1)
        *processId = (unsigned)*(unsigned long *)data;
    if (data) XFree(data);
    pthread_mutex_unlock(&lock);
    return *processId;
}

/* A process handle is its id, good while /proc holds it. */
HANDLE OpenProcess(unsigned rights, BOOL inherit, unsigned processId) {
    char path[32];
    snprintf(path, sizeof path, "/proc/%u", processId);
    return processId && access(path, F_OK) == 0 ? processId : 0;
}

BOOL QueryFullProcessImageNameW(HANDLE process, unsigned flags, uint16_t *path, int *length) {
    char link[32], target[4096];
    snprintf(link, sizeof link, "/proc/%ld/exe", (long)process);
    ssize_t size = readlink(link, target, sizeof target);
    if (size <= 0 || *length < 1) return 0;
    char *in = target, *out = (char *)path;
    size_t left = size, room = (*length - 1) * sizeof *path;
    iconv_t convert = iconv_open("UTF-16LE", "UTF-8");
    size_t converted = iconv(convert, &in, &left, &out, &room);
    iconv_close(convert);
    if (converted == (size_t)-1) return 0;
    *length = (out - (char *)path) / sizeof *path;
    path[*length] = 0;
    return 1;
}

BOOL CloseHandle(HANDLE handle) {
    return handle != 0;
}

BOOL GetClientRect(HANDLE window, RECT *rectangle) {
    XWindowAttributes attributes;
    if (!connected()) return 0;
    pthread_mutex_lock(&lock);
    BOOL found = XGetWindowAttributes(display, window, &attributes);
    pthread_mutex_unlock(&lock);
    if (!found) return 0;
    rectangle->left = rectangle->top = 0;
    rectangle->right = attributes.width;
    rectangle->bottom = attributes.height;
    return 1;
}

BOOL ClientToScreen(HANDLE window, POINT *point) {
    Window child;
    int x, y;
    if (!connected()) return 0;
    pthread_mutex_lock(&lock);
    BOOL found = XTranslateCoordinates(display, window, DefaultRootWindow(display), point->x, point->y, &x, &y, &child);
    pthread_mutex_unlock(&lock);
    if (found) {
        point->x = x;
        point->y = y;
    }
    return found;
}

/* A combination already held, here or by another program, fails as on Windows. Letter keys share
 * their virtual-key codes with the upper-case Latin-1 keysyms. */
BOOL RegisterHotKey(HANDLE window, int id, unsigned modifiers, unsigned key) {
    int free = -1, held = 0;
    if (!connected()) return 0;
    pthread_mutex_lock(&lock);
    KeyCode code = XKeysymToKeycode(display, tolower(key));
    unsigned state = x_modifiers(modifiers);
    for (int i = 0; i < ENTRIES; ++i) {
        held |= hotkeys[i].window && hotkeys[i].code == code && hotkeys[i].state == state;
        if (!hotkeys[i].window && free < 0) free = i;
    }
    BOOL registered = code && !held && free >= 0;
    if (registered) {
        failure = 0;
        XGrabKey(display, code, state, DefaultRootWindow(display), False, GrabModeAsync, GrabModeAsync);
        XSync(display, False);
        registered = failure != BadAccess;
    }
    if (registered) {
        hotkeys[free].window = window;
        hotkeys[free].id = id;
        hotkeys[free].code = code;
        hotkeys[free].state = state;
    }
    pthread_mutex_unlock(&lock);
    return registered;
}

BOOL UnregisterHotKey(HANDLE window, int id) {
    BOOL found = 0;
    if (!connected()) return 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < ENTRIES && !found; ++i) {
        if (!window || hotkeys[i].window != window || hotkeys[i].id != id) continue;
        XUngrabKey(display, hotkeys[i].code, hotkeys[i].state, DefaultRootWindow(display));
        XFlush(display);
        hotkeys[i].window = 0;
        found = 1;
    }
    pthread_mutex_unlock(&lock);
    return found;
}

HANDLE SetWinEventHook(unsigned eventMin, unsigned eventMax, HANDLE module, void *callback, unsigned processId,
        unsigned threadId, unsigned flags) {
    return ++hooks;
}

BOOL UnhookWinEvent(HANDLE hook) {
    return hook != 0;
}

/* Moves the window's top-level X window; a shown window stays in the table until it is hidden. */
BOOL SetWindowPos(HANDLE window, HANDLE after, int x, int y, int width, int height, unsigned flags) {
    if (!connected()) return 0;
    pthread_mutex_lock(&lock);
    if (!(flags & SWP_NOMOVE)) {
        XMoveWindow(display, top_level(window), x, y);
        XFlush(display);
    }
    if (flags & (SWP_SHOWWINDOW | SWP_HIDEWINDOW))
        for (int i = 0; i < ENTRIES; ++i) if (shown[i] == window) shown[i] = 0;
    for (int i = 0; i < ENTRIES && flags & SWP_SHOWWINDOW; ++i) {
        if (shown[i]) continue;
        shown[i] = window;
        break;
    }
    pthread_mutex_unlock(&lock);
    return 1;
}

BOOL IsWindowVisible(HANDLE window) {
    BOOL visible = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < ENTRIES; ++i) visible |= window && shown[i] == window;
    pthread_mutex_unlock(&lock);
    return visible;
}

BOOL SetLayeredWindowAttributes(HANDLE window, unsigned colorKey, unsigned char alpha, unsigned flags) {
    return 1;
}

BOOL SetWindowDisplayAffinity(HANDLE window, unsigned affinity) {
    return 1;
}
