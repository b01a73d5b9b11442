/*
 * Stand-in for Windows' clipboard listeners (user32 AddClipboardFormatListener and
 * RemoveClipboardFormatListener), which ClipboardSync's hidden ClipboardWatcher window calls. Built
 * with the other files here into libwinstub.so (-lX11 -lXfixes). From Add until Remove, the window
 * gets WM_CLIPBOARDUPDATE each time the X11 CLIPBOARD selection is set: a thread on its own Display
 * connection ($DISPLAY) waits for XFixes selection events and sends each listening window the
 * ClientMessage that Mono's WinForms posts as a message on the window's own thread (type atom
 * _SWF_PostMessageAtom, format 32, l[0] = the window, which is its X window id, l[1] = the message).
 */
#include <pthread.h>
#include <stdint.h>
#include <X11/Xlib.h>
#include <X11/extensions/Xfixes.h>

#define WM_CLIPBOARDUPDATE 0x031D
#define MAX_LISTENERS 64

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Window listeners[MAX_LISTENERS];
static int started;

static void *watch(void *unused)
{
    (void)unused;
    Display *dpy = XOpenDisplay(NULL);
    int event_base, error_base;
    if (!dpy || !XFixesQueryExtension(dpy, &event_base, &error_base)) return NULL;
    Atom post = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    XFixesSelectSelectionInput(dpy, DefaultRootWindow(dpy), XInternAtom(dpy, "CLIPBOARD", False),
                               XFixesSetSelectionOwnerNotifyMask);
    for (;;) {
        XEvent ev;
        XNextEvent(dpy, &ev);
        if (ev.type != event_base + XFixesSelectionNotify) continue;
        pthread_mutex_lock(&lock);
        for (int i = 0; i < MAX_LISTENERS; i++) {
            if (!listeners[i]) continue;
            XEvent msg = { .xclient = { .type = ClientMessage, .window = listeners[i],
                                        .message_type = post, .format = 32 } };
            msg.xclient.data.l[0] = (long)listeners[i];
            msg.xclient.data.l[1] = WM_CLIPBOARDUPDATE;
            XSendEvent(dpy, listeners[i], False, NoEventMask, &msg);
        }
        XFlush(dpy);
        pthread_mutex_unlock(&lock);
    }
}

int32_t AddClipboardFormatListener(void *hwnd)
{
    int32_t added = 0;
    pthread_t thread;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_LISTENERS && !added; i++)
        if (!listeners[i]) listeners[i] = (Window)(uintptr_t)hwnd, added = 1;
    if (added && !started && pthread_create(&thread, NULL, watch, NULL) == 0)
        started = 1, pthread_detach(thread);
    pthread_mutex_unlock(&lock);
    return added;
}

int32_t RemoveClipboardFormatListener(void *hwnd)
{
    int32_t removed = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_LISTENERS && !removed; i++)
        if (listeners[i] == (Window)(uintptr_t)hwnd) listeners[i] = 0, removed = 1;
    pthread_mutex_unlock(&lock);
    return removed;
}
