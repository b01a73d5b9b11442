/*
 * Stand-in for the Windows functions the program's own interop classes call in user32, mfplat and
 * d3d11 (NativeMethods, MediaFoundation, the Vortice stand-in). Built with the other
 * files here into libwinstub.so (gcc -shared -fPIC over every .c file in stubs/native); the dllmap in
 * 001_BrinoRen/BrinoRen.exe.config routes those DLL names here under Mono. Each function does the
 * plainest thing its caller needs:
 *  - SendInput records every injected event as one line in the file named by BRINOREN_INPUT_LOG
 *    (default $HOME/brinoren-input.log) and reports them all injected (unattended.c logs SendSAS,
 *    BlockInput and ExitWindowsEx there too);
 *  - MFStartup and D3D11CreateDevice fail, so the program takes its own fallbacks (tiles over GDI);
 *  - the window calls succeed without doing anything (there are no Win32 windows here).
 * Symbols another stand-in file may also export are weak, so the files link together.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define WEAK __attribute__((weak))

/* winuser.h layouts with Windows' type sizes (LONG and DWORD are 32-bit, ULONG_PTR is pointer-sized). */
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t dwExtraInfo; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t dwExtraInfo; } KEYBDINPUT;
typedef struct { uint32_t uMsg; uint16_t wParamL, wParamH; } HARDWAREINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; HARDWAREINPUT hi; } u; } INPUT;

enum { INPUT_MOUSE = 0, INPUT_KEYBOARD = 1 };

static const struct { uint32_t flag; const char *name; } mouse_flags[] = {
    { 0x0001, "move" }, { 0x0002, "left-down" }, { 0x0004, "left-up" }, { 0x0008, "right-down" },
    { 0x0010, "right-up" }, { 0x0020, "middle-down" }, { 0x0040, "middle-up" }, { 0x0800, "wheel" },
    { 0x4000, "virtualdesk" }, { 0x8000, "absolute" },
};

/* The file an environment variable names, else home_name in $HOME (none when home_name is NULL);
 * audio.c opens its files here too. */
FILE *open_named_file(const char *variable, const char *home_name, const char *mode)
{
    const char *path = getenv(variable);
    char fallback[4096];
    if (!path || !*path) {
        if (!home_name) return 0;
        const char *home = getenv("HOME");
        snprintf(fallback, sizeof fallback, "%s/%s", home && *home ? home : ".", home_name);
        path = fallback;
    }
    return fopen(path, mode);
}

/* The input log, opened for appending; unattended.c writes its calls there too. */
FILE *open_input_log(void) { return open_named_file("BRINOREN_INPUT_LOG", "brinoren-input.log", "a"); }

/* One line per event, e.g. "mouse move absolute virtualdesk dx=32768 dy=16384 data=0"
 * or "key vk=0x41 scan=0 down". Absolute coordinates are Windows' 0..65535 over the virtual desktop. */
WEAK uint32_t SendInput(uint32_t count, const INPUT *inputs, int32_t size)
{
    if (size != (int32_t)sizeof(INPUT) || (count > 0 && !inputs)) return 0;
    FILE *log = open_input_log();
    for (uint32_t i = 0; i < count && log; i++) {
        const INPUT *in = &inputs[i];
        if (in->type == INPUT_MOUSE) {
            fputs("mouse", log);
            for (size_t f = 0; f < sizeof mouse_flags / sizeof mouse_flags[0]; f++)
                if (in->u.mi.dwFlags & mouse_flags[f].flag) fprintf(log, " %s", mouse_flags[f].name);
            fprintf(log, " dx=%d dy=%d data=%d\n", in->u.mi.dx, in->u.mi.dy, (int32_t)in->u.mi.mouseData);
        } else if (in->type == INPUT_KEYBOARD) {
            fprintf(log, "key vk=0x%02X scan=%u %s%s\n", in->u.ki.wVk, in->u.ki.wScan,
                    (in->u.ki.dwFlags & 0x0002) ? "up" : "down", (in->u.ki.dwFlags & 0x0001) ? " extended" : "");
        } else {
            fprintf(log, "hardware msg=%u\n", in->u.hi.uMsg);
        }
    }
    if (log) fclose(log);
    return log ? count : 0;
}

/* user32 window calls: no Win32 windows exist here, so they succeed and change nothing. */
WEAK int32_t SetWindowDisplayAffinity(void *hwnd, uint32_t affinity) { (void)hwnd; (void)affinity; return 1; }

WEAK int32_t ShowWindow(void *hwnd, int32_t cmd) { (void)hwnd; (void)cmd; return 0; }

WEAK int32_t SetWindowPos(void *hwnd, void *after, int32_t x, int32_t y, int32_t cx, int32_t cy, uint32_t flags)
{
    (void)hwnd; (void)after; (void)x; (void)y; (void)cx; (void)cy; (void)flags;
    return 1;
}

/* No window is found under any point; callers fall back to the Desktop folder. */
WEAK void *WindowFromPoint(POINT point) { (void)point; return 0; }

WEAK void *GetAncestor(void *hwnd, uint32_t flags) { (void)flags; return hwnd; }

WEAK int32_t GetClassNameW(void *hwnd, uint16_t *name, int32_t max)
{
    (void)hwnd;
    if (name && max > 0) name[0] = 0;
    return 0;
}

/* mfplat: Media Foundation is not here (E_NOTIMPL); H.264 is then not offered. */
WEAK int32_t MFStartup(uint32_t version, uint32_t flags) { (void)version; (void)flags; return (int32_t)0x80004001; }

WEAK int32_t MFShutdown(void) { return 0; }

/* d3d11: no Direct3D device (DXGI_ERROR_UNSUPPORTED); screen capture uses GDI instead. */
WEAK int32_t D3D11CreateDevice(void *adapter, int32_t driver_type, void *software, uint32_t flags,
                               const int32_t *levels, uint32_t level_count, uint32_t sdk_version,
                               void **device, int32_t *level, void **context)
{
    (void)adapter; (void)driver_type; (void)software; (void)flags; (void)levels; (void)level_count; (void)sdk_version;
    if (device) *device = 0;
    if (level) *level = 0;
    if (context) *context = 0;
    return (int32_t)0x887A0004;
}
