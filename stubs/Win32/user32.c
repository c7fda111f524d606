/*
 * Stand-in for the Windows user32.dll, built as user32.dll.so: the user32 functions
 * the Quavimex app P/Invokes, so its code runs unchanged on Linux
 * (contract: /work/notes/standin-contract.md).
 *
 * - One "other app" window, the foreground window, handle 0x00010010. Its text is the
 *   file named by $QUAVIMEX_STANDIN_WINDOW (UTF-8), always all selected; its title is
 *   "<file name> - Editor" ("Editor" when the variable is unset).
 * - keybd_event and mouse_event track key and mouse-button state; Ctrl+C copies the window's text to STATE/clipboard.txt
 *   (deleting clipboard.html), Ctrl+V writes clipboard.txt over the window's file.
 * - RegisterHotKey/UnregisterHotKey keep this process's table and rewrite
 *   STATE/hotkeys-<pid>.txt ("<hwnd> <id> <fsModifiers> <vk>" per line, decimal).
 * - Window placement, DPI and capture calls accept any handle (Avalonia passes X11
 *   window ids) and report success.
 *
 * GetWindowText/GetWindowTextLength: on Linux the runtime binds DllImport entry points by
 * their exact name for every CharSet (no "A"/"W" suffix probing), so the CharSet.Auto
 * import (ClipboardService, marshalled as UTF-8) and the CharSet.Unicode import
 * (AutoContextService, UTF-16) both reach these same two symbols. They speak UTF-16,
 * as the Win32 functions do under CharSet.Unicode (and under CharSet.Auto on Windows).
 */
#define _GNU_SOURCE
#include "standin.h"

#include <dlfcn.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define FOREGROUND_HWND     ((intptr_t)0x00010010)
#define FIRST_NATIVE_HWND   ((intptr_t)0x00020000) /* WinForms stand-in NativeWindow handles; X11 ids are larger still */
#define STANDIN_HMONITOR    ((intptr_t)0x00010001)
#define STANDIN_DPI         96u

#define KEYEVENTF_KEYUP     0x0002u
#define VK_SHIFT    0x10
#define VK_CONTROL  0x11
#define VK_MENU     0x12
#define VK_C        0x43
#define VK_V        0x56
#define VK_LSHIFT   0xA0
#define VK_RSHIFT   0xA1
#define VK_LCONTROL 0xA2
#define VK_RCONTROL 0xA3
#define VK_LMENU    0xA4
#define VK_RMENU    0xA5

typedef struct tagPOINT {
    int32_t x;
    int32_t y;
} POINT;

typedef struct tagLASTINPUTINFO {
    uint32_t cbSize;
    uint32_t dwTime;
} LASTINPUTINFO;

typedef struct {
    intptr_t hwnd;
    int32_t id;
    uint32_t modifiers;
    uint32_t vk;
} hotkey_t;

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static unsigned char g_key_down[256];
static uint32_t g_last_input_tick;
static hotkey_t *g_hotkeys;
static size_t g_hotkey_count, g_hotkey_capacity;

/* Milliseconds on the clock behind .NET's Environment.TickCount (CLOCK_MONOTONIC_COARSE on Linux). */
static uint32_t tick_count(void)
{
    struct timespec ts;
    if (clock_gettime(CLOCK_MONOTONIC_COARSE, &ts) != 0)
        clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint32_t)((uint64_t)ts.tv_sec * 1000u + (uint64_t)ts.tv_nsec / 1000000u);
}

static void hotkey_file_path(char *buf, size_t size, int *ok)
{
    char name[64];
    snprintf(name, sizeof name, "hotkeys-%d.txt", (int)getpid());
    *ok = standin_state_path(buf, size, name) == 0;
}

/* The same path without creating STATE (for the clean-up at load time). */
static int hotkey_file_path_if_any(char *buf, size_t size)
{
    char dir[4096];
    if (standin_state_dir_path(dir, sizeof dir) != 0)
        return -1;
    int n = snprintf(buf, size, "%s/hotkeys-%d.txt", dir, (int)getpid());
    return (n < 0 || (size_t)n >= size) ? -1 : 0;
}

__attribute__((constructor)) static void user32_standin_load(void)
{
    /* No input has happened yet: the idle time counts from when the stand-in is loaded. */
    g_last_input_tick = tick_count();
    /* A hotkey table left by an earlier process with this pid is stale. */
    char path[4200];
    if (hotkey_file_path_if_any(path, sizeof path) == 0)
        unlink(path);
}

/* ---- the "other app" window ---- */

static const char *window_file(void)
{
    const char *file = getenv("QUAVIMEX_STANDIN_WINDOW");
    return (file && *file) ? file : NULL;
}

/* The title as UTF-16 (malloc'd), e.g. "note.txt - Editor". */
static uint16_t *window_title(size_t *units)
{
    const char *file = window_file();
    char title[4200];
    if (file) {
        const char *slash = strrchr(file, '/');
        snprintf(title, sizeof title, "%s - Editor", slash ? slash + 1 : file);
    } else {
        snprintf(title, sizeof title, "Editor");
    }
    return standin_utf8_to_utf16(title, strlen(title), units);
}

static int is_known_window(intptr_t hwnd)
{
    return hwnd == FOREGROUND_HWND || hwnd >= FIRST_NATIVE_HWND;
}

static void copy_selection_to_clipboard(void)
{
    const char *file = window_file();
    if (!file)
        return; /* empty window: nothing selected, the clipboard stays as it is */
    char *text;
    size_t len;
    if (standin_read_file(file, &text, &len) != 0) {
        if (errno != ENOENT)
            standin_log("WARN", "Ctrl+C: cannot read the window file %s: %s", file, strerror(errno));
        return;
    }
    if (len > 0) {
        char txt[4200], html[4200];
        if (standin_state_path(txt, sizeof txt, "clipboard.txt") != 0 ||
            standin_state_path(html, sizeof html, "clipboard.html") != 0) {
            standin_log("WARN", "Ctrl+C: cannot create the stand-in state directory: %s", strerror(errno));
        } else {
            unlink(html);
            if (standin_write_file_atomic(txt, text, len) != 0)
                standin_log("WARN", "Ctrl+C: cannot write %s: %s", txt, strerror(errno));
        }
    }
    free(text);
}

static void paste_clipboard_into_window(void)
{
    const char *file = window_file();
    if (!file)
        return;
    char txt[4200];
    if (standin_state_path(txt, sizeof txt, "clipboard.txt") != 0) {
        standin_log("WARN", "Ctrl+V: cannot create the stand-in state directory: %s", strerror(errno));
        return;
    }
    char *text;
    size_t len;
    if (standin_read_file(txt, &text, &len) != 0) {
        if (errno != ENOENT)
            standin_log("WARN", "Ctrl+V: cannot read %s: %s", txt, strerror(errno));
        return; /* no text on the clipboard: nothing is pasted */
    }
    if (standin_write_file_in_place(file, text, len) != 0)
        standin_log("WARN", "Ctrl+V: cannot write the window file %s: %s", file, strerror(errno));
    free(text);
}

static int is_down_locked(int vk)
{
    switch (vk) {
    case VK_SHIFT:
        return g_key_down[VK_SHIFT] || g_key_down[VK_LSHIFT] || g_key_down[VK_RSHIFT];
    case VK_CONTROL:
        return g_key_down[VK_CONTROL] || g_key_down[VK_LCONTROL] || g_key_down[VK_RCONTROL];
    case VK_MENU:
        return g_key_down[VK_MENU] || g_key_down[VK_LMENU] || g_key_down[VK_RMENU];
    default:
        return vk >= 0 && vk < 256 && g_key_down[vk];
    }
}

/* [DllImport("user32.dll", SetLastError = true)] void keybd_event(byte bVk, byte bScan, uint dwFlags, nuint dwExtraInfo) */
STANDIN_EXPORT void keybd_event(uint8_t bVk, uint8_t bScan, uint32_t dwFlags, uintptr_t dwExtraInfo)
{
    (void)bScan;
    (void)dwExtraInfo;
    int down = !(dwFlags & KEYEVENTF_KEYUP);
    pthread_mutex_lock(&g_lock);
    g_key_down[bVk] = (unsigned char)down;
    g_last_input_tick = tick_count();
    int ctrl = is_down_locked(VK_CONTROL);
    /* The clipboard work runs under the lock so concurrent shortcuts apply one after the other. */
    if (down && ctrl && bVk == VK_C)
        copy_selection_to_clipboard();
    else if (down && ctrl && bVk == VK_V)
        paste_clipboard_into_window();
    pthread_mutex_unlock(&g_lock);
    errno = 0;
}

/* void mouse_event(uint dwFlags, int dx, int dy, uint dwData, nuint dwExtraInfo): the mouse buttons' state,
 * which GetAsyncKeyState reports (VK_LBUTTON 0x01, VK_RBUTTON 0x02, VK_MBUTTON 0x04); the WinForms
 * stand-in's shell calls it for the pointer's presses and releases. */
STANDIN_EXPORT void mouse_event(uint32_t dwFlags, int32_t dx, int32_t dy, uint32_t dwData, uintptr_t dwExtraInfo)
{
    (void)dx; (void)dy; (void)dwData; (void)dwExtraInfo;
    pthread_mutex_lock(&g_lock);
    for (int i = 0; i < 3; i++) {          /* LEFTDOWN 0x2/UP 0x4, RIGHTDOWN 0x8/UP 0x10, MIDDLEDOWN 0x20/UP 0x40 */
        int vk = i == 0 ? 0x01 : i == 1 ? 0x02 : 0x04;
        if (dwFlags & (0x2u << (2 * i)))
            g_key_down[vk] = 1;
        if (dwFlags & (0x4u << (2 * i)))
            g_key_down[vk] = 0;
    }
    g_last_input_tick = tick_count();
    pthread_mutex_unlock(&g_lock);
    errno = 0;
}

/* [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")] short GetAsyncKeyState(int virtualKey) */
STANDIN_EXPORT int16_t GetAsyncKeyState(int32_t vKey)
{
    pthread_mutex_lock(&g_lock);
    int down = is_down_locked(vKey);
    pthread_mutex_unlock(&g_lock);
    return down ? (int16_t)0x8000 : 0;
}

/* [DllImport("user32.dll")] bool GetLastInputInfo(ref LastInputInfo info) */
STANDIN_EXPORT BOOL GetLastInputInfo(LASTINPUTINFO *plii)
{
    if (!plii || plii->cbSize != sizeof(LASTINPUTINFO))
        return standin_fail(ERROR_INVALID_PARAMETER, FALSE);
    pthread_mutex_lock(&g_lock);
    plii->dwTime = g_last_input_tick;
    pthread_mutex_unlock(&g_lock);
    errno = 0;
    return TRUE;
}

/* [DllImport("user32.dll")] nint GetForegroundWindow() */
STANDIN_EXPORT void *GetForegroundWindow(void)
{
    return (void *)FOREGROUND_HWND;
}

/* An X11 window (the app's Avalonia windows) gets the keyboard focus, as the foreground window does on Windows:
 * on a display with no window manager nothing else activates it. libX11 is loaded when first needed; X errors
 * (e.g. a window already gone) are ignored while these calls run. */
static int ignore_x_error(void *display, void *event) { (void)display; (void)event; return 0; }

static void focus_x11_window(unsigned long window)
{
    static void *(*open_display)(const char *);
    static void *display;
    static int tried;
    if (!tried) {
        tried = 1;
        void *x11 = getenv("DISPLAY") ? dlopen("libX11.so.6", RTLD_NOW | RTLD_LOCAL) : NULL;
        open_display = x11 ? (void *(*)(const char *))dlsym(x11, "XOpenDisplay") : NULL;
        display = open_display ? open_display(NULL) : NULL;
    }
    if (!display)
        return;
    void *x11 = dlopen("libX11.so.6", RTLD_NOW | RTLD_NOLOAD);
    void *(*set_handler)(void *) = (void *(*)(void *))dlsym(x11, "XSetErrorHandler");
    int (*raise)(void *, unsigned long) = (int (*)(void *, unsigned long))dlsym(x11, "XRaiseWindow");
    int (*focus)(void *, unsigned long, int, unsigned long) = (int (*)(void *, unsigned long, int, unsigned long))dlsym(x11, "XSetInputFocus");
    int (*sync)(void *, int) = (int (*)(void *, int))dlsym(x11, "XSync");
    void *previous = set_handler((void *)ignore_x_error);
    for (int attempt = 0; attempt < 10; attempt++) {   /* a window just shown may not be mapped yet */
        raise(display, window);
        focus(display, window, 1 /* RevertToPointerRoot */, 0 /* CurrentTime */);
        sync(display, 0);
        int (*get_focus)(void *, unsigned long *, int *) = (int (*)(void *, unsigned long *, int *))dlsym(x11, "XGetInputFocus");
        unsigned long focused = 0;
        int revert = 0;
        get_focus(display, &focused, &revert);
        if (focused == window)
            break;
        usleep(20000);
    }
    set_handler(previous);
    dlclose(x11);
}

/* [DllImport("user32.dll")] bool SetForegroundWindow(nint hWnd) */
STANDIN_EXPORT BOOL SetForegroundWindow(void *hWnd)
{
    if (!hWnd)
        return standin_fail(ERROR_INVALID_WINDOW_HANDLE, FALSE);
    if ((intptr_t)hWnd != FOREGROUND_HWND)
        focus_x11_window((unsigned long)(intptr_t)hWnd);
    errno = 0;
    return TRUE;
}

/* [DllImport("user32.dll", SetLastError = true)] bool IsWindow(IntPtr hWnd) */
STANDIN_EXPORT BOOL IsWindow(void *hWnd)
{
    errno = 0;
    return is_known_window((intptr_t)hWnd) ? TRUE : FALSE;
}

/* [DllImport("user32.dll", CharSet = Auto|Unicode, SetLastError = true)] int GetWindowTextLength(nint hWnd) -- UTF-16 units */
STANDIN_EXPORT int32_t GetWindowTextLength(void *hWnd)
{
    intptr_t h = (intptr_t)hWnd;
    if (!is_known_window(h))
        return standin_fail(ERROR_INVALID_WINDOW_HANDLE, 0);
    errno = 0;
    if (h != FOREGROUND_HWND)
        return 0; /* the app's own windows: no caption known here */
    size_t units = 0;
    uint16_t *title = window_title(&units);
    free(title);
    return (int32_t)units;
}

/* [DllImport("user32.dll", CharSet = Auto|Unicode, SetLastError = true)] int GetWindowText(nint hWnd, StringBuilder lpString, int nMaxCount)
 * Copies at most nMaxCount - 1 UTF-16 units plus a terminating NUL; returns the units copied. */
STANDIN_EXPORT int32_t GetWindowText(void *hWnd, uint16_t *lpString, int32_t nMaxCount)
{
    intptr_t h = (intptr_t)hWnd;
    if (!lpString || nMaxCount <= 0)
        return standin_fail(ERROR_INVALID_PARAMETER, 0);
    lpString[0] = 0;
    if (!is_known_window(h))
        return standin_fail(ERROR_INVALID_WINDOW_HANDLE, 0);
    errno = 0;
    if (h != FOREGROUND_HWND)
        return 0;
    size_t units = 0;
    uint16_t *title = window_title(&units);
    if (!title)
        return 0;
    size_t n = units < (size_t)nMaxCount - 1 ? units : (size_t)nMaxCount - 1;
    if (n > 0 && n < units && title[n - 1] >= 0xD800 && title[n - 1] <= 0xDBFF)
        n--; /* do not split a surrogate pair */
    memcpy(lpString, title, n * sizeof(uint16_t));
    lpString[n] = 0;
    free(title);
    return (int32_t)n;
}

/* [DllImport("user32.dll", SetLastError = true)] uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId)
 * The "other app" window belongs to the parent process (a running process that is not the app);
 * every other handle the stand-ins accept belongs to the app itself. */
STANDIN_EXPORT uint32_t GetWindowThreadProcessId(void *hWnd, uint32_t *lpdwProcessId)
{
    intptr_t h = (intptr_t)hWnd;
    if (!is_known_window(h)) {
        if (lpdwProcessId)
            *lpdwProcessId = 0;
        return (uint32_t)standin_fail(ERROR_INVALID_WINDOW_HANDLE, 0);
    }
    uint32_t pid = (uint32_t)(h == FOREGROUND_HWND ? getppid() : getpid());
    if (lpdwProcessId)
        *lpdwProcessId = pid;
    errno = 0;
    return pid; /* thread id: the process's main thread, whose id equals the pid on Linux */
}

/* ---- hotkeys ---- */

/* Rewrites STATE/hotkeys-<pid>.txt from the table. Called with g_lock held. */
static int write_hotkey_file_locked(void)
{
    char path[4200];
    int ok;
    hotkey_file_path(path, sizeof path, &ok);
    if (!ok)
        return -1;
    size_t cap = g_hotkey_count * 80 + 1, used = 0;
    char *buf = malloc(cap);
    if (!buf)
        return -1;
    buf[0] = '\0';
    for (size_t i = 0; i < g_hotkey_count; i++) {
        const hotkey_t *k = &g_hotkeys[i];
        used += (size_t)snprintf(buf + used, cap - used, "%lld %d %u %u\n",
                                 (long long)k->hwnd, (int)k->id, k->modifiers, k->vk);
    }
    int r = standin_write_file_atomic(path, buf, used);
    free(buf);
    return r;
}

/* [DllImport("user32.dll")] bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk) */
STANDIN_EXPORT BOOL RegisterHotKey(void *hWnd, int32_t id, uint32_t fsModifiers, uint32_t vk)
{
    intptr_t h = (intptr_t)hWnd;
    pthread_mutex_lock(&g_lock);
    for (size_t i = 0; i < g_hotkey_count; i++) {
        hotkey_t *k = &g_hotkeys[i];
        if ((k->modifiers & 0xF) != (fsModifiers & 0xF) || k->vk != vk)
            continue;
        if (k->hwnd == h && k->id == id) { /* the same registration again */
            k->modifiers = fsModifiers;
            int r = write_hotkey_file_locked();
            pthread_mutex_unlock(&g_lock);
            if (r != 0)
                standin_log("WARN", "RegisterHotKey: cannot write the hotkey table: %s", strerror(errno));
            errno = 0;
            return TRUE;
        }
        pthread_mutex_unlock(&g_lock);
        return standin_fail(ERROR_HOTKEY_ALREADY_REGISTERED, FALSE);
    }
    if (g_hotkey_count == g_hotkey_capacity) {
        size_t cap = g_hotkey_capacity ? g_hotkey_capacity * 2 : 8;
        hotkey_t *bigger = realloc(g_hotkeys, cap * sizeof *bigger);
        if (!bigger) {
            pthread_mutex_unlock(&g_lock);
            return standin_fail(ERROR_INVALID_FUNCTION, FALSE);
        }
        g_hotkeys = bigger;
        g_hotkey_capacity = cap;
    }
    g_hotkeys[g_hotkey_count++] = (hotkey_t){ h, id, fsModifiers, vk };
    if (write_hotkey_file_locked() != 0) {
        /* Without the table file the hotkey could never be delivered: the registration fails. */
        int saved = errno;
        g_hotkey_count--;
        pthread_mutex_unlock(&g_lock);
        standin_log("WARN", "RegisterHotKey: cannot write the hotkey table: %s", strerror(saved));
        return standin_fail(ERROR_INVALID_FUNCTION, FALSE);
    }
    pthread_mutex_unlock(&g_lock);
    errno = 0;
    return TRUE;
}

/* [DllImport("user32.dll")] bool UnregisterHotKey(IntPtr hWnd, int id) */
STANDIN_EXPORT BOOL UnregisterHotKey(void *hWnd, int32_t id)
{
    intptr_t h = (intptr_t)hWnd;
    pthread_mutex_lock(&g_lock);
    size_t kept = 0;
    for (size_t i = 0; i < g_hotkey_count; i++)
        if (!(g_hotkeys[i].hwnd == h && g_hotkeys[i].id == id))
            g_hotkeys[kept++] = g_hotkeys[i];
    if (kept == g_hotkey_count) {
        pthread_mutex_unlock(&g_lock);
        return standin_fail(ERROR_HOTKEY_NOT_REGISTERED, FALSE);
    }
    g_hotkey_count = kept;
    int r = write_hotkey_file_locked();
    pthread_mutex_unlock(&g_lock);
    if (r != 0)
        standin_log("WARN", "UnregisterHotKey: cannot write the hotkey table: %s", strerror(errno));
    errno = 0;
    return TRUE;
}

/* ---- window placement, capture, DPI: accepted for any handle ---- */

/* [DllImport("user32.dll", SetLastError = true)] bool SetWindowPos(nint hwnd, nint hwndInsertAfter, int x, int y, int cx, int cy, int flags) */
STANDIN_EXPORT BOOL SetWindowPos(void *hWnd, void *hWndInsertAfter, int32_t X, int32_t Y, int32_t cx, int32_t cy, int32_t uFlags)
{
    (void)hWndInsertAfter; (void)X; (void)Y; (void)cx; (void)cy; (void)uFlags;
    if (!hWnd)
        return standin_fail(ERROR_INVALID_WINDOW_HANDLE, FALSE);
    errno = 0;
    return TRUE;
}

/* [DllImport("user32.dll")] bool ShowWindow(nint hwnd, int command) */
STANDIN_EXPORT BOOL ShowWindow(void *hWnd, int32_t nCmdShow)
{
    (void)nCmdShow;
    if (!hWnd)
        return standin_fail(ERROR_INVALID_WINDOW_HANDLE, FALSE);
    errno = 0;
    return TRUE;
}

/* [DllImport("user32.dll")] bool ReleaseCapture() */
STANDIN_EXPORT BOOL ReleaseCapture(void)
{
    errno = 0;
    return TRUE;
}

/* [DllImport("user32.dll")] nint SendMessage(nint hwnd, int message, nint wparam, nint lparam)
 * 0 = the message was processed (e.g. WM_NCLBUTTONDOWN for the HUD drag). */
STANDIN_EXPORT intptr_t SendMessage(void *hWnd, int32_t Msg, intptr_t wParam, intptr_t lParam)
{
    (void)hWnd; (void)Msg; (void)wParam; (void)lParam;
    errno = 0;
    return 0;
}

/* [DllImport("user32.dll")] uint GetDpiForWindow(nint hwnd) */
STANDIN_EXPORT uint32_t GetDpiForWindow(void *hWnd)
{
    return hWnd ? STANDIN_DPI : 0;
}

/* [DllImport("user32.dll")] nint MonitorFromPoint(POINT pt, uint flags) -- the one stand-in monitor */
STANDIN_EXPORT void *MonitorFromPoint(POINT pt, uint32_t dwFlags)
{
    (void)pt; (void)dwFlags;
    return (void *)STANDIN_HMONITOR;
}
