/*
 * Stand-in for the Windows API (user32.dll, kernel32.dll, advapi32.dll, oleacc.dll) under Mono on Linux.
 *
 * Built into libobmewin.so beside ObmeRex.exe; the <dllmap> lines in 002_ObmeRex/App.config send the
 * program's DllImports of those four DLLs here. Only the entry points that the program's DllImports
 * declare are exported, under their plain names (Mono tries the plain name as well as the W/A ones).
 *
 * It acts as a Windows desktop on which no other program's window is open:
 *  - window enumeration finds none (EnumWindows/EnumChildWindows call back zero times, return TRUE);
 *  - every window handle is unknown, so window queries fail as Windows does for a closed window
 *    (0/FALSE/NULL, the out values zeroed), messages sent to it return 0, and the accessibility
 *    calls give no object (AccessibleObjectFromWindow fails with E_FAIL, ObjectFromLresult gives NULL);
 *  - RegisterWindowMessage gives one stable id (0xC000..0xFFFF) per name, names compared without case.
 * Where there is real local work it is done:
 *  - MoveFileEx renames/replaces the file (MOVEFILE_REPLACE_EXISTING; MOVEFILE_WRITE_THROUGH syncs
 *    the file and its folder to disk);
 *  - OpenProcess / OpenProcessToken / GetTokenInformation(TokenElevation) / CloseHandle answer for a
 *    real process: it can be opened while it exists, and it counts as elevated when it runs as root;
 *  - SetThreadExecutionState keeps the calling thread's state and returns the previous one;
 *  - GetLastInputInfo: no keyboard or mouse input reaches the program through this desktop, so the
 *    last input is the moment the library was loaded, in the milliseconds of Mono's Environment.TickCount
 *    (CLOCK_MONOTONIC), and the idle time grows from there.
 *
 * Strings: CharSet.Unicode arrives as UTF-16 (2-byte units) from Mono's marshaller. Paths given to
 * MoveFileEx are taken as Mono takes them: with MONO_IOMAP set, '\' becomes '/' and a drive letter
 * is dropped.
 *
 * Build: gcc -shared -fPIC -O2 -o libobmewin.so obmewin.c
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/types.h>
#include <signal.h>
#include <time.h>
#include <unistd.h>

typedef int32_t BOOL;
typedef uint32_t UINT;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef intptr_t HWND;
typedef intptr_t HANDLE;
typedef intptr_t WPARAM;
typedef intptr_t LPARAM;
typedef intptr_t LRESULT;
typedef int32_t HRESULT;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef BOOL (*WNDENUMPROC)(HWND, LPARAM);

#define TRUE 1
#define FALSE 0
#define E_FAIL ((HRESULT)0x80004005)
#define EXPORT __attribute__((visibility("default")))

/* UTF-16 -> UTF-8, malloc'd; NULL for NULL. */
static char *utf8(const WCHAR *s)
{
    if (!s) return NULL;
    size_t n = 0;
    while (s[n]) n++;
    char *o = malloc(n * 3 + 1), *p = o;
    if (!o) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | (c >> 6); *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | (c >> 12); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | (c >> 18); *p++ = 0x80 | ((c >> 12) & 0x3F); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return o;
}

/* ------------------------------------------------------------------ user32: windows */

EXPORT BOOL EnumWindows(WNDENUMPROC f, LPARAM l) { (void)f; (void)l; return TRUE; }
EXPORT BOOL EnumChildWindows(HWND p, WNDENUMPROC f, LPARAM l) { (void)p; (void)f; (void)l; return TRUE; }

EXPORT DWORD GetWindowThreadProcessId(HWND h, DWORD *pid)
{
    (void)h;
    if (pid) *pid = 0;
    return 0;
}

EXPORT BOOL IsWindowVisible(HWND h) { (void)h; return FALSE; }
EXPORT BOOL IsIconic(HWND h) { (void)h; return FALSE; }
EXPORT HWND GetForegroundWindow(void) { return 0; }
EXPORT UINT GetDpiForWindow(HWND h) { (void)h; return 0; }

EXPORT BOOL GetWindowRect(HWND h, RECT *r)
{
    (void)h;
    if (r) memset(r, 0, sizeof *r);
    return FALSE;
}

EXPORT BOOL GetClientRect(HWND h, RECT *r)
{
    (void)h;
    if (r) memset(r, 0, sizeof *r);
    return FALSE;
}

EXPORT int GetClassName(HWND h, WCHAR *s, int n)
{
    (void)h;
    if (s && n > 0) s[0] = 0;
    return 0;
}

EXPORT int GetWindowText(HWND h, WCHAR *s, int n)
{
    (void)h;
    if (s && n > 0) s[0] = 0;
    return 0;
}

EXPORT LRESULT SendMessage(HWND h, UINT m, WPARAM w, LPARAM l) { (void)h; (void)m; (void)w; (void)l; return 0; }

EXPORT LRESULT SendMessageTimeout(HWND h, UINT m, WPARAM w, LPARAM l, UINT f, UINT t, LRESULT *r)
{
    (void)h; (void)m; (void)w; (void)l; (void)f; (void)t;
    if (r) *r = 0;
    return 0;
}

EXPORT intptr_t GetWindowDC(HWND h) { (void)h; return 0; }
EXPORT int ReleaseDC(HWND h, intptr_t dc) { (void)h; (void)dc; return 0; }
EXPORT BOOL PrintWindow(HWND h, intptr_t dc, UINT flags) { (void)h; (void)dc; (void)flags; return FALSE; }

/* Nothing on X11 scales the program's drawing, so it is DPI aware already. */
EXPORT BOOL SetProcessDPIAware(void) { return TRUE; }

typedef struct { UINT cbSize; DWORD dwTime; } LASTINPUTINFO;
static DWORD loadTick;

static DWORD tickNow(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (DWORD)((uint64_t)t.tv_sec * 1000 + t.tv_nsec / 1000000);
}

__attribute__((constructor)) static void loaded(void) { loadTick = tickNow(); }

EXPORT BOOL GetLastInputInfo(LASTINPUTINFO *l)
{
    if (!l || l->cbSize != sizeof *l) return FALSE;
    l->dwTime = loadTick;
    return TRUE;
}

/* One id per name for the life of the process, as Windows' session-wide atom table gives. */
static pthread_mutex_t msgLock = PTHREAD_MUTEX_INITIALIZER;
static char **msgNames;
static UINT msgCount;

EXPORT UINT RegisterWindowMessage(const WCHAR *name)
{
    char *s = utf8(name);
    if (!s || !*s) { free(s); return 0; }
    UINT id = 0;
    pthread_mutex_lock(&msgLock);
    for (UINT i = 0; i < msgCount; i++)
        if (strcasecmp(msgNames[i], s) == 0) { id = 0xC000 + i; break; }
    if (!id && msgCount < 0x4000) {
        char **n = realloc(msgNames, (msgCount + 1) * sizeof *n);
        if (n) { msgNames = n; msgNames[msgCount] = s; s = NULL; id = 0xC000 + msgCount++; }
    }
    pthread_mutex_unlock(&msgLock);
    free(s);
    return id;
}

/* ------------------------------------------------------------------ oleacc */

/* Declared PreserveSig = false, but Mono does not rewrite the signature of a DllImport: it passes the
   three declared arguments and takes the return value as the interface pointer itself. So this takes
   three arguments and returns NULL (no object); an HRESULT or a fourth argument would crash Mono.
   It is reached only after a window answered WM_HTML_GETOBJECT, which no window here does. */
EXPORT void *ObjectFromLresult(LRESULT r, const void *riid, WPARAM w)
{
    (void)r; (void)riid; (void)w;
    return NULL;
}

EXPORT HRESULT AccessibleObjectFromWindow(HWND h, DWORD id, const void *riid, void **obj)
{
    (void)h; (void)id; (void)riid;
    if (obj) *obj = NULL;
    return E_FAIL;
}

/* ------------------------------------------------------------------ kernel32 */

#define MOVEFILE_REPLACE_EXISTING 0x1
#define MOVEFILE_WRITE_THROUGH 0x8

/* The path as Mono's own file calls see it (MONO_IOMAP: '\' -> '/', "C:" dropped). */
static char *path(const WCHAR *w)
{
    char *s = utf8(w);
    const char *iomap = getenv("MONO_IOMAP");
    if (s && iomap && *iomap) {
        for (char *p = s; *p; p++) if (*p == '\\') *p = '/';
        if (((s[0] | 0x20) >= 'a' && (s[0] | 0x20) <= 'z') && s[1] == ':') memmove(s, s + 2, strlen(s + 2) + 1);
    }
    return s;
}

static void syncPath(const char *p, int flags)
{
    int fd = open(p, flags);
    if (fd >= 0) { fsync(fd); close(fd); }
}

EXPORT BOOL MoveFileEx(const WCHAR *from, const WCHAR *to, DWORD flags)
{
    char *f = path(from), *t = path(to);
    BOOL ok = FALSE;
    struct stat st;
    if (!f || !t) errno = EINVAL;
    else if (!(flags & MOVEFILE_REPLACE_EXISTING) && lstat(t, &st) == 0) errno = EEXIST;
    else if (rename(f, t) == 0) {
        ok = TRUE;
        if (flags & MOVEFILE_WRITE_THROUGH) {
            syncPath(t, O_RDONLY);
            char *d = strdup(t), *slash = d ? strrchr(d, '/') : NULL;
            if (slash) { if (slash == d) slash[1] = 0; else *slash = 0; syncPath(d, O_RDONLY | O_DIRECTORY); }
            else syncPath(".", O_RDONLY | O_DIRECTORY);
            free(d);
        }
    }
    int e = errno;
    free(f); free(t);
    errno = e;
    return ok;
}

/* Thread execution state (ES_CONTINUOUS keeps the flags; otherwise it is a one-off request). */
#define ES_CONTINUOUS 0x80000000u
static __thread DWORD execState = ES_CONTINUOUS;

EXPORT DWORD SetThreadExecutionState(DWORD flags)
{
    DWORD prev = execState;
    if (flags & ES_CONTINUOUS) execState = flags;
    return prev;
}

/* Process and token handles: a real process, looked up by its id. */
#define HANDLE_MAGIC 0x4F424D45u
typedef struct { uint32_t magic; int token; pid_t pid; } Handle;

static HANDLE newHandle(pid_t pid, int token)
{
    Handle *h = malloc(sizeof *h);
    if (!h) { errno = ENOMEM; return 0; }
    h->magic = HANDLE_MAGIC; h->token = token; h->pid = pid;
    return (HANDLE)h;
}

static Handle *handle(HANDLE v, int token)
{
    Handle *h = (Handle *)v;
    if (!h || h->magic != HANDLE_MAGIC || h->token != token) { errno = EBADF; return NULL; }
    return h;
}

EXPORT HANDLE OpenProcess(DWORD access, BOOL inherit, DWORD pid)
{
    (void)access; (void)inherit;
    if (pid == 0 || (kill((pid_t)pid, 0) != 0 && errno != EPERM)) { errno = ESRCH; return 0; }
    return newHandle((pid_t)pid, 0);
}

EXPORT BOOL CloseHandle(HANDLE v)
{
    Handle *h = (Handle *)v;
    if (!h || h->magic != HANDLE_MAGIC) { errno = EBADF; return FALSE; }
    h->magic = 0;
    free(h);
    return TRUE;
}

/* advapi32 */

EXPORT BOOL OpenProcessToken(HANDLE proc, DWORD access, HANDLE *token)
{
    (void)access;
    if (token) *token = 0;
    Handle *p = handle(proc, 0);
    if (!p || !token) return FALSE;
    *token = newHandle(p->pid, 1);
    return *token != 0;
}

/* Effective user id of the process from /proc/<pid>/status; -1 when it cannot be read. */
static long effectiveUid(pid_t pid)
{
    char fn[64], line[256];
    long real, eff = -1;
    snprintf(fn, sizeof fn, "/proc/%d/status", (int)pid);
    FILE *f = fopen(fn, "r");
    if (!f) return -1;
    while (fgets(line, sizeof line, f))
        if (sscanf(line, "Uid: %ld %ld", &real, &eff) == 2) break;
    fclose(f);
    return eff;
}

#define TokenElevation 20

EXPORT BOOL GetTokenInformation(HANDLE token, int cls, void *info, DWORD len, DWORD *ret)
{
    if (ret) *ret = 0;
    Handle *t = handle(token, 1);
    if (!t) return FALSE;
    if (cls != TokenElevation) { errno = EINVAL; return FALSE; }
    if (ret) *ret = 4;
    if (!info || len < 4) { errno = ENOSPC; return FALSE; }
    long uid = effectiveUid(t->pid);
    if (uid < 0) { errno = ESRCH; return FALSE; }
    *(DWORD *)info = uid == 0;
    return TRUE;
}
