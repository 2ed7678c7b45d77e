/*
 * Stand-in for imm32.dll on Linux (built into libimm32.so). There are no Windows IME windows
 * here, so the IME cell reads the alphanumeric mode.
 */
#include <stddef.h>

void *ImmGetDefaultIMEWnd(void *hwnd) { return NULL; }
