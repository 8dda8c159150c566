/*
 * Stand-in for the Windows user32.dll / kernel32.dll calls that MemoFloat makes through DllImport,
 * so that it runs under Mono on Linux. It is not Windows: built with gcc into libuser32.so and
 * libkernel32.so, which Mono loads for "user32.dll" and "kernel32.dll" from beside the exe or from
 * LD_LIBRARY_PATH. SetForegroundWindow remembers the window that GetForegroundWindow then returns;
 * hotkeys are recorded and succeed, but no key is grabbed; thread ids are the real ones.
 *
 *   gcc -shared -fPIC -o libuser32.so win32.c && cp libuser32.so libkernel32.so
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <sys/syscall.h>
#include <unistd.h>

static void *foreground;
static uint32_t foreground_thread;

static struct { void *hwnd; int id; } hotkeys[64];
static int hotkey_count;

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }

int SetForegroundWindow(void *hwnd) {
    foreground = hwnd;
    foreground_thread = GetCurrentThreadId();
    return hwnd != 0;
}

void *GetForegroundWindow(void) { return foreground; }

/* Only the foreground window's thread is known: the one that made it the foreground. */
uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid) {
    if (hwnd == 0 || hwnd != foreground) return 0;
    if (pid) *pid = (uint32_t)getpid();
    return foreground_thread;
}

int AttachThreadInput(uint32_t attach, uint32_t attach_to, int on) { return 1; }

int RegisterHotKey(void *hwnd, int id, uint32_t mods, uint32_t vk) {
    if (hotkey_count == 64) return 0;
    hotkeys[hotkey_count].hwnd = hwnd;
    hotkeys[hotkey_count].id = id;
    hotkey_count++;
    return 1;
}

int UnregisterHotKey(void *hwnd, int id) {
    for (int i = 0; i < hotkey_count; i++)
        if (hotkeys[i].hwnd == hwnd && hotkeys[i].id == id) {
            hotkeys[i] = hotkeys[--hotkey_count];
            return 1;
        }
    return 0;
}
