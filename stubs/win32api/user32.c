/*
 * Stand-in for user32.dll on Linux (built into libuser32.so, which Mono loads for
 * DllImport("user32.dll")). Windows' desktop shell is not rebuilt here: no window is ever
 * found, none is in the foreground, enumerations call back nothing and the mouse hook
 * installs nothing, so the wallpaper windows stay unattached as the program allows.
 */
#include <stdint.h>
#include <stddef.h>

typedef void *HWND;
typedef int (*ENUMPROC)(HWND, intptr_t);
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;

HWND FindWindow(const char *cls, const char *title) { return NULL; }
HWND FindWindowEx(HWND parent, HWND after, const char *cls, const char *title) { return NULL; }
intptr_t GetWindowLongPtr(HWND hwnd, int index) { return 0; }
intptr_t SetWindowLongPtr(HWND hwnd, int index, intptr_t value) { return 0; }

intptr_t SendMessageTimeout(HWND hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam,
                            uint32_t flags, uint32_t timeout, intptr_t *result)
{
    if (result) *result = 0;
    return 0;
}

intptr_t SendMessage(HWND hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam) { return 0; }
int EnumWindows(ENUMPROC proc, intptr_t lparam) { return 1; }
int EnumChildWindows(HWND parent, ENUMPROC proc, intptr_t lparam) { return 1; }
int SetLayeredWindowAttributes(HWND hwnd, uint32_t key, uint8_t alpha, uint32_t flags) { return 0; }
HWND SetParent(HWND child, HWND parent) { return NULL; }
int SetWindowPos(HWND hwnd, HWND after, int x, int y, int cx, int cy, uint32_t flags) { return 0; }
int ShowWindow(HWND hwnd, int cmd) { return 0; }

int GetWindowRect(HWND hwnd, RECT *rect)
{
    if (rect) rect->left = rect->top = rect->right = rect->bottom = 0;
    return 0;
}

HWND GetForegroundWindow(void) { return NULL; }

int GetClassName(HWND hwnd, char *buffer, int size)
{
    if (buffer && size > 0) buffer[0] = '\0';
    return 0;
}

uint32_t GetWindowThreadProcessId(HWND hwnd, uint32_t *pid)
{
    if (pid) *pid = 0;
    return 0;
}

int GetGUIThreadInfo(uint32_t thread, void *info) { return 0; }
HWND WindowFromPoint(POINT pt) { return NULL; }
HWND GetAncestor(HWND hwnd, uint32_t flags) { return NULL; }
int ScreenToClient(HWND hwnd, POINT *pt) { return 0; }

void *SetWindowsHookEx(int id, void *proc, void *module, uint32_t thread) { return NULL; }
int UnhookWindowsHookEx(void *hook) { return 0; }
intptr_t CallNextHookEx(void *hook, int code, intptr_t wparam, intptr_t lparam) { return 0; }
