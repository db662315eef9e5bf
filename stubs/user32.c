/* Stand-in for the Windows user32 functions that Chiri's Native class imports, built to
   libuser32.so beside Chiri.exe when not on Windows. There are no global hotkeys here:
   registering succeeds and WM_HOTKEY never comes. Icons are freed by Mono itself, and a
   window drag has no window manager to hand the mouse to. */
typedef void *HANDLE;

int RegisterHotKey(HANDLE hwnd, int id, unsigned mods, unsigned vk) { return 1; }
int UnregisterHotKey(HANDLE hwnd, int id) { return 1; }
int DestroyIcon(HANDLE icon) { return 1; }
int ReleaseCapture(void) { return 1; }
HANDLE SendMessage(HANDLE hwnd, int msg, HANDLE wparam, HANDLE lparam) { return 0; }
