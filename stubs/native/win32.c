/* Stand-in for the two Win32 libraries the mod calls (user32.dll, kernel32.dll): it keeps the
 * window styles, layered attributes and visibility set on each handle so they can be read back. */
#include <stdint.h>

#define SLOTS 64
typedef struct { intptr_t hwnd; intptr_t exstyle; uint32_t key; uint8_t alpha; uint32_t flags; int shown; int used; } Window;
static Window windows[SLOTS];

static Window *find(intptr_t hwnd) {
    for (int i = 0; i < SLOTS; i++)
        if (windows[i].used && windows[i].hwnd == hwnd) return &windows[i];
    for (int i = 0; i < SLOTS; i++)
        if (!windows[i].used) { windows[i] = (Window){ hwnd, 0, 0, 255, 0, 1, 1 }; return &windows[i]; }
    return &windows[SLOTS - 1];
}

intptr_t GetWindowLongPtr(intptr_t hwnd, int index) { return index == -20 ? find(hwnd)->exstyle : 0; }

intptr_t SetWindowLongPtr(intptr_t hwnd, int index, intptr_t value) {
    Window *w = find(hwnd);
    intptr_t old = w->exstyle;
    if (index == -20) w->exstyle = value;
    return old;
}

int SetLayeredWindowAttributes(intptr_t hwnd, uint32_t key, uint8_t alpha, uint32_t flags) {
    Window *w = find(hwnd);
    w->key = key; w->alpha = alpha; w->flags = flags;
    return 1;
}

/* The process's console window is one fixed handle. */
intptr_t GetConsoleWindow(void) { return 0x7c0; }

/* 0 hides, any other command shows; the result tells whether the window was visible before. */
int ShowWindow(intptr_t hwnd, int cmd) {
    Window *w = find(hwnd);
    int was = w->shown;
    w->shown = cmd != 0;
    return was;
}

/* Read-back for the host's checks: what was last set on a handle. */
int StandInWindowState(intptr_t hwnd, intptr_t *exstyle, uint32_t *key, uint8_t *alpha, uint32_t *flags) {
    Window *w = find(hwnd);
    *exstyle = w->exstyle; *key = w->key; *alpha = w->alpha; *flags = w->flags;
    return w->shown;
}
