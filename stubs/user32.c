/* Stand-in for Windows' user32.dll: answers the five calls that WindowTitleHelper imports from the
   top-level X11 windows of the display named by $DISPLAY, through Xlib. Window handles are X window
   ids, BOOL is int, and text is UTF-16 (CharSet.Unicode). */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <iconv.h>
#include <stdint.h>
#include <string.h>

typedef int (*EnumWindowsProc)(Window window, intptr_t parameter);

/* A window may vanish during a pass; Xlib's default handler would end the process. */
static int IgnoreError(Display *display, XErrorEvent *error) { return 0; }

static Display *Open(void)
{
    static Display *display;
    if (!display) { XSetErrorHandler(IgnoreError); display = XOpenDisplay(NULL); }
    return display;
}

/* Returns the number of bytes written to out; stops short at a character that does not fit. */
static size_t Convert(const char *to, const char *from, char *in, size_t inBytes, char *out, size_t outBytes)
{
    iconv_t converter = iconv_open(to, from);
    char *start = out;
    iconv(converter, &in, &inBytes, &out, &outBytes);
    iconv_close(converter);
    return out - start;
}

int EnumWindows(EnumWindowsProc callback, intptr_t parameter)
{
    Display *display = Open();
    Window root, parent, *children = NULL;
    unsigned int count = 0, index;
    if (!display || !XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count)) return 0;
    for (index = 0; index < count && callback(children[index], parameter); index++) {}
    if (children) XFree(children);
    return 1;
}

unsigned int GetWindowThreadProcessId(Window window, unsigned int *processId)
{
    Atom type;
    int format;
    unsigned long items, remaining;
    unsigned char *data = NULL;
    *processId = 0;
    if (XGetWindowProperty(Open(), window, XInternAtom(Open(), "_NET_WM_PID", False), 0, 1, False, XA_CARDINAL,
            &type, &format, &items, &remaining, &data) == Success && items == 1) *processId = (unsigned int)*(unsigned long *)data;
    if (data) XFree(data);
    return *processId;
}

int IsWindowVisible(Window window)
{
    XWindowAttributes attributes;
    return XGetWindowAttributes(Open(), window, &attributes) && attributes.map_state == IsViewable;
}

int GetWindowText(Window window, uint16_t *text, int maximumLength)
{
    XTextProperty property = { NULL };
    char **list = NULL;
    int count = 0;
    size_t length = 0;
    if (maximumLength <= 0) return 0;
    /* Decoded by the property's type: STRING, COMPOUND_TEXT or UTF8_STRING. */
    if (XGetWMName(Open(), window, &property) && Xutf8TextPropertyToTextList(Open(), &property, &list, &count) >= Success && count > 0)
        length = Convert("UTF-16LE", "UTF-8", list[0], strlen(list[0]), (char *)text, (maximumLength - 1) * 2) / 2;
    if (list) XFreeStringList(list);
    if (property.value) XFree(property.value);
    text[length] = 0;
    return (int)length;
}

int SetWindowText(Window window, const uint16_t *text)
{
    size_t length = 0;
    while (text[length]) length++;
    char utf8[length * 3 + 1];
    size_t bytes = Convert("UTF-8", "UTF-16LE", (char *)text, length * 2, utf8, sizeof utf8);
    XChangeProperty(Open(), window, XA_WM_NAME, XInternAtom(Open(), "UTF8_STRING", False), 8, PropModeReplace,
        (unsigned char *)utf8, (int)bytes);
    XFlush(Open());
    return 1;
}
