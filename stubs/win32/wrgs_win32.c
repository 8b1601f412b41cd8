/* Stand-in for the Windows API (user32.dll, gdi32.dll, avicap32.dll) on Mono/Linux, because this
 * machine has no Windows: App.config dllmaps those DllImports to libwrgs_win32.so. Each entry point
 * gives the answer that lets its caller go on. Cursors are real X cursors (libXcursor, on our own
 * Display connection); blits are real, because under Mono an HDC from Graphics.GetHdc is the
 * libgdiplus GpGraphics* and an HBITMAP from Bitmap.GetHbitmap is a GpBitmap* clone. Windows-only
 * paths (external-tool windows, VFW camera, layered windows, PrintWindow) answer failure.
 * libX11.so.6, libXcursor.so.1 and libgdiplus.so.0 are dlopen'ed, so no -dev packages are needed.
 * Build: gcc -shared -fPIC -O2 -o libwrgs_win32.so wrgs_win32.c -ldl */
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
typedef void *PTR;
typedef uint16_t WCHAR;

static PTR sym(const char *lib, const char *name)
{
    PTR h = dlopen(lib, RTLD_LAZY);
    return h ? dlsym(h, name) : NULL;
}
#define GP(ret, name, args) static ret (*name) args; if (!name) *(PTR *)&name = sym("libgdiplus.so.0", #name); if (!name) return 0

/* ---------- cursors: DIB of a CURSOR resource / .cur entry -> X cursor ---------- */
typedef struct { unsigned version, size, width, height, xhot, yhot, delay; uint32_t *pixels; } XcursorImage;
typedef struct Icon { struct Icon *next; unsigned long xid; int w, h; uint32_t px[]; } Icon; /* premultiplied ARGB, top-down */
static Icon *icons;
static pthread_mutex_t xlock = PTHREAD_MUTEX_INITIALIZER;

static unsigned rd16(const unsigned char *p) { return p[0] | p[1] << 8; }
static uint32_t rd32(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }

static PTR x_cursor(const unsigned char *p, size_t n, int hx, int hy)
{
    if (n < 40 || rd32(p) < 40 || rd32(p) > n) return 0;
    int w = (int)rd32(p + 4), h = (int)rd32(p + 8) / 2, bpp = rd16(p + 14);
    if (w < 1 || w > 256 || h < 1 || h > 256 || rd32(p + 16) != 0 || !(bpp == 1 || bpp == 4 || bpp == 8 || bpp == 24 || bpp == 32)) return 0;
    size_t pal = bpp <= 8 ? (rd32(p + 32) ? rd32(p + 32) : 1u << bpp) : 0, xs = (w * bpp + 31) / 32 * 4, as = (w + 31) / 32 * 4;
    if (pal > 256 || rd32(p) + pal * 4 + (xs + as) * h > n) return 0;
    const unsigned char *colors = p + rd32(p), *xor = colors + pal * 4, *and = xor + xs * h;
    Icon *ic = calloc(1, sizeof(Icon) + 4u * w * h);
    if (!ic) return 0;
    ic->w = w; ic->h = h;
    int alpha = 0;
    for (int pass = 0; pass < 2; pass++)                       /* pass 0: does the 32 bpp image carry alpha? */
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++) {
                const unsigned char *row = xor + xs * (h - 1 - y), *c;
                if (bpp == 32) c = row + 4 * x;
                else if (bpp == 24) c = row + 3 * x;
                else { unsigned i = (row[x * bpp / 8] >> (8 - bpp - x * bpp % 8)) & ((1 << bpp) - 1); if (i >= pal) i = 0; c = colors + 4 * i; }
                if (pass == 0) { alpha |= bpp == 32 && c[3]; continue; }
                unsigned a = alpha ? c[3] : (and[as * (h - 1 - y) + x / 8] >> (7 - x % 8) & 1) ? 0 : 255;
                ic->px[y * w + x] = a << 24 | (c[2] * a / 255) << 16 | (c[1] * a / 255) << 8 | c[0] * a / 255;
            }
    static PTR dpy;
    static XcursorImage *(*create)(int, int);
    static unsigned long (*load)(PTR, XcursorImage *);
    static void (*destroy)(XcursorImage *);
    static int (*xsync)(PTR, int);
    pthread_mutex_lock(&xlock);
    if (!dpy) {
        PTR (*open)(const char *) = sym("libX11.so.6", "XOpenDisplay");
        *(PTR *)&xsync = sym("libX11.so.6", "XSync");
        *(PTR *)&create = sym("libXcursor.so.1", "XcursorImageCreate");
        *(PTR *)&load = sym("libXcursor.so.1", "XcursorImageLoadCursor");
        *(PTR *)&destroy = sym("libXcursor.so.1", "XcursorImageDestroy");
        if (open && xsync && create && load && destroy) dpy = open(NULL);  /* kept open: closing it would free the cursors */
    }
    XcursorImage *img = dpy ? create(w, h) : NULL;
    if (img) {
        img->xhot = hx < w ? hx : w - 1; img->yhot = hy < h ? hy : h - 1;
        memcpy(img->pixels, ic->px, 4u * w * h);
        ic->xid = load(dpy, img);
        destroy(img);
        xsync(dpy, 0);                                          /* the server must know it before Mono's connection uses it */
    }
    unsigned long xid = ic->xid;
    if (xid) { ic->next = icons; icons = ic; } else free(ic);
    pthread_mutex_unlock(&xlock);
    return (PTR)xid;
}

PTR CreateIconFromResourceEx(const unsigned char *bits, unsigned size, BOOL icon, unsigned ver, int cx, int cy, unsigned flags)
{
    if (!bits || size < 12) return 0;
    if (icon) return x_cursor(bits, size, (int)rd32(bits + 4) / 2, (int)rd32(bits + 8) / 4);
    return x_cursor(bits + 4, size - 4, rd16(bits), rd16(bits + 2));
}

PTR LoadImage(PTR inst, const WCHAR *name, unsigned type, int cx, int cy, unsigned flags)
{
    char path[4096]; size_t o = 0;                              /* UTF-16 (Mono's Unicode marshalling) -> UTF-8 */
    if (type != 2 || !(flags & 0x10) || !name) return 0;        /* IMAGE_CURSOR, LR_LOADFROMFILE */
    for (; *name && o < sizeof path - 5; name++) {
        uint32_t c = *name;
        if (c >= 0xD800 && c < 0xDC00 && name[1] >= 0xDC00 && name[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++name - 0xDC00);
        if (c < 0x80) path[o++] = c;
        else if (c < 0x800) { path[o++] = 0xC0 | c >> 6; path[o++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { path[o++] = 0xE0 | c >> 12; path[o++] = 0x80 | (c >> 6 & 63); path[o++] = 0x80 | (c & 63); }
        else { path[o++] = 0xF0 | c >> 18; path[o++] = 0x80 | (c >> 12 & 63); path[o++] = 0x80 | (c >> 6 & 63); path[o++] = 0x80 | (c & 63); }
    }
    path[o] = 0;
    FILE *f = fopen(path, "rb");
    if (!f) return 0;
    static unsigned char buf[1 << 20];                          /* the caller refuses larger files */
    static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
    pthread_mutex_lock(&lock);
    size_t n = fread(buf, 1, sizeof buf, f);
    fclose(f);
    PTR r = 0;
    if (n >= 22 && rd16(buf) == 0 && rd16(buf + 2) == 2 && rd16(buf + 4) >= 1) {   /* ICONDIR of a .cur, first entry */
        uint32_t len = rd32(buf + 14), off = rd32(buf + 18);
        if (off < n && len <= n - off) r = x_cursor(buf + off, len, rd16(buf + 10), rd16(buf + 12));
    }
    pthread_mutex_unlock(&lock);
    return r;
}

PTR CopyImage(PTR image, unsigned type, int cx, int cy, unsigned flags) { return 0; }  /* caller keeps the original */
unsigned GetDpiForWindow(PTR window) { return 96; }

/* ---------- drawing on a libgdiplus GpGraphics that Graphics.GetHdc has marked busy ---------- */
static BOOL draw(PTR g, PTR img, int x, int y, int w, int h, int sx, int sy, int sw, int sh)
{
    GP(int, GdipReleaseDC, (PTR, PTR)); GP(int, GdipGetDC, (PTR, PTR *));
    GP(int, GdipSaveGraphics, (PTR, unsigned *)); GP(int, GdipRestoreGraphics, (PTR, unsigned));
    GP(int, GdipResetWorldTransform, (PTR)); GP(int, GdipSetPageUnit, (PTR, int));
    GP(int, GdipSetCompositingMode, (PTR, int)); GP(int, GdipSetInterpolationMode, (PTR, int)); GP(int, GdipSetPixelOffsetMode, (PTR, int));
    GP(int, GdipDrawImageRectRectI, (PTR, PTR, int, int, int, int, int, int, int, int, int, PTR, PTR, PTR));
    PTR dc; unsigned state;
    if (!g || !img || GdipReleaseDC(g, g) != 0) return 0;      /* a GDI DC ignores the world transform: draw in device pixels */
    GdipSaveGraphics(g, &state);
    GdipResetWorldTransform(g); GdipSetPageUnit(g, 2);
    /* SourceOver, not SourceCopy: libgdiplus drops the whole frame of Mono's double buffer when a SourceCopy
     * image covers all of it; for the opaque frames blitted here the result is the same. */
    GdipSetCompositingMode(g, 0); GdipSetInterpolationMode(g, 5); GdipSetPixelOffsetMode(g, 4);
    int st = GdipDrawImageRectRectI(g, img, x, y, w, h, sx, sy, sw, sh, 2, NULL, NULL, NULL);
    GdipRestoreGraphics(g, state);
    GdipGetDC(g, &dc);
    return st == 0;
}

BOOL DrawIconEx(PTR dc, int x, int y, PTR cursor, int cx, int cy, unsigned step, PTR brush, unsigned flags)
{
    GP(int, GdipCreateBitmapFromScan0, (int, int, int, int, PTR, PTR *)); GP(int, GdipDisposeImage, (PTR));
    pthread_mutex_lock(&xlock);
    Icon *ic = icons;
    while (ic && (PTR)ic->xid != cursor) ic = ic->next;
    pthread_mutex_unlock(&xlock);
    PTR bmp;
    if (!ic || GdipCreateBitmapFromScan0(ic->w, ic->h, 4 * ic->w, 0xE200B, ic->px, &bmp) != 0) return 0;   /* 32bppPARGB */
    BOOL ok = draw(dc, bmp, x, y, cx ? cx : ic->w, cy ? cy : ic->h, 0, 0, ic->w, ic->h);
    GdipDisposeImage(bmp);
    return ok;
}

/* ---------- gdi32: memory DCs holding a selected GpBitmap ---------- */
typedef struct { uint32_t magic; PTR bitmap; } MemDC;
#define DC_MAGIC 0x57524443u
static char stock_bitmap;                                       /* what a fresh DC has selected */
static MemDC *memdc(PTR dc) { return dc && ((MemDC *)dc)->magic == DC_MAGIC ? dc : NULL; }

PTR CreateCompatibleDC(PTR dc)
{
    MemDC *m = malloc(sizeof *m);
    if (m) { m->magic = DC_MAGIC; m->bitmap = &stock_bitmap; }
    return m;
}
PTR SelectObject(PTR dc, PTR obj) { MemDC *m = memdc(dc); if (!m || !obj) return 0; PTR old = m->bitmap; m->bitmap = obj; return old; }
BOOL DeleteDC(PTR dc) { MemDC *m = memdc(dc); if (!m) return 0; m->magic = 0; free(m); return 1; }
BOOL DeleteObject(PTR obj)
{
    GP(int, GdipDisposeImage, (PTR));
    if (!obj || obj == &stock_bitmap || memdc(obj)) return obj != 0;
    return GdipDisposeImage(obj) == 0;                          /* the GetHbitmap clone */
}
int SetStretchBltMode(PTR dc, int mode) { static int last = 1; int old = last; last = mode; return old; }
BOOL StretchBlt(PTR dst, int x, int y, int w, int h, PTR src, int sx, int sy, int sw, int sh, unsigned rop)
{
    MemDC *m = memdc(src);
    return rop == 0x00CC0020 && m && m->bitmap != &stock_bitmap && draw(dst, m->bitmap, x, y, w, h, sx, sy, sw, sh);
}
BOOL GdiFlush(void) { return 1; }

/* ---------- user32: own windows are managed by Mono's XplatUI; foreign-window calls fail ---------- */
typedef struct { int x, y; } POINT;
BOOL SystemParametersInfo(unsigned action, unsigned param, BOOL *value, unsigned flags) { if (value) *value = 1; return 1; }  /* animations on */
PTR SendMessage(PTR w, unsigned msg, PTR wp, PTR lp) { return 0; }
BOOL PrintWindow(PTR w, PTR dc, unsigned flags) { return 0; }   /* no frame -> no page transition */
BOOL UpdateLayeredWindow(PTR w, PTR dst, PTR pos, PTR size, PTR src, PTR origin, unsigned key, PTR blend, unsigned flags) { return 0; }
BOOL RedrawWindow(PTR w, PTR rect, PTR region, unsigned flags) { return 1; }
BOOL ValidateRect(PTR w, PTR rect) { return 1; }
BOOL ShowWindow(PTR w, int cmd) { return 1; }
BOOL SetWindowPos(PTR w, PTR after, int x, int y, int cx, int cy, unsigned flags) { return 1; }
int GetWindowLong(PTR w, int index) { return 0; }
int SetWindowLong(PTR w, int index, int value) { return 0; }
PTR SetParent(PTR w, PTR parent) { return 0; }
PTR GetWindow(PTR w, unsigned cmd) { return 0; }
PTR WindowFromPoint(POINT p) { return 0; }
short GetKeyState(int key) { return 0; }
BOOL EnumWindows(PTR callback, PTR param) { return 1; }
BOOL EnumChildWindows(PTR parent, PTR callback, PTR param) { return 1; }
unsigned GetWindowThreadProcessId(PTR w, unsigned *pid) { if (pid) *pid = 0; return 0; }
int GetWindowText(PTR w, WCHAR *text, int n) { if (text && n > 0) *text = 0; return 0; }
int GetClassName(PTR w, WCHAR *text, int n) { if (text && n > 0) *text = 0; return 0; }
BOOL GetWindowRect(PTR w, int *rect) { if (rect) memset(rect, 0, 16); return 0; }
BOOL IsWindowVisible(PTR w) { return 0; }
BOOL IsWindow(PTR w) { return 0; }
BOOL DestroyWindow(PTR w) { return 0; }
BOOL MoveWindow(PTR w, int x, int y, int cx, int cy, BOOL repaint) { return 0; }

/* ---------- avicap32: no Video for Windows capture drivers here ---------- */
PTR capCreateCaptureWindowW(const WCHAR *title, unsigned style, int x, int y, int w, int h, PTR parent, int id) { return 0; }
BOOL capGetDriverDescriptionW(int index, WCHAR *name, int nn, WCHAR *version, int vn) { return 0; }
