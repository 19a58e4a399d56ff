/*
 * Stand-in for Windows itself (user32, kernel32, dwmapi, psapi, powrprof) where EdgeOS runs
 * without it. Built as libuser32.so, libkernel32.so, ... next to EdgeOS.exe, so that Mono
 * resolves DllImport("user32.dll") here. It exports the functions the program P/Invokes, with
 * their Windows signatures.
 *
 * Its world - monitors with hardware ids and work areas, top-level windows with class, title,
 * rect, owning process and state, the window in front - comes from the text file named by
 * EDGEOS_WORLD, else the default world: the primary monitor 1920x1080 at 0,0 and the Edge panel
 * 2560x720 at 0,1080 (hardware id CRXED01), a taskbar on each. World file lines:
 *
 *   monitor <hardware id> <x> <y> <width> <height> [work <x> <y> <width> <height>] [primary]
 *   window <class> <pid|self|parent> <x> <y> <width> <height> [hidden] [minimized] [maximized] [foreground] [-- <title>]
 *
 * Show/hide and the foreground are kept in memory. CPU times, memory, uptime and battery come from
 * /proc and /sys. Calls that act on the world (ShowWindow, SetForegroundWindow, SendInput,
 * LockWorkStation, EmptyWorkingSet, SetSuspendState, ...) are appended to the file named by
 * EDGEOS_STANDIN_LOG (default /tmp/edgeos-standin.log).
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WORD;
typedef uint16_t WCHAR;
typedef unsigned char BOOLEAN;
typedef void *HANDLE;
typedef uintptr_t ULONG_PTR;

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { DWORD cbSize; RECT rcMonitor; RECT rcWork; DWORD dwFlags; WCHAR szDevice[32]; } MONITORINFOEXW;
typedef struct { DWORD cb; WCHAR DeviceName[32]; WCHAR DeviceString[128]; DWORD StateFlags; WCHAR DeviceID[128]; WCHAR DeviceKey[128]; } DISPLAY_DEVICEW;
typedef struct { DWORD dwLength, dwMemoryLoad; uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual; } MEMORYSTATUSEX;
typedef struct { int32_t dx, dy; DWORD mouseData, dwFlags, time; ULONG_PTR dwExtraInfo; } MOUSEINPUT;
typedef struct { WORD wVk, wScan; DWORD dwFlags, time; ULONG_PTR dwExtraInfo; } KEYBDINPUT;
typedef struct { DWORD type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;
typedef struct { unsigned char ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag; DWORD BatteryLifeTime, BatteryFullLifeTime; } SYSTEM_POWER_STATUS;

typedef BOOL (*MONITORENUMPROC)(HANDLE, HANDLE, RECT *, intptr_t);
typedef BOOL (*WNDENUMPROC)(HANDLE, intptr_t);

#define MAXM 8
#define MAXW 64
typedef struct { char hwid[64]; RECT rc, work; int primary; } Monitor;
typedef struct { char cls[128]; char title[256]; RECT rc; int pid, visible, minimized, maximized; } Window;

static Monitor mons[MAXM];
static Window wins[MAXW];
static int nmons, nwins, foreground = -1;
static unsigned attached_to;
static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;
static char loaded_from[1024] = "\1";
static time_t loaded_mtime;

#define MON_HANDLE(i) ((HANDLE)(intptr_t)(0x20001 + (i)))
#define WIN_HANDLE(i) ((HANDLE)(intptr_t)(0x10010 + 0x10 * (i)))
#define PROC_HANDLE(pid) ((HANDLE)(intptr_t)(0x40000000 + (pid)))

static void logf_(const char *lib, const char *fmt, ...)
{
    const char *path = getenv("EDGEOS_STANDIN_LOG");
    FILE *f = fopen(path && *path ? path : "/tmp/edgeos-standin.log", "a");
    if (!f) return;
    time_t t = time(NULL);
    char stamp[32];
    strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", localtime(&t));
    fprintf(f, "%s %s ", stamp, lib);
    va_list ap;
    va_start(ap, fmt);
    vfprintf(f, fmt, ap);
    va_end(ap);
    fputc('\n', f);
    fclose(f);
}

static RECT rect(int x, int y, int w, int h) { RECT r = { x, y, x + w, y + h }; return r; }

static void add_monitor(const char *hwid, RECT rc, RECT work, int primary)
{
    if (nmons >= MAXM) return;
    Monitor *m = &mons[nmons++];
    snprintf(m->hwid, sizeof m->hwid, "%s", hwid);
    m->rc = rc; m->work = work; m->primary = primary;
}

static Window *add_window(const char *cls, int pid, RECT rc)
{
    if (nwins >= MAXW) return NULL;
    Window *w = &wins[nwins++];
    memset(w, 0, sizeof *w);
    snprintf(w->cls, sizeof w->cls, "%s", cls);
    w->rc = rc; w->pid = pid; w->visible = 1;
    return w;
}

static void load(const char *path)
{
    nmons = nwins = 0;
    foreground = -1;
    attached_to = 0;
    FILE *f = *path ? fopen(path, "r") : NULL;
    if (!f)
    {
        add_monitor("DEL40F2", rect(0, 0, 1920, 1080), rect(0, 0, 1920, 1040), 1);
        add_monitor("CRXED01", rect(0, 1080, 2560, 720), rect(0, 1080, 2560, 672), 0);
        add_window("Shell_TrayWnd", 0, rect(0, 1040, 1920, 40));
        add_window("Shell_SecondaryTrayWnd", 0, rect(0, 1752, 2560, 48));
        return;
    }
    char line[1024];
    while (fgets(line, sizeof line, f))
    {
        line[strcspn(line, "\r\n")] = 0;
        char *title = strstr(line, " -- ");
        if (title) { *title = 0; title += 4; }
        char *tok[32];
        int n = 0;
        for (char *p = strtok(line, " \t"); p && n < 32; p = strtok(NULL, " \t")) tok[n++] = p;
        if (n >= 6 && strcmp(tok[0], "monitor") == 0)
        {
            RECT rc = rect(atoi(tok[2]), atoi(tok[3]), atoi(tok[4]), atoi(tok[5])), work = rc;
            int primary = 0;
            for (int i = 6; i < n; i++)
            {
                if (strcmp(tok[i], "work") == 0 && i + 4 < n)
                { work = rect(atoi(tok[i + 1]), atoi(tok[i + 2]), atoi(tok[i + 3]), atoi(tok[i + 4])); i += 4; }
                else if (strcmp(tok[i], "primary") == 0) primary = 1;
            }
            add_monitor(tok[1], rc, work, primary);
        }
        else if (n >= 7 && strcmp(tok[0], "window") == 0)
        {
            int pid = strcmp(tok[2], "self") == 0 ? getpid() : strcmp(tok[2], "parent") == 0 ? getppid() : atoi(tok[2]);
            Window *w = add_window(tok[1], pid, rect(atoi(tok[3]), atoi(tok[4]), atoi(tok[5]), atoi(tok[6])));
            if (!w) continue;
            for (int i = 7; i < n; i++)
            {
                if (strcmp(tok[i], "hidden") == 0) w->visible = 0;
                else if (strcmp(tok[i], "minimized") == 0) w->minimized = 1;
                else if (strcmp(tok[i], "maximized") == 0) w->maximized = 1;
                else if (strcmp(tok[i], "foreground") == 0) foreground = nwins - 1;
            }
            if (title) snprintf(w->title, sizeof w->title, "%s", title);
        }
    }
    fclose(f);
}

/* The world is read again whenever EDGEOS_WORLD names another file or the file changes; until
   then what the program did to it stands. */
static void world(void)
{
    const char *path = getenv("EDGEOS_WORLD");
    if (!path) path = "";
    struct stat st;
    time_t mtime = *path && stat(path, &st) == 0 ? st.st_mtime : 0;
    pthread_mutex_lock(&gate);
    if (strcmp(path, loaded_from) != 0 || mtime != loaded_mtime)
    {
        snprintf(loaded_from, sizeof loaded_from, "%s", path);
        loaded_mtime = mtime;
        load(path);
    }
    pthread_mutex_unlock(&gate);
}

static int window_index(HANDLE h)
{
    intptr_t v = (intptr_t)h - 0x10010;
    if (v < 0 || v % 0x10) return -1;
    int i = (int)(v / 0x10);
    return i < nwins ? i : -1;
}

static int monitor_index(HANDLE h)
{
    intptr_t i = (intptr_t)h - 0x20001;
    return i >= 0 && i < nmons ? (int)i : -1;
}

static void wide(WCHAR *dst, int max, const char *src)
{
    int i = 0;
    for (; src[i] && i < max - 1; i++) dst[i] = (unsigned char)src[i];
    dst[i] = 0;
}

/* UTF-8 to UTF-16, as far as the titles of a world file need. */
static int wide_utf8(WCHAR *dst, int max, const char *s)
{
    int n = 0;
    while (*s && n < max - 1)
    {
        unsigned c = (unsigned char)*s++;
        if (c >= 0xC0 && c < 0xE0 && *s) c = ((c & 0x1F) << 6) | (*s++ & 0x3F);
        else if (c >= 0xE0 && c < 0xF0 && s[0] && s[1]) { c = ((c & 0x0F) << 12) | ((s[0] & 0x3F) << 6) | (s[1] & 0x3F); s += 2; }
        dst[n++] = (WCHAR)c;
    }
    dst[n] = 0;
    return n;
}

static void narrow(char *dst, int max, const WCHAR *src)
{
    int i = 0;
    for (; src && src[i] && i < max - 1; i++) dst[i] = (char)src[i];
    dst[i] = 0;
}

/* ------------------------------------------------------------------ user32: monitors */

BOOL EnumDisplayMonitors(HANDLE hdc, RECT *clip, MONITORENUMPROC proc, intptr_t data)
{
    world();
    for (int i = 0; i < nmons; i++)
    {
        RECT r = mons[i].rc;
        if (!proc(MON_HANDLE(i), hdc, &r, data)) break;
    }
    return 1;
}

BOOL GetMonitorInfoW(HANDLE h, MONITORINFOEXW *mi)
{
    world();
    int i = monitor_index(h);
    if (i < 0 || !mi) return 0;
    mi->rcMonitor = mons[i].rc;
    mi->rcWork = mons[i].work;
    mi->dwFlags = mons[i].primary ? 1 : 0;
    if (mi->cbSize >= sizeof(MONITORINFOEXW))
    {
        char name[32];
        snprintf(name, sizeof name, "\\\\.\\DISPLAY%d", i + 1);
        wide(mi->szDevice, 32, name);
    }
    return 1;
}

BOOL EnumDisplayDevicesW(const WCHAR *device, DWORD num, DISPLAY_DEVICEW *dd, DWORD flags)
{
    world();
    char dev[64], buf[160];
    narrow(dev, sizeof dev, device);
    int i = -1;
    if (device && sscanf(dev, "\\\\.\\DISPLAY%d", &i) == 1) i -= 1;
    else if (!device) i = (int)num;
    if (i < 0 || i >= nmons || (device && num != 0) || !dd) return 0;
    memset((char *)dd + sizeof(DWORD), 0, sizeof *dd - sizeof(DWORD));
    if (device) snprintf(buf, sizeof buf, "\\\\.\\DISPLAY%d\\Monitor0", i + 1);
    else snprintf(buf, sizeof buf, "\\\\.\\DISPLAY%d", i + 1);
    wide(dd->DeviceName, 32, buf);
    wide(dd->DeviceString, 128, strncmp(mons[i].hwid, "CRXED", 5) == 0 ? "XENEON EDGE" : "Generic PnP Monitor");
    dd->StateFlags = 1 | (mons[i].primary ? 4 : 0);
    if (flags & 1)
        snprintf(buf, sizeof buf, "\\\\?\\DISPLAY#%s#5&1a2b3c4d&0&UID%d#{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}", mons[i].hwid, 4352 + i);
    else
        snprintf(buf, sizeof buf, "MONITOR\\%s\\{4d36e96e-e325-11ce-bfc1-08002be10318}\\%04d", mons[i].hwid, i);
    wide(dd->DeviceID, 128, buf);
    return 1;
}

/* ------------------------------------------------------------------ user32: windows */

BOOL EnumWindows(WNDENUMPROC proc, intptr_t data)
{
    world();
    pthread_mutex_lock(&gate);
    int n = nwins;
    pthread_mutex_unlock(&gate);
    /* The callback runs without the lock: it calls back in here. */
    for (int i = 0; i < n; i++)
        if (!proc(WIN_HANDLE(i), data)) break;
    return 1;
}

BOOL IsWindow(HANDLE h) { world(); return window_index(h) >= 0; }

BOOL IsWindowVisible(HANDLE h)
{
    world();
    int i = window_index(h);
    pthread_mutex_lock(&gate);
    BOOL v = i >= 0 && wins[i].visible;
    pthread_mutex_unlock(&gate);
    return v;
}

BOOL IsIconic(HANDLE h) { world(); int i = window_index(h); return i >= 0 && wins[i].minimized; }
BOOL IsZoomed(HANDLE h) { world(); int i = window_index(h); return i >= 0 && wins[i].maximized; }

BOOL ShowWindow(HANDLE h, int cmd)
{
    static const char *names[] = { "SW_HIDE", "SW_SHOWNORMAL", "SW_SHOWMINIMIZED", "SW_SHOWMAXIMIZED", "SW_SHOWNOACTIVATE",
                                   "SW_SHOW", "SW_MINIMIZE", "SW_SHOWMINNOACTIVE", "SW_SHOWNA", "SW_RESTORE" };
    world();
    int i = window_index(h);
    if (i < 0) return 0;
    pthread_mutex_lock(&gate);
    Window *w = &wins[i];
    BOOL was = w->visible;
    w->visible = cmd != 0;
    if (cmd == 2 || cmd == 6 || cmd == 7) w->minimized = 1;
    if (cmd == 1 || cmd == 9) w->minimized = w->maximized = 0;
    if (cmd == 3) { w->maximized = 1; w->minimized = 0; }
    pthread_mutex_unlock(&gate);
    logf_("user32", "ShowWindow 0x%lx %s %s", (long)(intptr_t)h, w->cls, cmd >= 0 && cmd <= 9 ? names[cmd] : "?");
    return was;
}

BOOL GetWindowRect(HANDLE h, RECT *r)
{
    world();
    int i = window_index(h);
    if (i < 0 || !r) return 0;
    *r = wins[i].rc;
    return 1;
}

/* A window's thread: one per owning process here. */
static DWORD thread_of(int i) { return wins[i].pid > 0 ? (DWORD)wins[i].pid : 4; }

DWORD GetWindowThreadProcessId(HANDLE h, DWORD *pid)
{
    world();
    int i = window_index(h);
    if (pid) *pid = i >= 0 ? (DWORD)wins[i].pid : 0;
    return i >= 0 ? thread_of(i) : 0;
}

int GetWindowTextW(HANDLE h, WCHAR *buf, int max)
{
    world();
    int i = window_index(h);
    if (i < 0 || !buf || max <= 0) return 0;
    return wide_utf8(buf, max, wins[i].title);
}

int GetClassNameW(HANDLE h, WCHAR *buf, int max)
{
    world();
    int i = window_index(h);
    if (i < 0 || !buf || max <= 0) return 0;
    return wide_utf8(buf, max, wins[i].cls);
}

HANDLE GetForegroundWindow(void)
{
    world();
    pthread_mutex_lock(&gate);
    int f = foreground;
    pthread_mutex_unlock(&gate);
    return f >= 0 ? WIN_HANDLE(f) : NULL;
}

/* As Windows does: only the process in front (or one joined to its input) may hand the
   foreground on. */
BOOL SetForegroundWindow(HANDLE h)
{
    world();
    int i = window_index(h);
    if (i < 0) return 0;
    pthread_mutex_lock(&gate);
    int f = foreground;
    BOOL ok = f < 0 || wins[f].pid == getpid() || attached_to == thread_of(f);
    if (ok) { foreground = i; wins[i].visible = 1; wins[i].minimized = 0; }
    pthread_mutex_unlock(&gate);
    logf_("user32", "SetForegroundWindow 0x%lx %s %s", (long)(intptr_t)h, wins[i].cls, ok ? "ok" : "refused");
    return ok;
}

BOOL AttachThreadInput(DWORD attach, DWORD to, BOOL on)
{
    world();
    pthread_mutex_lock(&gate);
    int known = 0;
    for (int i = 0; i < nwins; i++) if (thread_of(i) == to) known = 1;
    if (known) attached_to = on ? to : 0;
    pthread_mutex_unlock(&gate);
    logf_("user32", "AttachThreadInput %u %u %s", attach, to, on ? "on" : "off");
    return known;
}

HANDLE SetWinEventHook(DWORD min, DWORD max, HANDLE module, void *proc, DWORD pid, DWORD tid, DWORD flags)
{
    return (HANDLE)(intptr_t)0x30001;
}

/* ------------------------------------------------------------------ user32: input */

static const char *key_name(WORD vk, char *buf)
{
    switch (vk)
    {
    case 0x10: return "SHIFT"; case 0x11: return "CONTROL"; case 0x12: return "MENU"; case 0x5B: return "LWIN";
    case 0x1B: return "ESCAPE"; case 0x0D: return "RETURN"; case 0x09: return "TAB"; case 0x20: return "SPACE";
    case 0x08: return "BACK"; case 0x2E: return "DELETE"; case 0x2D: return "INSERT"; case 0x24: return "HOME";
    case 0x23: return "END"; case 0x21: return "PRIOR"; case 0x22: return "NEXT"; case 0x25: return "LEFT";
    case 0x26: return "UP"; case 0x27: return "RIGHT"; case 0x28: return "DOWN"; case 0x2C: return "SNAPSHOT";
    case 0xAD: return "VOLUME_MUTE"; case 0xAE: return "VOLUME_DOWN"; case 0xAF: return "VOLUME_UP";
    case 0xB0: return "MEDIA_NEXT_TRACK"; case 0xB1: return "MEDIA_PREV_TRACK"; case 0xB2: return "MEDIA_STOP";
    case 0xB3: return "MEDIA_PLAY_PAUSE";
    }
    if ((vk >= '0' && vk <= '9') || (vk >= 'A' && vk <= 'Z')) sprintf(buf, "%c", vk);
    else if (vk >= 0x70 && vk <= 0x87) sprintf(buf, "F%d", vk - 0x6F);
    else sprintf(buf, "0x%02X", vk);
    return buf;
}

unsigned SendInput(unsigned count, INPUT *inputs, int size)
{
    if (size != (int)sizeof(INPUT)) { logf_("user32", "SendInput refused: cbSize %d, not %d", size, (int)sizeof(INPUT)); return 0; }
    for (unsigned i = 0; i < count; i++)
    {
        if (inputs[i].type != 1) continue;
        KEYBDINPUT *k = &inputs[i].u.ki;
        const char *dir = (k->dwFlags & 2) ? "up" : "down";
        char buf[16];
        if (k->dwFlags & 4) logf_("user32", "SendInput unicode %s U+%04X", dir, k->wScan);
        else logf_("user32", "SendInput key %s %s", dir, key_name(k->wVk, buf));
    }
    return count;
}

BOOL LockWorkStation(void) { logf_("user32", "LockWorkStation"); return 1; }

/* ------------------------------------------------------------------ kernel32 */

BOOL GetSystemTimes(int64_t *idle, int64_t *kernel, int64_t *user)
{
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    unsigned long long u, n, s, id, io, irq, sirq, steal = 0;
    int got = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu %llu", &u, &n, &s, &id, &io, &irq, &sirq, &steal);
    fclose(f);
    if (got < 7) return 0;
    /* Clock ticks (1/100 s) to FILETIME units (100 ns); kernel time includes idle time. */
    const int64_t k = 100000;
    if (idle) *idle = (int64_t)(id + io) * k;
    if (kernel) *kernel = (int64_t)(s + irq + sirq + steal + id + io) * k;
    if (user) *user = (int64_t)(u + n) * k;
    return 1;
}

static unsigned long long meminfo(const char *key)
{
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return 0;
    char line[256];
    unsigned long long v = 0;
    size_t len = strlen(key);
    while (fgets(line, sizeof line, f))
        if (strncmp(line, key, len) == 0 && line[len] == ':') { v = strtoull(line + len + 1, NULL, 10) * 1024; break; }
    fclose(f);
    return v;
}

BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    if (!m) return 0;
    uint64_t total = meminfo("MemTotal"), avail = meminfo("MemAvailable");
    if (total == 0) return 0;
    m->ullTotalPhys = total;
    m->ullAvailPhys = avail;
    m->dwMemoryLoad = (DWORD)(100 * (total - avail) / total);
    m->ullTotalPageFile = total + meminfo("SwapTotal");
    m->ullAvailPageFile = avail + meminfo("SwapFree");
    m->ullTotalVirtual = 0x7FFFFFFE0000ULL;
    m->ullAvailVirtual = 0x7FFFFFFE0000ULL;
    m->ullAvailExtendedVirtual = 0;
    return 1;
}

HANDLE OpenProcess(DWORD rights, BOOL inherit, DWORD pid)
{
    char path[64];
    snprintf(path, sizeof path, "/proc/%u", pid);
    return pid > 0 && access(path, F_OK) == 0 ? PROC_HANDLE(pid) : NULL;
}

BOOL CloseHandle(HANDLE h) { return h != NULL; }

static int pid_of(HANDLE h) { intptr_t v = (intptr_t)h - 0x40000000; return v > 0 ? (int)v : -1; }

BOOL QueryFullProcessImageNameW(HANDLE h, DWORD flags, WCHAR *buf, DWORD *size)
{
    int pid = pid_of(h);
    if (pid < 0 || !buf || !size) return 0;
    char link[64], target[1024];
    snprintf(link, sizeof link, "/proc/%d/exe", pid);
    ssize_t n = readlink(link, target, sizeof target - 1);
    if (n <= 0) return 0;
    target[n] = 0;
    *size = (DWORD)wide_utf8(buf, (int)*size, target);
    return 1;
}

DWORD GetCurrentThreadId(void) { return (DWORD)syscall(SYS_gettid); }

uint64_t GetTickCount64(void)
{
    double up = 0;
    FILE *f = fopen("/proc/uptime", "r");
    if (f) { if (fscanf(f, "%lf", &up) != 1) up = 0; fclose(f); }
    return (uint64_t)(up * 1000);
}

static int read_line(const char *path, char *buf, int max)
{
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    int ok = fgets(buf, max, f) != NULL;
    fclose(f);
    if (ok) buf[strcspn(buf, "\r\n")] = 0;
    return ok;
}

BOOL GetSystemPowerStatus(SYSTEM_POWER_STATUS *s)
{
    if (!s) return 0;
    char buf[64];
    memset(s, 0, sizeof *s);
    s->BatteryLifeTime = s->BatteryFullLifeTime = 0xFFFFFFFF;
    s->ACLineStatus = read_line("/sys/class/power_supply/AC/online", buf, sizeof buf) ? (unsigned char)atoi(buf) : 1;
    if (!read_line("/sys/class/power_supply/BAT0/capacity", buf, sizeof buf))
    {
        s->BatteryFlag = 128;            /* no system battery */
        s->BatteryLifePercent = 255;
        return 1;
    }
    s->BatteryLifePercent = (unsigned char)atoi(buf);
    s->BatteryFlag = s->BatteryLifePercent > 66 ? 1 : s->BatteryLifePercent > 33 ? 0 : 2;
    if (read_line("/sys/class/power_supply/BAT0/status", buf, sizeof buf) && strcmp(buf, "Charging") == 0)
    { s->BatteryFlag |= 8; s->ACLineStatus = 1; }
    return 1;
}

/* ------------------------------------------------------------------ dwmapi, psapi, powrprof */

int DwmSetWindowAttribute(HANDLE h, DWORD attr, const void *value, DWORD size) { return 0; }

BOOL EmptyWorkingSet(HANDLE h)
{
    int pid = pid_of(h);
    if (pid < 0) return 0;
    logf_("psapi", "EmptyWorkingSet %d", pid);
    return 1;
}

BOOLEAN SetSuspendState(BOOLEAN hibernate, BOOLEAN force, BOOLEAN wake)
{
    logf_("powrprof", "SetSuspendState %s", hibernate ? "hibernate" : "sleep");
    return 1;
}
