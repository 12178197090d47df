/* Test stub, NOT part of the program: stands in for Windows' user32, gdi32, kernel32, psapi,
 * dxva2 and powrprof DLLs and for the monitor's DDC/CI, so the client can run and be tested
 * under Mono on Linux. State comes from the text file named by $WIN32STUB_FILE (or
 * Win32StubLoad) and is kept in memory.
 * Build: gcc -shared -fPIC -O2 -o libwin32stub.so stubs/win32/win32.c -ldl */
#define _GNU_SOURCE
#include <ctype.h>
#include <dlfcn.h>
#include <malloc.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t WCHAR;
typedef uint16_t WORD;
typedef uint32_t DWORD;
typedef uint32_t UINT;
typedef int32_t LONG;
typedef int BOOL;
#define EXPORT __attribute__((visibility("default")))

typedef struct { DWORD cb; WCHAR DeviceName[32]; WCHAR DeviceString[128]; DWORD StateFlags;
                 WCHAR DeviceID[128]; WCHAR DeviceKey[128]; } DISPLAY_DEVICEW;
typedef struct {
    WCHAR dmDeviceName[32];
    WORD dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    DWORD dmFields;
    LONG dmPositionX, dmPositionY;
    DWORD dmDisplayOrientation, dmDisplayFixedOutput;
    short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    WCHAR dmFormName[32];
    WORD dmLogPixels;
    DWORD dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
    DWORD dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2,
          dmPanningWidth, dmPanningHeight;
} DEVMODEW;
typedef struct { LONG x, y; } POINT;
typedef struct { LONG bmType, bmWidth, bmHeight, bmWidthBytes; WORD bmPlanes, bmBitsPixel; void *bmBits; } BITMAP;
typedef struct { DWORD biSize; LONG biWidth, biHeight; WORD biPlanes, biBitCount;
                 DWORD biCompression, biSizeImage; LONG biXPelsPerMeter, biYPelsPerMeter;
                 DWORD biClrUsed, biClrImportant; } BITMAPINFOHEADER;
typedef struct { BITMAPINFOHEADER bmiHeader; DWORD bmiColors[1]; } BITMAPINFO;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
#pragma pack(push, 1)
typedef struct { void *hPhysicalMonitor; WCHAR szPhysicalMonitorDescription[128]; } PHYSICAL_MONITOR;
#pragma pack(pop)

_Static_assert(sizeof(DEVMODEW) == 220, "DEVMODEW");
_Static_assert(sizeof(DISPLAY_DEVICEW) == 840, "DISPLAY_DEVICEW");
_Static_assert(sizeof(BITMAP) == 32, "BITMAP");
_Static_assert(sizeof(BITMAPINFOHEADER) == 40, "BITMAPINFOHEADER");
_Static_assert(sizeof(PHYSICAL_MONITOR) == 264, "PHYSICAL_MONITOR");
_Static_assert(sizeof(GUID) == 16, "GUID");

#define DM_ORIENT 0x80u
#define DM_POS 0x20u
#define DM_BPP 0x40000u
#define DM_W 0x80000u
#define DM_H 0x100000u
#define DM_FREQ 0x400000u

enum { MAXA = 16, MAXMON = 8, MAXMODE = 128, MAXDDC = 8, MAXPOW = 128, STR = 512 };
typedef struct { char name[STR], str[STR], id[STR], key[STR]; DWORD flags; } Dev;
typedef struct { DWORD w, h, f, o; LONG x, y; } Mode;
typedef struct { char desc[STR]; char *caps; int has[256]; DWORD cur[256], max[256], init[256]; } Ddc;
typedef struct {
    Dev dev; Dev mon[MAXMON]; int nmon;
    Mode modes[MAXMODE]; int nmode; Mode cur;
    WORD gamma[3][256];
    Ddc ddc[MAXDDC]; int nddc;
} Adapter;
typedef struct { GUID k[3]; DWORD v[2]; int has[2]; } Pow;

static Adapter ad[MAXA];
static int nad, dpi = 96, loaded, blockinput, emptyws, dcs, deletedbitmaps;
static uint32_t exec_state = 0x80000000u;
static Pow pow_[MAXPOW];
static int npow;

/* Handle encodings (distinct non-null ranges). */
#define SCREEN_DC ((void *)(uintptr_t)0xD0000)
#define ADC_BASE 0xD1000u
#define HMON_BASE 0x10000u
#define PHYS_BASE 0x20000u

static void reset(void) {
    for (int i = 0; i < nad; i++)
        for (int d = 0; d < ad[i].nddc; d++) free(ad[i].ddc[d].caps);
    memset(ad, 0, sizeof ad);
    nad = 0; dpi = 96; blockinput = 0; emptyws = 0; dcs = 0; deletedbitmaps = 0; exec_state = 0x80000000u; npow = 0;
}

static char *trim(char *s) {
    while (isspace((unsigned char)*s)) s++;
    char *e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}
static void cpy(char *dst, const char *src) { snprintf(dst, STR, "%s", src); }
static unsigned long num(const char *s) { return strtoul(s, NULL, 0); }

static void parse_line(char *line) {
    char *f[8]; int n = 0;
    char *s = trim(line);
    if (!*s || *s == '#') return;
    for (;;) {
        char *bar = strchr(s, '|');
        if (bar) *bar = 0;
        if (n < 8) f[n++] = trim(s);
        if (!bar) break;
        s = bar + 1;
    }
    for (int i = n; i < 8; i++) f[i] = "";
    Adapter *a = nad ? &ad[nad - 1] : NULL;
    if (!strcmp(f[0], "dpi")) dpi = (int)strtol(f[1], NULL, 0);
    else if (!strcmp(f[0], "adapter") && nad < MAXA) {
        a = &ad[nad++];
        cpy(a->dev.name, f[1]); cpy(a->dev.str, f[2]); a->dev.flags = num(f[3]);
        cpy(a->dev.id, f[4]); cpy(a->dev.key, f[5]);
        for (int c = 0; c < 3; c++)
            for (int i = 0; i < 256; i++) a->gamma[c][i] = (WORD)(i * 257);
    } else if (!a) return;
    else if (!strcmp(f[0], "monitor") && a->nmon < MAXMON) {
        Dev *m = &a->mon[a->nmon++];
        cpy(m->name, f[1]); cpy(m->str, f[2]); m->flags = num(f[3]); cpy(m->id, f[4]); cpy(m->key, f[5]);
    } else if (!strcmp(f[0], "mode") && a->nmode < MAXMODE) {
        a->modes[a->nmode++] = (Mode){ num(f[1]), num(f[2]), num(f[3]), num(f[4]), 0, 0 };
    } else if (!strcmp(f[0], "current")) {
        a->cur = (Mode){ num(f[1]), num(f[2]), num(f[3]), num(f[4]),
                         (LONG)strtol(f[5], NULL, 0), (LONG)strtol(f[6], NULL, 0) };
    } else if (!strcmp(f[0], "ddc") && a->nddc < MAXDDC) {
        Ddc *d = &a->ddc[a->nddc++];
        cpy(d->desc, f[1]); d->caps = strdup(f[2]);
    } else if (!strcmp(f[0], "vcp") && a->nddc) {
        Ddc *d = &a->ddc[a->nddc - 1];
        unsigned c = strtoul(f[1], NULL, 16) & 0xFF;
        d->has[c] = 1; d->cur[c] = d->init[c] = num(f[2]); d->max[c] = num(f[3]);
    }
}

EXPORT int Win32StubLoad(const char *path) {
    reset();
    loaded = 1;
    FILE *fp = path ? fopen(path, "r") : NULL;
    if (!fp) return 0;
    char *line = NULL; size_t cap = 0;
    while (getline(&line, &cap, fp) >= 0) parse_line(line);
    free(line); fclose(fp);
    return 1;
}

static void ensure(void) {
    if (!loaded) {
        const char *p = getenv("WIN32STUB_FILE");
        if (p) Win32StubLoad(p); else { reset(); loaded = 1; }
    }
}

EXPORT int Win32StubState(const char *name) {
    ensure();
    if (!name) return -1;
    if (!strcmp(name, "exec")) return (int)exec_state;
    if (!strcmp(name, "blockinput")) return blockinput;
    if (!strcmp(name, "emptyworkingset")) return emptyws;
    if (!strcmp(name, "dcs")) return dcs;
    if (!strcmp(name, "deletedbitmaps")) return deletedbitmaps;
    return -1;
}

/* ---- strings ---- */
static void to16(WCHAR *dst, size_t cap, const char *s) {
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p) {
        uint32_t c = *p++; int more = 0;
        if (c >= 0xF0) { c &= 0x07; more = 3; } else if (c >= 0xE0) { c &= 0x0F; more = 2; }
        else if (c >= 0xC0) { c &= 0x1F; more = 1; } else if (c >= 0x80) c = 0xFFFD;
        for (; more && (*p & 0xC0) == 0x80; more--) c = (c << 6) | (*p++ & 0x3F);
        if (more) c = 0xFFFD;
        if (c >= 0x10000) {
            if (n + 2 >= cap) break;
            c -= 0x10000; dst[n++] = (WCHAR)(0xD800 | (c >> 10)); dst[n++] = (WCHAR)(0xDC00 | (c & 0x3FF));
        } else {
            if (n + 1 >= cap) break;
            dst[n++] = (WCHAR)c;
        }
    }
    dst[n] = 0;
}
static void to8(char *dst, size_t cap, const WCHAR *s) {
    size_t n = 0;
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        unsigned char b[4]; int k;
        if (c < 0x80) { b[0] = c; k = 1; }
        else if (c < 0x800) { b[0] = 0xC0 | c >> 6; b[1] = 0x80 | (c & 0x3F); k = 2; }
        else if (c < 0x10000) { b[0] = 0xE0 | c >> 12; b[1] = 0x80 | ((c >> 6) & 0x3F); b[2] = 0x80 | (c & 0x3F); k = 3; }
        else { b[0] = 0xF0 | c >> 18; b[1] = 0x80 | ((c >> 12) & 0x3F); b[2] = 0x80 | ((c >> 6) & 0x3F); b[3] = 0x80 | (c & 0x3F); k = 4; }
        if (n + k >= cap) break;
        memcpy(dst + n, b, k); n += k;
    }
    dst[n] = 0;
}

static int find_adapter8(const char *name) {
    for (int i = 0; i < nad; i++) if (!strcasecmp(ad[i].dev.name, name)) return i;
    return -1;
}
static int find_adapter16(const WCHAR *name) {
    char buf[STR * 2];
    to8(buf, sizeof buf, name);
    return find_adapter8(buf);
}
static int primary(void) {
    for (int i = 0; i < nad; i++) if (ad[i].dev.flags & 4) return i;
    return nad ? 0 : -1;
}

/* ---- user32 ---- */
EXPORT BOOL EnumDisplayDevicesW(const WCHAR *lpDevice, DWORD iDevNum, DISPLAY_DEVICEW *dd, DWORD flags) {
    (void)flags; ensure();
    const Dev *d;
    if (!lpDevice) { if (iDevNum >= (DWORD)nad) return 0; d = &ad[iDevNum].dev; }
    else {
        int a = find_adapter16(lpDevice);
        if (a < 0 || iDevNum >= (DWORD)ad[a].nmon) return 0;
        d = &ad[a].mon[iDevNum];
    }
    if (!dd) return 0;
    to16(dd->DeviceName, 32, d->name); to16(dd->DeviceString, 128, d->str);
    dd->StateFlags = d->flags; to16(dd->DeviceID, 128, d->id); to16(dd->DeviceKey, 128, d->key);
    return 1;
}

static int adapter_or_primary(const WCHAR *name) { return name ? find_adapter16(name) : primary(); }

EXPORT BOOL EnumDisplaySettingsExW(const WCHAR *name, DWORD iModeNum, DEVMODEW *dm, DWORD flags) {
    (void)flags; ensure();
    int a = adapter_or_primary(name);
    if (a < 0 || !dm || dm->dmSize != sizeof *dm) return 0;
    Mode m;
    if (iModeNum == 0xFFFFFFFFu || iModeNum == 0xFFFFFFFEu) m = ad[a].cur;
    else if (iModeNum < (DWORD)ad[a].nmode) { m = ad[a].modes[iModeNum]; m.x = ad[a].cur.x; m.y = ad[a].cur.y; }
    else return 0;
    to16(dm->dmDeviceName, 32, ad[a].dev.name);
    dm->dmPelsWidth = m.w; dm->dmPelsHeight = m.h; dm->dmDisplayFrequency = m.f;
    dm->dmDisplayOrientation = m.o; dm->dmPositionX = m.x; dm->dmPositionY = m.y;
    dm->dmBitsPerPel = 32;
    dm->dmFields = DM_W | DM_H | DM_FREQ | DM_ORIENT | DM_POS | DM_BPP;
    return 1;
}
EXPORT BOOL EnumDisplaySettingsW(const WCHAR *name, DWORD iModeNum, DEVMODEW *dm) {
    return EnumDisplaySettingsExW(name, iModeNum, dm, 0);
}

EXPORT LONG ChangeDisplaySettingsExW(const WCHAR *name, DEVMODEW *dm, void *hwnd, DWORD flags, void *lParam) {
    (void)hwnd; (void)flags; (void)lParam; ensure();
    int a = adapter_or_primary(name);
    if (a < 0) return -5;
    if (!dm) return 0;
    if (dm->dmSize != sizeof *dm) return -2;
    Mode t = ad[a].cur;
    DWORD f = dm->dmFields;
    if (f & DM_W) t.w = dm->dmPelsWidth;
    if (f & DM_H) t.h = dm->dmPelsHeight;
    if (f & DM_FREQ) t.f = dm->dmDisplayFrequency;
    if (f & DM_ORIENT) t.o = dm->dmDisplayOrientation;
    if (f & DM_POS) { t.x = dm->dmPositionX; t.y = dm->dmPositionY; }
    for (int i = 0; i < ad[a].nmode; i++) {
        const Mode *m = &ad[a].modes[i];
        if (m->o != t.o) continue;
        if (!((m->w == t.w && m->h == t.h) || (m->w == t.h && m->h == t.w))) continue;
        if ((f & DM_FREQ) && m->f != t.f) continue;
        ad[a].cur = t;
        return 0;
    }
    return -2;
}

EXPORT void *GetDC(void *hwnd) { (void)hwnd; ensure(); return SCREEN_DC; }
EXPORT int ReleaseDC(void *hwnd, void *hdc) { (void)hwnd; (void)hdc; return 1; }

EXPORT void *MonitorFromPoint(POINT pt, DWORD flags) {
    ensure();
    for (int i = 0; i < nad; i++) {
        const Mode *c = &ad[i].cur;
        if ((ad[i].dev.flags & 1) && pt.x >= c->x && pt.x < c->x + (LONG)c->w && pt.y >= c->y && pt.y < c->y + (LONG)c->h)
            return (void *)(uintptr_t)(HMON_BASE + i);
    }
    int p = primary();
    if (flags == 0 || p < 0) return NULL;
    return (void *)(uintptr_t)(HMON_BASE + p);
}

EXPORT BOOL BlockInput(BOOL block) { ensure(); blockinput = block ? 1 : 0; return 1; }

/* ---- gdi32 ---- */
EXPORT int GetDeviceCaps(void *hdc, int index) {
    (void)hdc; ensure();
    int p = primary();
    switch (index) {
    case 88: case 90: return dpi;
    case 8: return p < 0 ? 0 : (int)ad[p].cur.w;
    case 10: return p < 0 ? 0 : (int)ad[p].cur.h;
    }
    return 0;
}

/* Counts the device contexts created and not yet deleted (Win32StubState("dcs")). */
static void *adapter_dc(int a) { if (a < 0) return NULL; dcs++; return (void *)(uintptr_t)(ADC_BASE + a); }
EXPORT void *CreateDC(const char *driver, const char *device, const char *output, const void *init) {
    (void)driver; (void)output; (void)init; ensure();
    return device ? adapter_dc(find_adapter8(device)) : NULL;
}
EXPORT void *CreateDCA(const char *driver, const char *device, const char *output, const void *init) {
    return CreateDC(driver, device, output, init);
}
EXPORT void *CreateDCW(const WCHAR *driver, const WCHAR *device, const WCHAR *output, const void *init) {
    (void)driver; (void)output; (void)init; ensure();
    return device ? adapter_dc(find_adapter16(device)) : NULL;
}

static Adapter *dc_adapter(void *hdc) {
    uintptr_t v = (uintptr_t)hdc;
    return v >= ADC_BASE && v < ADC_BASE + (uintptr_t)nad ? &ad[v - ADC_BASE] : NULL;
}
EXPORT BOOL DeleteDC(void *hdc) {
    ensure();
    if (!dc_adapter(hdc)) return 0;
    dcs--;
    return 1;
}
EXPORT BOOL GetDeviceGammaRamp(void *hdc, void *ramp) {
    ensure();
    Adapter *a = dc_adapter(hdc);
    if (!a || !ramp) return 0;
    memcpy(ramp, a->gamma, sizeof a->gamma);
    return 1;
}
EXPORT BOOL SetDeviceGammaRamp(void *hdc, void *ramp) {
    ensure();
    Adapter *a = dc_adapter(hdc);
    if (!a || !ramp) return 0;
    memcpy(a->gamma, ramp, sizeof a->gamma);
    return 1;
}

/* GDI bitmaps under Mono are libgdiplus GpBitmap* images. */
static int (*gp_w)(void *, UINT *), (*gp_h)(void *, UINT *), (*gp_px)(void *, int, int, uint32_t *), (*gp_free)(void *);
static int image_size(void *img, UINT *w, UINT *h) {
    if (!gp_px) {
        void *lib = dlopen("libgdiplus.so.0", RTLD_NOW);
        if (!lib) return 0;
        gp_w = (int (*)(void *, UINT *))dlsym(lib, "GdipGetImageWidth");
        gp_h = (int (*)(void *, UINT *))dlsym(lib, "GdipGetImageHeight");
        gp_px = (int (*)(void *, int, int, uint32_t *))dlsym(lib, "GdipBitmapGetPixel");
        gp_free = (int (*)(void *))dlsym(lib, "GdipDisposeImage");
        if (!gp_w || !gp_h || !gp_px || !gp_free) { gp_px = NULL; return 0; }
    }
    return img && gp_w(img, w) == 0 && gp_h(img, h) == 0;
}

EXPORT int GetObject(void *h, int cb, void *buf) {
    UINT w, hh;
    if (!image_size(h, &w, &hh)) return 0;
    BITMAP b = { 0, (LONG)w, (LONG)hh, (LONG)(w * 4), 1, 32, NULL };
    if (!buf) return (int)sizeof b;
    if (cb <= 0) return 0;
    int n = cb < (int)sizeof b ? cb : (int)sizeof b;
    memcpy(buf, &b, n);
    return n;
}
EXPORT BOOL DeleteObject(void *h) {
    UINT w, hh;
    ensure();
    if (!image_size(h, &w, &hh) || gp_free(h) != 0) return 0;
    deletedbitmaps++;
    return 1;
}
EXPORT int GetObjectA(void *h, int cb, void *buf) { return GetObject(h, cb, buf); }
EXPORT int GetObjectW(void *h, int cb, void *buf) { return GetObject(h, cb, buf); }

EXPORT int GetDIBits(void *hdc, void *hbm, UINT start, UINT lines, void *bits, BITMAPINFO *bmi, UINT usage) {
    (void)hdc; (void)usage;
    UINT w, h;
    if (!image_size(hbm, &w, &h)) return 0;
    if (!bits) {
        if (!bmi) return 0;
        BITMAPINFOHEADER *bh = &bmi->bmiHeader;
        DWORD size = bh->biSize;
        memset(bh, 0, sizeof *bh);
        bh->biSize = size; bh->biWidth = (LONG)w; bh->biHeight = (LONG)h;
        bh->biPlanes = 1; bh->biBitCount = 32; bh->biSizeImage = w * h * 4;
        return 1;
    }
    int rows = 0;
    for (UINT r = start; r < h && r - start < lines; r++, rows++) {
        uint8_t *out = (uint8_t *)bits + (size_t)(r - start) * w * 4;
        for (UINT x = 0; x < w; x++) {
            uint32_t c = 0;
            gp_px(hbm, (int)x, (int)(h - 1 - r), &c);
            out[4 * x] = c & 0xFF; out[4 * x + 1] = (c >> 8) & 0xFF;
            out[4 * x + 2] = (c >> 16) & 0xFF; out[4 * x + 3] = c >> 24;
        }
    }
    return rows;
}

/* ---- kernel32 ---- */
EXPORT void RtlMoveMemory(void *dst, const void *src, int len) { if (len > 0) memmove(dst, src, (size_t)len); }
EXPORT uint32_t GlobalSize(void *h) { return h ? (uint32_t)malloc_usable_size(h) : 0; }
EXPORT uint32_t SetThreadExecutionState(uint32_t flags) {
    ensure();
    uint32_t prev = exec_state;
    if (flags & 0x80000000u) exec_state = flags;
    return prev;
}
EXPORT void *LocalFree(void *p) { free(p); return NULL; }

/* ---- psapi ---- */
EXPORT BOOL EmptyWorkingSet(void *hProcess) { (void)hProcess; ensure(); emptyws++; return 1; }

/* ---- powrprof ---- */
static const GUID scheme_guid = { 0x381b4222, 0xf694, 0x41f0, { 0x96, 0x85, 0xff, 0x5b, 0xb2, 0x60, 0xdf, 0x2e } };
EXPORT DWORD PowerGetActiveScheme(void *root, GUID **scheme) {
    (void)root;
    if (!scheme) return 87;
    *scheme = malloc(sizeof(GUID));
    **scheme = scheme_guid;
    return 0;
}
EXPORT DWORD PowerSetActiveScheme(void *root, const GUID *scheme) { (void)root; (void)scheme; return 0; }

static Pow *pow_find(const GUID *s, const GUID *g, const GUID *k, int create) {
    GUID key[3] = { { 0 } };
    if (s) key[0] = *s;
    if (g) key[1] = *g;
    if (k) key[2] = *k;
    for (int i = 0; i < npow; i++) if (!memcmp(pow_[i].k, key, sizeof key)) return &pow_[i];
    if (!create || npow >= MAXPOW) return NULL;
    Pow *p = &pow_[npow++];
    memset(p, 0, sizeof *p); memcpy(p->k, key, sizeof key);
    return p;
}
static DWORD pow_read(int dc, const GUID *s, const GUID *g, const GUID *k, DWORD *v) {
    ensure();
    if (!v) return 87;
    Pow *p = pow_find(s, g, k, 0);
    *v = p && p->has[dc] ? p->v[dc] : 1;
    return 0;
}
static DWORD pow_write(int dc, const GUID *s, const GUID *g, const GUID *k, DWORD v) {
    ensure();
    Pow *p = pow_find(s, g, k, 1);
    if (!p) return 8;
    p->v[dc] = v; p->has[dc] = 1;
    return 0;
}
EXPORT DWORD PowerReadACValueIndex(void *r, const GUID *s, const GUID *g, const GUID *k, DWORD *v) { (void)r; return pow_read(0, s, g, k, v); }
EXPORT DWORD PowerReadDCValueIndex(void *r, const GUID *s, const GUID *g, const GUID *k, DWORD *v) { (void)r; return pow_read(1, s, g, k, v); }
EXPORT DWORD PowerWriteACValueIndex(void *r, const GUID *s, const GUID *g, const GUID *k, DWORD v) { (void)r; return pow_write(0, s, g, k, v); }
EXPORT DWORD PowerWriteDCValueIndex(void *r, const GUID *s, const GUID *g, const GUID *k, DWORD v) { (void)r; return pow_write(1, s, g, k, v); }

/* ---- dxva2 (DDC/CI) ---- */
static Adapter *hmon_adapter(void *hmon) {
    uintptr_t v = (uintptr_t)hmon;
    return v >= HMON_BASE && v < HMON_BASE + (uintptr_t)nad ? &ad[v - HMON_BASE] : NULL;
}
static Ddc *phys(void *h) {
    uintptr_t v = (uintptr_t)h;
    if (v < PHYS_BASE) return NULL;
    v -= PHYS_BASE;
    uintptr_t a = v >> 8, d = v & 0xFF;
    return a < (uintptr_t)nad && d < (uintptr_t)ad[a].nddc ? &ad[a].ddc[d] : NULL;
}
EXPORT BOOL GetNumberOfPhysicalMonitorsFromHMONITOR(void *hmon, DWORD *n) {
    ensure();
    Adapter *a = hmon_adapter(hmon);
    if (!a || !n) return 0;
    *n = (DWORD)a->nddc;
    return 1;
}
EXPORT BOOL GetPhysicalMonitorsFromHMONITOR(void *hmon, DWORD count, PHYSICAL_MONITOR *arr) {
    ensure();
    Adapter *a = hmon_adapter(hmon);
    if (!a || !arr) return 0;
    for (DWORD i = 0; i < count && i < (DWORD)a->nddc; i++) {
        arr[i].hPhysicalMonitor = (void *)(uintptr_t)(PHYS_BASE + ((uintptr_t)(a - ad) << 8) + i);
        to16(arr[i].szPhysicalMonitorDescription, 128, a->ddc[i].desc);
    }
    return 1;
}
EXPORT BOOL DestroyPhysicalMonitors(DWORD n, PHYSICAL_MONITOR *arr) { (void)n; (void)arr; return 1; }
EXPORT BOOL DestroyPhysicalMonitor(void *h) { (void)h; return 1; }

EXPORT BOOL GetCapabilitiesStringLength(void *h, DWORD *len) {
    ensure();
    Ddc *d = phys(h);
    if (!d || !len) return 0;
    *len = (DWORD)strlen(d->caps) + 1;
    return 1;
}
EXPORT BOOL CapabilitiesRequestAndCapabilitiesReply(void *h, char *buf, DWORD len) {
    ensure();
    Ddc *d = phys(h);
    if (!d || !buf || len < strlen(d->caps) + 1) return 0;
    memcpy(buf, d->caps, strlen(d->caps) + 1);
    return 1;
}
EXPORT BOOL GetVCPFeatureAndVCPFeatureReply(void *h, uint8_t code, int *type, DWORD *cur, DWORD *max) {
    ensure();
    Ddc *d = phys(h);
    if (!d || !d->has[code]) return 0;
    if (type) *type = 1;
    if (cur) *cur = d->cur[code];
    if (max) *max = d->max[code];
    return 1;
}
EXPORT BOOL SetVCPFeature(void *h, uint8_t code, DWORD value) {
    ensure();
    Ddc *d = phys(h);
    if (!d || !d->has[code]) return 0;
    if (code == 0x04) { for (int c = 0; c < 256; c++) if (c != 0x04) d->cur[c] = d->init[c]; }
    else d->cur[code] = value;
    return 1;
}
