/*
 * Stand-in for the game, built beside the program as FortniteClient-Win64-Shipping, since the
 * program attaches only to a foreground window whose process image name starts with
 * "FortniteClient-". It is not the game: it opens a plain 1280x720 X window, names its process in
 * _NET_WM_PID, takes the input focus, prints the window's id once it holds it, and waits to be ended.
 */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <stdio.h>
#include <unistd.h>

int main(void) {
    Display *display = XOpenDisplay(NULL);
    if (!display) {
        fputs("Nenhum display X aberto (DISPLAY).\n", stderr);
        return 1;
    }
    Window window = XCreateSimpleWindow(display, DefaultRootWindow(display), 0, 0, 1280, 720, 0, 0, 0);
    long pid = getpid();
    XChangeProperty(display, window, XInternAtom(display, "_NET_WM_PID", False), XA_CARDINAL, 32, PropModeReplace,
        (unsigned char *)&pid, 1);
    XSelectInput(display, window, StructureNotifyMask);
    XMapWindow(display, window);
    XEvent event;
    /* The focus can only go to a window that is already viewable. */
    do XNextEvent(display, &event); while (event.type != MapNotify);
    XSetInputFocus(display, window, RevertToPointerRoot, CurrentTime);
    XSync(display, False);
    printf("%lu\n", window);
    fflush(stdout);
    for (;;) XNextEvent(display, &event);
}
