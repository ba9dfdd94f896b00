/* Stand-in for Windows' user32.dll on Linux: only GetKeyState, the one member the emulator calls.
 * It answers from the keyboard of the X server on $DISPLAY. A virtual-key code from VK_F1 (0x70)
 * on is taken as the function key XK_F1 + (code - 0x70); the result is 0x8000 while that key is
 * down, else 0, and always 0 when no display could be opened (tried once).
 * Built as libuser32.so next to ConsoleApp1.exe, where Mono looks for "user32.dll". */
#include <X11/Xlib.h>
#include <X11/keysym.h>

static Display *display;
static int display_tried;

short GetKeyState(int key_code)
{
    char keys[32];
    KeyCode code;

    if (!display_tried) {
        display_tried = 1;
        display = XOpenDisplay(NULL);
    }
    if (display == NULL || key_code < 0x70)
        return 0;
    code = XKeysymToKeycode(display, XK_F1 + (key_code - 0x70));
    if (code == 0)
        return 0;
    XQueryKeymap(display, keys);
    return (keys[code / 8] & (1 << (code % 8))) ? (short)0x8000 : 0;
}
