/* A plain stand-in for the Windows calls that src/ imports from user32.dll and dwmapi.dll.
   Mono looks for those as libuser32.dll.so and libdwmapi.dll.so beside the exe; the build
   compiles this file into both names. Each function does nothing and answers success. */

int ShowWindow(void *window, int command) { return 1; }
int SetForegroundWindow(void *window) { return 1; }
void *GetForegroundWindow(void) { return 0; }
int FlashWindowEx(void *info) { return 1; }
int SetWindowPos(void *window, void *after, int x, int y, int width, int height, unsigned flags) { return 1; }
int AllowSetForegroundWindow(int processId) { return 1; }
int DwmSetWindowAttribute(void *window, int attribute, void *value, int size) { return 0; /* S_OK */ }
