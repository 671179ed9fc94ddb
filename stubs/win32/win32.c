/*
 * Stand-in for the Windows desktop (user32, shell32, kernel32, dwmapi, uxtheme) under Mono: every
 * function the project's [DllImport]s name, with just the desktop state the project reads.
 * A Progman window holds SHELLDLL_DefView, which holds SysListView32 (the desktop icons); the icons'
 * visibility flips with the desktop's toggle command (WM_COMMAND 0x7402 to SHELLDLL_DefView).
 * The taskbar's auto-hide flag answers ABM_GETSTATE and is set by ABM_SETSTATE. The shell's known
 * folders and item factory fail (E_FAIL) so the callers take their own fallbacks. Hooks are accepted
 * and never call back. Everything else returns 0/false.
 * Built by stubs/setup into lib/: libuser32.so, libshell32.so, libdwmapi.so, libuxtheme.so (found
 * on LD_LIBRARY_PATH) and libkernel32.so (LD_PRELOAD, since Mono maps kernel32 to the process).
 */
#include <stdint.h>
#include <stddef.h>
#include <string.h>

typedef intptr_t H;
typedef uint16_t WCHAR;
typedef int (*EnumProc)(H h, H l);

enum { PROGMAN = 0x10010, DEFVIEW = 0x10020, LISTVIEW = 0x10030, HOOK = 0x20000 };
static int iconsVisible = 1, autoHide = 0;

/* a UTF-16 class name against an ASCII one */
static int is(const WCHAR *w, const char *a)
{
    if (!w) return 0;
    while (*a && *w == (WCHAR)*a) { w++; a++; }
    return *w == 0 && *a == 0;
}
static H byClass(H parent, const WCHAR *cls)
{
    if (parent == 0 && is(cls, "Progman")) return PROGMAN;
    if (parent == PROGMAN && is(cls, "SHELLDLL_DefView")) return DEFVIEW;
    if (parent == DEFVIEW && is(cls, "SysListView32")) return LISTVIEW;
    return 0;
}

/* the W name (CharSet.Unicode) and the plain one, whichever Mono asks for */
#define BOTH(ret, name, args, call) ret name##W args call ret name args call

BOTH(H, FindWindow, (const WCHAR *cls, const WCHAR *title), { (void)title; return byClass(0, cls); })
BOTH(H, FindWindowEx, (H parent, H after, const WCHAR *cls, const WCHAR *title),
     { (void)title; return after ? 0 : byClass(parent, cls); })
BOTH(int, GetClassName, (H h, WCHAR *sb, int n), {
    const char *c = h == PROGMAN ? "Progman" : h == DEFVIEW ? "SHELLDLL_DefView" : h == LISTVIEW ? "SysListView32" : "";
    int i = 0;
    if (n <= 0) return 0;
    for (; c[i] && i < n - 1; i++) sb[i] = (WCHAR)c[i];
    sb[i] = 0;
    return i;
})
BOTH(H, SendMessage, (H h, uint32_t msg, H w, H l), {
    (void)l;
    if (h == DEFVIEW && msg == 0x0111 && w == 0x7402) iconsVisible = !iconsVisible;
    return 0;
})
BOTH(int, SetForegroundWindow, (H h), { (void)h; return 0; })
BOTH(int, SetWindowTheme, (H h, const WCHAR *app, const WCHAR *ids), { (void)h; (void)app; (void)ids; return 0; })

int IsWindowVisible(H h) { return h == LISTVIEW ? iconsVisible : h == PROGMAN || h == DEFVIEW; }
int IsWindow(H h) { return h == PROGMAN || h == DEFVIEW || h == LISTVIEW; }
int EnumWindows(EnumProc cb, H l) { cb(PROGMAN, l); return 1; }
int EnumChildWindows(H p, EnumProc cb, H l) { (void)p; (void)cb; (void)l; return 1; }

H SetWindowsHookEx(int id, void *fn, H mod, uint32_t tid) { (void)fn; (void)mod; (void)tid; return HOOK + id; }
int UnhookWindowsHookEx(H h) { return h > HOOK; }
H CallNextHookEx(H h, int n, H w, H l) { (void)h; (void)n; (void)w; (void)l; return 0; }

/* APPBARDATA: cbSize, hWnd, uCallbackMessage, uEdge, rc, lParam */
typedef struct { uint32_t cbSize; H hWnd; uint32_t cb, edge; int32_t rc[4]; H lParam; } APPBARDATA;
H SHAppBarMessage(uint32_t msg, APPBARDATA *d)
{
    if (msg == 4) return autoHide ? 1 : 2;                  /* ABM_GETSTATE: ABS_AUTOHIDE or ABS_ALWAYSONTOP */
    if (msg == 10 && d) { autoHide = (d->lParam & 1) != 0; return 1; }   /* ABM_SETSTATE */
    return 0;
}
int SHGetKnownFolderPath(const void *id, uint32_t flags, H token, WCHAR **path)
{ (void)id; (void)flags; (void)token; if (path) *path = NULL; return (int)0x80004005; }
BOTH(int, SHCreateItemFromParsingName, (const WCHAR *p, H pbc, const void *riid, void **out),
     { (void)p; (void)pbc; (void)riid; if (out) *out = NULL; return (int)0x80004005; })

/* kernel32 */
uint32_t GetCurrentThreadId(void) { return 1; }
BOTH(H, GetModuleHandle, (const WCHAR *name), { (void)name; return 0; })

/* everything else: 0/false */
int SetProcessDPIAware(void) { return 0; }
int GetWindowRect(H h, int32_t *r) { (void)h; (void)r; return 0; }
int IsZoomed(H h) { (void)h; return 0; }
int IsIconic(H h) { (void)h; return 0; }
H GetForegroundWindow(void) { return 0; }
uint32_t GetWindowThreadProcessId(H h, H pid) { (void)h; (void)pid; return 0; }
int AttachThreadInput(uint32_t a, uint32_t b, int on) { (void)a; (void)b; (void)on; return 0; }
int BringWindowToTop(H h) { (void)h; return 0; }
H SendMessageTimeout(H h, uint32_t m, H w, H l, uint32_t f, uint32_t t, H *r) { (void)h; (void)m; (void)w; (void)l; (void)f; (void)t; if (r) *r = 0; return 0; }
H SetParent(H c, H p) { (void)c; (void)p; return 0; }
int SetWindowPos(H h, H after, int x, int y, int w, int hh, uint32_t f) { (void)h; (void)after; (void)x; (void)y; (void)w; (void)hh; (void)f; return 0; }
int ScreenToClient(H h, int32_t *p) { (void)h; (void)p; return 0; }
H WindowFromPoint(int64_t p) { (void)p; return 0; }
H GetAncestor(H h, uint32_t f) { (void)h; (void)f; return 0; }
int PostMessage(H h, uint32_t m, H w, H l) { (void)h; (void)m; (void)w; (void)l; return 0; }
int DwmSetWindowAttribute(H h, int a, const void *v, int n) { (void)h; (void)a; (void)v; (void)n; return 0; }
/*
 * The WebView2 control paints by BeginPaint/EndPaint on WM_PAINT, which on Windows validates the
 * window. Under Mono the window is Mono's own: validate it the way Mono's controls do, through
 * XplatUI.PaintEventStart/PaintEventEnd (called with Mono's embedding API, found in the process),
 * else Mono repeats WM_PAINT for ever and the UI thread's timers never run.
 */
#include <dlfcn.h>
typedef void *(*Fn)();
static void *sym(const char *n) { return dlsym(RTLD_DEFAULT, n); }
static void *lookUp(const char *name, int argc)
{
    void *img = ((Fn)sym("mono_image_loaded"))("System.Windows.Forms");
    void *cls = img ? ((Fn)sym("mono_class_from_name"))(img, "System.Windows.Forms", "XplatUI") : NULL;
    return cls ? ((Fn)sym("mono_class_get_method_from_name"))(cls, name, argc) : NULL;
}
/* looked up once, on the first paint */
static void *paintStart, *paintEnd;
static void *paintMethod(void **cache, const char *name, int argc) { return *cache ? *cache : (*cache = lookUp(name, argc)); }
typedef struct { int32_t msg; H hwnd, lParam, wParam, result; } Message;
static uint32_t pending;   /* GC handle of the PaintEventArgs between BeginPaint and EndPaint */
H BeginPaint(H h, void *ps)
{
    Message m = { 15, h, 0, 0, 0 };
    uint8_t client = 1;
    void *args[] = { &m, &h, &client }, *exc = NULL, *start = paintMethod(&paintStart, "PaintEventStart", 3);
    (void)ps;
    if (!start) return 0;
    void *pe = ((Fn)sym("mono_runtime_invoke"))(start, NULL, args, &exc);
    pending = pe && !exc ? (uint32_t)(uintptr_t)((Fn)sym("mono_gchandle_new"))(pe, 0) : 0;
    return 0;
}
int EndPaint(H h, const void *ps)
{
    Message m = { 15, h, 0, 0, 0 };
    uint8_t client = 1;
    void *end = paintMethod(&paintEnd, "PaintEventEnd", 4), *exc = NULL;
    (void)ps;
    if (!pending || !end) return 1;
    void *pe = ((Fn)sym("mono_gchandle_get_target"))(pending);
    void *args[] = { &m, &h, &client, pe };
    ((Fn)sym("mono_runtime_invoke"))(end, NULL, args, &exc);
    ((Fn)sym("mono_gchandle_free"))(pending);
    pending = 0;
    return 1;
}

/*
 * The Windows search index (the launcher's files mode) is reached through OleDb, which Mono lacks: the
 * OleDbConnection constructor throws inside the caller's try, as a missing index would on Windows, but
 * Mono's half-made connection then throws again from its finalizer, which would end the process. So the
 * stand-in host drops that finalizer: it watches allocations (Mono's profiler API) and, once the
 * connection is registered for finalization (by the thread's next allocation), calls GC.SuppressFinalize.
 */
static void *suppressFinalize;
static Fn classOf;                       /* resolved once: onAlloc runs on every allocation */
static const char *(*className)(void *);
static __thread uint32_t oleDb;   /* GC handle of a connection just made on this thread */
static void onAlloc(void *prof, void *obj)
{
    (void)prof;
    if (oleDb) {
        uint32_t h = oleDb;
        void *args[] = { ((Fn)sym("mono_gchandle_get_target"))(h) }, *exc = NULL;
        oleDb = 0;
        ((Fn)sym("mono_runtime_invoke"))(suppressFinalize, NULL, args, &exc);
        ((Fn)sym("mono_gchandle_free"))(h);
    }
    if (strcmp(className(classOf(obj)), "OleDbConnection") != 0) return;
    if (!suppressFinalize) {
        void *gc = ((Fn)sym("mono_class_from_name"))(((Fn)sym("mono_get_corlib"))(), "System", "GC");
        suppressFinalize = ((Fn)sym("mono_class_get_method_from_name"))(gc, "SuppressFinalize", 1);
    }
    oleDb = (uint32_t)(uintptr_t)((Fn)sym("mono_gchandle_new"))(obj, 0);
}
__attribute__((constructor)) static void watchAllocations(void)
{
    if (!sym("mono_profiler_create")) return;   /* not a Mono process */
    classOf = (Fn)sym("mono_object_get_class");
    className = (const char *(*)(void *))sym("mono_class_get_name");
    void *p = ((Fn)sym("mono_profiler_create"))(NULL);
    ((Fn)sym("mono_profiler_enable_allocations"))();
    ((void (*)(void *, void *))sym("mono_profiler_set_gc_allocation_callback"))(p, (void *)onAlloc);
}
