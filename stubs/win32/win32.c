/*
 * Stand-in for Windows: the entry points of kernel32, user32, shell32, shlwapi, advapi32,
 * wtsapi32, mpr and httpapi that the code reaches, for running it under Mono on Linux.
 * One library, copied by the build under each DLL's name (libuser32.so, libmpr.so, ...).
 *
 * Environment variables:
 *   WIN32_SCREEN       size of the one (primary) monitor, WIDTHxHEIGHT; default 1024x768
 *   WIN32_TASKBAR      edge the taskbar is docked to: bottom, top, left or right; default bottom;
 *                      "hidden top" and the like: auto-hidden, slid off the edge but for 2 pixels
 *   WIN32_CONNECTIONS  network connections file, one "share [local-name]" a line;
 *                      default $HOME/.win32-stub/connections (a folder there:
 *                      the network is down)
 *   BROWSER            the program for URL schemes (AssocQueryString); unset: no association
 *   HOME               special folders: $HOME/Desktop, $HOME/.win32-stub/Windows
 *
 * Under Mono on Linux, CharSet.Auto/Ansi strings arrive as UTF-8 char*, CharSet.Unicode ones
 * as UTF-16 (uint16_t*). SetLastError=true reads errno, so failures set errno to the Windows
 * error code.
 */
#include <errno.h>
#include <malloc.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>
#include <arpa/inet.h>

typedef int BOOL;
typedef int32_t HRESULT;
typedef struct { int left, top, right, bottom; } RECT;

#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NO_NETWORK 1222
#define ERROR_ALREADY_ASSIGNED 85
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_NO_ASSOCIATION 1155
#define ERROR_INVALID_WINDOW_HANDLE 1400
#define ERROR_NOT_CONNECTED 2250

/* ---- strings ---- */

static void narrow(const uint16_t *w, char *out, size_t n) /* UTF-16 -> UTF-8 */
{
    size_t o = 0;
    for (; w && *w && o + 4 < n; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
        if (c < 0x80) out[o++] = c;
        else if (c < 0x800) { out[o++] = 0xC0 | c >> 6; out[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[o++] = 0xE0 | c >> 12; out[o++] = 0x80 | (c >> 6 & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
        else { out[o++] = 0xF0 | c >> 18; out[o++] = 0x80 | (c >> 12 & 0x3F); out[o++] = 0x80 | (c >> 6 & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
    }
    out[o] = 0;
}

static size_t widen(const char *s, uint16_t *out, size_t n) /* UTF-8 -> UTF-16, units written */
{
    size_t o = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (out && o + 1 < n) { out[o] = 0xD800 + ((c - 0x10000) >> 10); out[o + 1] = 0xDC00 + (c & 0x3FF); }
            o += 2;
        } else {
            if (out && o < n) out[o] = c;
            o++;
        }
    }
    if (out && o < n) out[o] = 0;
    return o;
}

static void home_path(char *out, size_t n, const char *sub)
{
    const char *home = getenv("HOME");
    snprintf(out, n, "%s/%s", home ? home : "", sub);
}

/* ---- kernel32 ---- */

BOOL AllocConsole(void) { return 1; }
BOOL FreeConsole(void) { return 1; }
BOOL CloseHandle(void *h) { return 1; }
uint32_t WTSGetActiveConsoleSessionId(void) { return 1; }
BOOL SetProcessWorkingSetSize(void *process, int min, int max) { return 1; }

/* ---- advapi32 and wtsapi32: tokens fail, so callers take their fallbacks ---- */

int OpenProcessToken(void *process, int access, void **token) { errno = ERROR_ACCESS_DENIED; return 0; }
BOOL DuplicateToken(void *token, int level, void **dup) { errno = ERROR_ACCESS_DENIED; return 0; }
BOOL WTSQueryUserToken(uint32_t session, void **token) { *token = NULL; errno = ERROR_ACCESS_DENIED; return 0; }
BOOL CreateProcessAsUserW(void *token, const uint16_t *app, uint16_t *cmd, void *pa, void *ta, BOOL inherit,
                          int flags, void *env, const uint16_t *dir, void *si, void *pi)
{
    errno = ERROR_ACCESS_DENIED;
    return 0;
}

/* ---- advapi32: service control; each change is printed ---- */

typedef struct { int type, delay; } SC_ACTION;
typedef struct { const uint16_t *description; } SERVICE_DESCRIPTIONW;
typedef struct { int reset; uint16_t *reboot, *command; int count; SC_ACTION *actions; } SERVICE_FAILURE_ACTIONSW;
typedef struct { char name[256]; } service;

static int scm;                    /* the manager's handle is its address */
static struct { char name[256]; int reset, count; SC_ACTION actions[8]; } failure; /* last set */

void *OpenSCManagerW(const uint16_t *machine, const uint16_t *db, uint32_t access) { return &scm; }

static service *open_service(const uint16_t *name)
{
    service *s = calloc(1, sizeof *s);
    narrow(name, s->name, sizeof s->name);
    return s;
}

void *OpenServiceW(void *manager, const uint16_t *name, uint32_t access)
{
    if (manager != &scm) { errno = ERROR_INVALID_HANDLE; return NULL; }
    return open_service(name);
}

void *CreateServiceW(void *manager, const uint16_t *name, const uint16_t *display, uint32_t access,
                     uint32_t type, uint32_t start, uint32_t error, const uint16_t *binary, const uint16_t *group,
                     const uint16_t *tag, const uint16_t *deps, const uint16_t *account, const uint16_t *password)
{
    char d[256], b[1024];
    if (manager != &scm) { errno = ERROR_INVALID_HANDLE; return NULL; }
    service *s = open_service(name);
    narrow(display, d, sizeof d);
    narrow(binary, b, sizeof b);
    printf("service %s: create \"%s\", type 0x%x, start type %u, binary %s\n", s->name, d, type, start, b);
    fflush(stdout);
    return s;
}

BOOL StartServiceW(void *h, int argc, const uint16_t **argv)
{
    if (!h || h == &scm) { errno = ERROR_INVALID_HANDLE; return 0; }
    printf("service %s: start\n", ((service *)h)->name);
    fflush(stdout);
    return 1;
}

BOOL CloseServiceHandle(void *h)
{
    if (!h) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (h != &scm) free(h);
    return 1;
}

#define SERVICE_NO_CHANGE 0xFFFFFFFFu

BOOL ChangeServiceConfigW(void *h, uint32_t type, uint32_t start, uint32_t error, const uint16_t *binary,
                          const uint16_t *group, void *tag, const uint16_t *deps, const uint16_t *account,
                          const uint16_t *password, const uint16_t *display)
{
    char v[1024];
    if (!h || h == &scm) { errno = ERROR_INVALID_HANDLE; return 0; }
    const char *name = ((service *)h)->name;
    if (type != SERVICE_NO_CHANGE) printf("service %s: type 0x%x\n", name, type);
    if (start != SERVICE_NO_CHANGE) printf("service %s: start type %u\n", name, start);
    if (error != SERVICE_NO_CHANGE) printf("service %s: error control %u\n", name, error);
    if (binary) { narrow(binary, v, sizeof v); printf("service %s: binary %s\n", name, v); }
    if (display) { narrow(display, v, sizeof v); printf("service %s: display name \"%s\"\n", name, v); }
    fflush(stdout);
    return 1;
}

int ChangeServiceConfig2W(void *h, int level, void *info)
{
    char v[1024];
    if (!h || h == &scm || !info) { errno = ERROR_INVALID_HANDLE; return 0; }
    const char *name = ((service *)h)->name;
    if (level == 1) {
        narrow(((SERVICE_DESCRIPTIONW *)info)->description, v, sizeof v);
        printf("service %s: description \"%s\"\n", name, v);
    } else if (level == 2) {
        SERVICE_FAILURE_ACTIONSW *fa = info;
        printf("service %s: failure actions, reset after %d s:", name, fa->reset);
        for (int i = 0; i < fa->count; i++)
            printf(" %s after %d ms%s", fa->actions[i].type == 1 ? "restart" : fa->actions[i].type == 0 ? "none" : "other",
                   fa->actions[i].delay, i + 1 < fa->count ? "," : "");
        printf("\n");
        snprintf(failure.name, sizeof failure.name, "%s", name);
        failure.reset = fa->reset;
        failure.count = fa->count < 8 ? fa->count : 8;
        memcpy(failure.actions, fa->actions, failure.count * sizeof(SC_ACTION));
    } else if (level == 3) {
        printf("service %s: delayed auto start %s\n", name, *(BOOL *)info ? "on" : "off");
    } else {
        printf("service %s: configuration %d\n", name, level);
    }
    fflush(stdout);
    return 1;
}

/* Failure actions come back as set earlier in this process; anything else reads as empty. */
int QueryServiceConfig2W(void *h, int level, void *buffer, int size, int *needed)
{
    if (!h || h == &scm) { errno = ERROR_INVALID_HANDLE; return 0; }
    int known = level == 2 && strcmp(failure.name, ((service *)h)->name) == 0;
    *needed = sizeof(SERVICE_FAILURE_ACTIONSW) + (known ? failure.count * sizeof(SC_ACTION) : 0);
    if (size < *needed) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    memset(buffer, 0, *needed);
    if (known) {
        SERVICE_FAILURE_ACTIONSW *fa = buffer;
        fa->reset = failure.reset;
        fa->count = failure.count;
        fa->actions = (SC_ACTION *)(fa + 1);
        memcpy(fa->actions, failure.actions, failure.count * sizeof(SC_ACTION));
    }
    return 1;
}

/* ---- user32: one primary monitor, a taskbar along one edge, the folder dialog's messages ---- */

#define TASKBAR_SIZE 40
static int tray, monitor; /* their handles are their addresses */

static void screen(RECT *mon, RECT *bar)
{
    int w = 1024, h = 768;
    const char *s = getenv("WIN32_SCREEN"), *e = getenv("WIN32_TASKBAR");
    if (s && sscanf(s, "%dx%d", &w, &h) != 2) { w = 1024; h = 768; }
    int hide = e && !strncasecmp(e, "hidden ", 7) ? TASKBAR_SIZE - 2 : 0;
    if (hide) e += 7;
    *mon = (RECT){ 0, 0, w, h };
    if (e && !strcasecmp(e, "top")) *bar = (RECT){ 0, -hide, w, TASKBAR_SIZE - hide };
    else if (e && !strcasecmp(e, "left")) *bar = (RECT){ -hide, 0, TASKBAR_SIZE - hide, h };
    else if (e && !strcasecmp(e, "right")) *bar = (RECT){ w - TASKBAR_SIZE + hide, 0, w + hide, h };
    else *bar = (RECT){ 0, h - TASKBAR_SIZE + hide, w, h + hide };
}

void *FindWindow(const char *cls, const char *title)
{
    return cls && !strcmp(cls, "Shell_TrayWnd") ? &tray : NULL;
}

BOOL GetWindowRect(void *hwnd, RECT *rect)
{
    RECT mon;
    if (hwnd != &tray) { errno = ERROR_INVALID_WINDOW_HANDLE; return 0; }
    screen(&mon, rect);
    return 1;
}

typedef BOOL (*MONITORENUMPROC)(void *monitor, void *hdc, RECT *rect, intptr_t data);
typedef struct { uint32_t size; RECT monitor, work; uint32_t flags; } MONITORINFO;

BOOL EnumDisplayMonitors(void *hdc, RECT *clip, MONITORENUMPROC proc, intptr_t data)
{
    RECT mon, bar;
    screen(&mon, &bar);
    proc(&monitor, NULL, &mon, data);
    return 1;
}

BOOL GetMonitorInfo(void *hmon, MONITORINFO *mi)
{
    RECT bar;
    if (hmon != &monitor) return 0;
    screen(&mi->monitor, &bar);
    mi->work = mi->monitor;
    if (bar.top > 0) mi->work.bottom = bar.top;
    else if (bar.left > 0) mi->work.right = bar.left;
    else if (bar.bottom == mi->monitor.bottom) mi->work.left = bar.right;
    else mi->work.top = bar.bottom;
    mi->flags = 1; /* MONITORINFOF_PRIMARY */
    return 1;
}

BOOL AnimateWindow(void *hwnd, int time, int flags) { return 1; }

/* ---- shell32: an ID list here is one item holding a UTF-8 path, allocated with malloc ---- */

static void *pidl_from_path(const char *path)
{
    size_t n = strlen(path) + 1;
    unsigned char *p = malloc(2 + n + 2);
    uint16_t cb = 2 + n, end = 0;
    memcpy(p, &cb, 2);
    memcpy(p + 2, path, n);
    memcpy(p + 2 + n, &end, 2);
    return p;
}

static const char *pidl_path(const void *pidl) { return pidl ? (const char *)pidl + 2 : NULL; }

static int special_folder(int csidl, char *out, size_t n)
{
    switch (csidl & 0xFF) {
    case 0x00: /* CSIDL_DESKTOP */
    case 0x10: home_path(out, n, "Desktop"); return 1;              /* CSIDL_DESKTOPDIRECTORY */
    case 0x24: home_path(out, n, ".win32-stub/Windows"); return 1;  /* CSIDL_WINDOWS */
    }
    return 0;
}

BOOL SHGetSpecialFolderPath(void *hwnd, char *path, int csidl, BOOL create)
{
    char p[4096];
    if (!special_folder(csidl, p, sizeof p)) { errno = ERROR_FILE_NOT_FOUND; return 0; }
    if (create) mkdir(p, 0755);
    snprintf(path, 260, "%s", p); /* MAX_PATH */
    return 1;
}

HRESULT SHGetFolderLocation(void *hwnd, int csidl, void *token, int reserved, void **pidl)
{
    char p[4096];
    *pidl = special_folder(csidl, p, sizeof p) ? pidl_from_path(p) : NULL;
    return *pidl ? S_OK : E_INVALIDARG;
}

BOOL SHGetPathFromIDList(const void *pidl, char *path)
{
    if (!pidl) return 0;
    snprintf(path, 260, "%s", pidl_path(pidl)); /* MAX_PATH */
    return 1;
}

/* IMalloc: a COM object with a native vtable over malloc; static, so Release never frees it. */
typedef struct malloc_obj { const struct malloc_vtbl *vtbl; } malloc_obj;
struct malloc_vtbl {
    HRESULT (*QueryInterface)(malloc_obj *, const unsigned char *iid, void **out);
    uint32_t (*AddRef)(malloc_obj *);
    uint32_t (*Release)(malloc_obj *);
    void *(*Alloc)(malloc_obj *, int cb);
    void *(*Realloc)(malloc_obj *, void *pv, int cb);
    void (*Free)(malloc_obj *, void *pv);
    int (*GetSize)(malloc_obj *, void *pv);
    int (*DidAlloc)(malloc_obj *, void *pv);
    void (*HeapMinimize)(malloc_obj *);
};
static const unsigned char IID_IUnknown[16] = { 0, 0, 0, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };
static const unsigned char IID_IMalloc[16] = { 2, 0, 0, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };
static uint32_t malloc_refs = 1;

static HRESULT m_query(malloc_obj *self, const unsigned char *iid, void **out)
{
    if (memcmp(iid, IID_IUnknown, 16) && memcmp(iid, IID_IMalloc, 16)) { *out = NULL; return E_NOINTERFACE; }
    *out = self;
    malloc_refs++;
    return S_OK;
}
static uint32_t m_addref(malloc_obj *self) { return ++malloc_refs; }
static uint32_t m_release(malloc_obj *self) { return malloc_refs > 1 ? --malloc_refs : 1; }
static void *m_alloc(malloc_obj *self, int cb) { return malloc(cb); }
static void *m_realloc(malloc_obj *self, void *pv, int cb) { return realloc(pv, cb); }
static void m_free(malloc_obj *self, void *pv) { free(pv); }
static int m_getsize(malloc_obj *self, void *pv) { return pv ? (int)malloc_usable_size(pv) : -1; }
static int m_didalloc(malloc_obj *self, void *pv) { return -1; }
static void m_heapmin(malloc_obj *self) {}
static const struct malloc_vtbl malloc_vtbl = { m_query, m_addref, m_release, m_alloc, m_realloc, m_free,
                                                m_getsize, m_didalloc, m_heapmin };
static malloc_obj shell_malloc = { &malloc_vtbl };

HRESULT SHGetMalloc(malloc_obj **out)
{
    m_addref(&shell_malloc);
    *out = &shell_malloc;
    return S_OK;
}

/* The folder dialog: no window; it runs the callback as the shell does and accepts the folder
   shown, as a user pressing OK would. */
typedef int (*BFFCALLBACK)(void *hwnd, int msg, intptr_t lparam, intptr_t data);
typedef struct {
    void *owner; void *root; char *display_name; const char *title;
    int flags; BFFCALLBACK callback; intptr_t data; int image;
} BROWSEINFO;
#define BFFM_INITIALIZED 1
#define BFFM_SELCHANGED 2
#define BFFM_ENABLEOK 1125
#define BFFM_SETSELECTIONA 1126
#define BFFM_SETSELECTIONW 1127
#define DIALOG_MAGIC 0x42464644u
/* The dialog's window handle is the address of its state, so SendMessage finds it from
   whichever copy of this library it is loaded as (user32 and shell32 are separate copies). */
typedef struct { uint32_t magic; int ok; char path[4096]; } dialog;

intptr_t SendMessage(void *hwnd, int msg, int wparam, intptr_t lparam)
{
    dialog *d = hwnd;
    if (!d || d->magic != DIALOG_MAGIC) return 0;
    /* lParam is a string (wParam 1) marshalled as UTF-8 whichever the message's A/W form */
    if ((msg == BFFM_SETSELECTIONA || msg == BFFM_SETSELECTIONW) && wparam && lparam)
        snprintf(d->path, sizeof d->path, "%s", (const char *)lparam);
    else if (msg == BFFM_ENABLEOK)
        d->ok = (int)lparam != 0;
    return 0;
}

void *SHBrowseForFolder(BROWSEINFO *bi)
{
    dialog d = { DIALOG_MAGIC, 1, "" };
    if (bi->root) snprintf(d.path, sizeof d.path, "%s", pidl_path(bi->root));
    else special_folder(0, d.path, sizeof d.path);
    if (bi->callback) bi->callback(&d, BFFM_INITIALIZED, 0, bi->data);
    void *pidl = pidl_from_path(d.path);
    if (bi->callback) bi->callback(&d, BFFM_SELCHANGED, (intptr_t)pidl, bi->data);
    d.magic = 0;
    if (!d.ok) { free(pidl); return NULL; }
    if (bi->display_name) {
        const char *slash = strrchr(d.path, '/');
        snprintf(bi->display_name, 260, "%s", slash && slash[1] ? slash + 1 : d.path); /* MAX_PATH */
    }
    return pidl;
}

static int reachable(const char *path); /* with the network connections below */

HRESULT SHParseDisplayName(const uint16_t *name, void *bc, void **pidl, uint32_t sfgao_in, uint32_t *sfgao_out)
{
    char p[4096];
    narrow(name, p, sizeof p);
    *pidl = reachable(p) ? pidl_from_path(p) : NULL;
    *sfgao_out = 0;
    return *pidl ? S_OK : (HRESULT)0x80070002; /* HRESULT_FROM_WIN32(ERROR_FILE_NOT_FOUND) */
}

void *ILCreateFromPath(const char *path) { return path && reachable(path) ? pidl_from_path(path) : NULL; }
void ILFree(void *pidl) { free(pidl); }

HRESULT SHOpenFolderAndSelectItems(const void *pidl, uint32_t count, const void **items, int flags)
{
    if (!pidl) return E_INVALIDARG;
    printf("open %s\n", pidl_path(pidl));
    fflush(stdout);
    return S_OK;
}

HRESULT SHAssocEnumHandlers(const uint16_t *extra, int filter, void **handlers)
{
    *handlers = NULL;
    return E_NOTIMPL;
}

/* ---- shlwapi: a URL scheme's executable is $BROWSER ---- */

#define ASSOCSTR_EXECUTABLE 2

uint32_t AssocQueryStringW(uint32_t flags, int str, const uint16_t *assoc, const uint16_t *extra,
                           uint16_t *out, uint32_t *cch)
{
    const char *browser = getenv("BROWSER");
    if (str != ASSOCSTR_EXECUTABLE || !assoc || !*assoc || assoc[0] == '.' || !browser || !*browser) {
        errno = ERROR_NO_ASSOCIATION;
        return 0x80070000u | ERROR_NO_ASSOCIATION; /* HRESULT_FROM_WIN32 */
    }
    uint32_t need = widen(browser, NULL, 0) + 1;
    if (!out) { *cch = need; return S_FALSE; }
    if (*cch < need) { *cch = need; return (uint32_t)E_POINTER; }
    widen(browser, out, *cch);
    *cch = need;
    return S_OK;
}

/* ---- mpr: network connections, kept in a file of "share [local-name]" lines ---- */

typedef struct { int scope, type, display_type, usage; char *local, *remote, *comment, *provider; } NETRESOURCE;
typedef struct { int count, next; char remote[64][512]; char local[64][16]; } connections;
static const char provider[] = "Microsoft Windows Network";

static void connections_path(char *out, size_t n)
{
    const char *f = getenv("WIN32_CONNECTIONS");
    if (f && *f) snprintf(out, n, "%s", f);
    else home_path(out, n, ".win32-stub/connections");
}

static void read_connections(connections *c)
{
    char path[4096], line[600];
    connections_path(path, sizeof path);
    FILE *f = fopen(path, "r");
    c->count = c->next = 0;
    while (f && c->count < 64 && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        char *sp = strrchr(line, ' '), *local = "";
        if (sp && sp[1] && sp[strlen(sp) - 1] == ':') { *sp = 0; local = sp + 1; } /* last word "X:" */
        if (!*line) continue;
        snprintf(c->remote[c->count], 512, "%s", line);
        snprintf(c->local[c->count], 16, "%s", local);
        c->count++;
    }
    if (f) fclose(f);
}

static void write_connections(connections *c)
{
    char path[4096];
    connections_path(path, sizeof path);
    for (char *p = strchr(path + 1, '/'); p; p = strchr(p + 1, '/')) { *p = 0; mkdir(path, 0755); *p = '/'; }
    FILE *f = fopen(path, "w");
    for (int i = 0; f && i < c->count; i++)
        fprintf(f, *c->local[i] ? "%s %s\n" : "%s\n", c->remote[i], c->local[i]);
    if (f) fclose(f);
}

/* A path names something that exists here, or lies on a connected share (\\server\share...). */
static int reachable(const char *path)
{
    char p[4096];
    struct stat st;
    if (!strncmp(path, "\\\\", 2)) {
        connections c;
        read_connections(&c);
        for (int i = 0; i < c.count; i++) {
            size_t n = strlen(c.remote[i]);
            if (!strncasecmp(path, c.remote[i], n) && (path[n] == 0 || path[n] == '\\')) return 1;
        }
        return 0;
    }
    snprintf(p, sizeof p, "%s", path);
    for (char *q = strchr(p, '\\'); q; q = strchr(q, '\\')) *q = '/';
    return stat(p, &st) == 0;
}

int WNetAddConnection2(NETRESOURCE *nr, const char *password, const char *user, int flags)
{
    connections c;
    read_connections(&c);
    const char *local = nr->local ? nr->local : "";
    for (int i = 0; i < c.count; i++) {
        if (!*local && !*c.local[i] && nr->remote && !strcasecmp(c.remote[i], nr->remote)) return 0;
        if (*local && !strcasecmp(c.local[i], local)) return ERROR_ALREADY_ASSIGNED;
    }
    if (c.count == 64 || !nr->remote) return ERROR_INVALID_HANDLE;
    snprintf(c.remote[c.count], 512, "%s", nr->remote);
    snprintf(c.local[c.count], 16, "%s", local);
    c.count++;
    write_connections(&c);
    return 0;
}

int WNetCancelConnection2(const char *name, int flags, BOOL force)
{
    connections c;
    int kept = 0;
    read_connections(&c);
    for (int i = 0; i < c.count; i++) {
        if (name && (!strcasecmp(c.local[i], name) || !strcasecmp(c.remote[i], name))) continue;
        memmove(c.remote[kept], c.remote[i], 512);
        memmove(c.local[kept], c.local[i], 16);
        kept++;
    }
    if (kept == c.count) return ERROR_NOT_CONNECTED;
    c.count = kept;
    write_connections(&c);
    return 0;
}

/* A connections file that is there but cannot be read (a folder, say) is a network that is down. */
int WNetOpenEnum(int scope, int type, uint32_t usage, NETRESOURCE *nr, void **handle)
{
    char path[4096];
    struct stat st;
    connections_path(path, sizeof path);
    if (stat(path, &st) == 0 && (!S_ISREG(st.st_mode) || access(path, R_OK) != 0)) return ERROR_NO_NETWORK;
    connections *c = malloc(sizeof *c);
    read_connections(c);
    *handle = c;
    return 0;
}

/* The structs come first in the buffer and their strings after them, as Windows does. */
int WNetEnumResource(void *handle, int *count, void *buffer, int *size)
{
    connections *c = handle;
    if (c->next >= c->count) return ERROR_NO_MORE_ITEMS;
    int want = *count < 0 ? c->count - c->next : *count, n = 0;
    size_t strings = 0;
    while (n < want && c->next + n < c->count) {
        int i = c->next + n;
        size_t more = strlen(c->remote[i]) + 1 + (*c->local[i] ? strlen(c->local[i]) + 1 : 0) + sizeof provider;
        if ((n + 1) * sizeof(NETRESOURCE) + strings + more > (size_t)*size) break;
        strings += more;
        n++;
    }
    if (n == 0) {
        int i = c->next;
        *size = sizeof(NETRESOURCE) + strlen(c->remote[i]) + strlen(c->local[i]) + 2 + sizeof provider;
        return ERROR_MORE_DATA;
    }
    NETRESOURCE *r = buffer;
    char *s = (char *)(r + n);
    for (int k = 0; k < n; k++, c->next++) {
        r[k] = (NETRESOURCE){ 1, 1, 3, 0, NULL, NULL, NULL, NULL }; /* connected, disk, share */
        if (*c->local[c->next]) { r[k].local = strcpy(s, c->local[c->next]); s += strlen(s) + 1; }
        r[k].remote = strcpy(s, c->remote[c->next]); s += strlen(s) + 1;
        r[k].provider = strcpy(s, provider); s += sizeof provider;
    }
    *count = n;
    return 0;
}

int WNetCloseEnum(void *handle) { free(handle); return 0; }

/* ---- httpapi: succeeds, printing the SSL certificate binding it is asked to change ---- */

typedef struct { void *ip_port; int hash_length; unsigned char *hash; } SSL_SET_START; /* key, then param */

static void print_binding(const char *what, void *info)
{
    SSL_SET_START *set = info;
    const unsigned char *sa = set->ip_port; /* family (2 bytes), port (big-endian), address */
    char ip[64] = "?", hash[128] = "";
    if (sa && sa[0] == 2) inet_ntop(AF_INET, sa + 4, ip, sizeof ip);
    else if (sa && sa[0] == 23) inet_ntop(AF_INET6, sa + 8, ip, sizeof ip); /* AddressFamily.InterNetworkV6 */
    for (int i = 0; i < set->hash_length && i < 60; i++) sprintf(hash + 2 * i, "%02x", set->hash[i]);
    printf("http: %s certificate %s for %s:%d\n", what, hash, ip, sa ? sa[2] << 8 | sa[3] : 0);
    fflush(stdout);
}

uint32_t HttpInitialize(uint32_t version, uint32_t flags, void *reserved) { return 0; }
uint32_t HttpTerminate(uint32_t flags, void *reserved) { return 0; }

uint32_t HttpSetServiceConfiguration(void *h, int id, void *info, int length, void *overlapped)
{
    if (id == 1) print_binding("bind", info);  /* HttpServiceConfigSSLCertInfo */
    else { printf("http: set configuration %d\n", id); fflush(stdout); }
    return 0;
}

uint32_t HttpDeleteServiceConfiguration(void *h, int id, void *info, int length, void *overlapped)
{
    if (id == 1) print_binding("unbind", info);
    else { printf("http: delete configuration %d\n", id); fflush(stdout); }
    return 0;
}
