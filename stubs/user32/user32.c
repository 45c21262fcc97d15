/* Stand-in for the Windows user32 calls that ShellForm makes (window drag and resize, bringing
 * the shell to the front), built as libuser32.so beside CyneRen.exe on machines that aren't
 * Windows. There is no Windows window manager here: each call succeeds and does nothing, so the
 * shell's own window handling around it runs. */
int ReleaseCapture(void) { return 1; }
void *SendMessage(void *hwnd, int msg, void *wparam, void *lparam) { return 0; }
int SetForegroundWindow(void *hwnd) { return 1; }
