/* Stand-in for Windows' user32, which Linux lacks: the eleven functions that Connect imports,
 * built by the build into libuser32.so beside cnvs8addin.dll. It keeps one foreground window;
 * every window has a thread of its own, numbered as the window, and no window is ever minimised. */

static long foreground = 0x7fffffff; /* at start, another program's window has the focus */

static int make_foreground(long hwnd) { long previous = foreground; foreground = hwnd; return (int)previous; }

int GetForegroundWindow(void) { return (int)foreground; }
int GetActiveWindow(void) { return (int)foreground; }
int GetTopWindow(long hwnd) { return (int)foreground; }
int GetWindowThreadProcessId(long hwnd, int *lpdwProcessid) { return (int)hwnd; }
/* As on Windows, a thread can't be attached to itself, nor to no thread. */
int AttachThreadInput(int idattach, int idattachto, int fAttach) { return idattach != 0 && idattachto != 0 && idattach != idattachto; }
int IsIconic(long hwnd) { return 0; }
int ShowWindow(long hwnd, int nCmdShow) { return 1; }
int BringWindowToTop(long hwnd) { make_foreground(hwnd); return 1; }
int SetForegroundWindow(long hwnd) { make_foreground(hwnd); return 1; }
int SetActiveWindow(long hwnd) { return make_foreground(hwnd); }
int SetFocus(long hwnd) { return make_foreground(hwnd); }
