/* Stand-in for Windows' user32, which Linux lacks: the eleven functions that Connect imports,
 * built by the build into libuser32.so beside cnvs8addin.dll. It keeps one foreground window;
 * every window belongs to one thread, and no window is ever minimised. */

static long foreground = 0;

static int make_foreground(long hwnd) { long previous = foreground; foreground = hwnd; return (int)previous; }

int GetForegroundWindow(void) { return (int)foreground; }
int GetActiveWindow(void) { return (int)foreground; }
int GetTopWindow(long hwnd) { return (int)foreground; }
int GetWindowThreadProcessId(long hwnd, long lpdwProcessid) { return hwnd != 0 ? 1 : 0; }
/* As on Windows, a thread can't be attached to itself, nor to no thread. */
int AttachThreadInput(long idattach, long idattachto, long fAttach) { return idattach != 0 && idattachto != 0 && idattach != idattachto; }
int IsIconic(long hwnd) { return 0; }
int ShowWindow(long hwnd, long nCmdShow) { return 1; }
int BringWindowToTop(long hwnd) { make_foreground(hwnd); return 1; }
int SetForegroundWindow(long hwnd) { make_foreground(hwnd); return 1; }
int SetActiveWindow(long hwnd) { return make_foreground(hwnd); }
int SetFocus(long hwnd) { return make_foreground(hwnd); }
