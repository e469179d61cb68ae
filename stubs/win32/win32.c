/*
 * Stand-in for the user32, dwmapi and kernel32 functions that AirView P/Invokes, for non-Windows
 * builds only (mapped by the dllmap entries of App.config). The system DPI is 96; window
 * functions do nothing and report that no window was found; SetThreadExecutionState only
 * returns the previous flags.
 */
#include <stdint.h>

typedef struct { int32_t left, top, right, bottom; } rect;

static uint32_t execution_state = 0x80000000u;

int32_t GetDpiForWindow(void *window) { (void)window; return 96; }
int32_t GetDpiForSystem(void) { return 96; }
int32_t ReleaseCapture(void) { return 1; }
int32_t PostMessage(void *window, int32_t message, intptr_t wparam, intptr_t lparam) {
  (void)window; (void)message; (void)wparam; (void)lparam; return 1;
}
int32_t DwmSetWindowAttribute(void *window, int32_t attribute, void *value, int32_t size) {
  (void)window; (void)attribute; (void)value; (void)size; return 0;
}
uint32_t SetThreadExecutionState(uint32_t flags) {
  uint32_t previous = execution_state;
  execution_state = flags;
  return previous;
}
int32_t SetForegroundWindow(void *window) { (void)window; return 0; }
int32_t IsIconic(void *window) { (void)window; return 0; }
int32_t ShowWindowAsync(void *window, int32_t command) { (void)window; (void)command; return 0; }
uint32_t GetWindowThreadProcessId(void *window, int32_t *process) {
  (void)window; if (process) *process = 0; return 0;
}
int32_t GetWindowRect(void *window, rect *value) {
  (void)window; if (value) value->left = value->top = value->right = value->bottom = 0; return 0;
}
int32_t GetWindowLong(void *window, int32_t index) { (void)window; (void)index; return 0; }
int32_t SetWindowLong(void *window, int32_t index, int32_t style) { (void)window; (void)index; (void)style; return 0; }
int32_t SetWindowPos(void *window, void *after, int32_t x, int32_t y, int32_t w, int32_t h, int32_t flags) {
  (void)window; (void)after; (void)x; (void)y; (void)w; (void)h; (void)flags; return 0;
}
