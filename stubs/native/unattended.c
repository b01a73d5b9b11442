/*
 * Stand-in for the Windows functions UnattendedNative (001_BrinoRen/src/Unattended/UnattendedNative.cs)
 * calls in kernel32, wtsapi32, shell32, user32, advapi32 and sas. Built with winstub.c into
 * libwinstub.so; the program's .config maps those DLL names here under Mono. Each function does the
 * plainest thing its caller needs: one interactive session (id 1), no user tokens, no known folders.
 * The agent's maintenance calls answer as Windows answers SYSTEM: SendSAS, BlockInput and a reboot by
 * ExitWindowsEx (once the process token's shutdown privilege is enabled) succeed, each recorded as a
 * line in SendInput's input log (winstub.c); nothing is really restarted.
 * Symbols another stand-in file may also export are weak, so the two files link together.
 */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define WEAK __attribute__((weak))

FILE *open_input_log(void); /* winstub.c */

/* Appends one line to the input log; 0 when it cannot be opened. */
static int record(const char *format, ...)
{
    FILE *log = open_input_log();
    if (!log) return 0;
    va_list args;
    va_start(args, format);
    vfprintf(log, format, args);
    va_end(args);
    fclose(log);
    return 1;
}

/* kernel32: every process is in session 1, which is also the console session. */
WEAK int ProcessIdToSessionId(uint32_t process_id, uint32_t *session_id)
{
    (void)process_id;
    if (session_id) *session_id = 1;
    return 1;
}

WEAK uint32_t WTSGetActiveConsoleSessionId(void) { return 1; }

WEAK int CloseHandle(void *handle) { (void)handle; return 1; }

/* Windows' pseudo-handle for the current process. */
WEAK void *GetCurrentProcess(void) { return (void *)(intptr_t)-1; }

/* advapi32: the process's own token is SYSTEM's, which holds SeShutdownPrivilege (LUID 19) disabled
 * until AdjustTokenPrivileges enables it. */
typedef struct { uint32_t low; int32_t high; uint32_t attributes; } LUID_AND_ATTRIBUTES;
typedef struct { uint32_t count; LUID_AND_ATTRIBUTES privileges[]; } TOKEN_PRIVILEGES;

enum { SHUTDOWN_LUID = 19, SE_PRIVILEGE_ENABLED = 0x2 };
static int process_token, shutdown_enabled;

WEAK int OpenProcessToken(void *process, uint32_t access, void **token)
{
    (void)access;
    if (process != (void *)(intptr_t)-1 || !token) return 0;
    *token = &process_token;
    return 1;
}

WEAK int LookupPrivilegeValueW(const uint16_t *system, const uint16_t *name, int64_t *luid)
{
    static const char shutdown[] = "SeShutdownPrivilege";
    size_t i = 0;
    if (system || !name || !luid) return 0;
    while (shutdown[i] && name[i] == (uint16_t)shutdown[i]) i++;
    if (shutdown[i] || name[i]) return 0;
    *luid = SHUTDOWN_LUID;
    return 1;
}

WEAK int AdjustTokenPrivileges(void *token, int disable_all, const TOKEN_PRIVILEGES *state,
                               uint32_t length, void *previous, uint32_t *returned)
{
    (void)length; (void)previous; (void)returned;
    if (token != &process_token || (!disable_all && !state)) return 0;
    if (disable_all) shutdown_enabled = 0;
    else
        for (uint32_t i = 0; i < state->count; i++)
            if (state->privileges[i].low == SHUTDOWN_LUID && state->privileges[i].high == 0)
                shutdown_enabled = (state->privileges[i].attributes & SE_PRIVILEGE_ENABLED) != 0;
    return 1;
}

/* sas: Ctrl+Alt+Del is recorded. */
WEAK void SendSAS(int32_t as_user) { (void)as_user; record("SENDSAS\n"); }

/* wtsapi32: no user token can be had (that takes SYSTEM); session 1 is active (WTSActive = 0). */
WEAK int WTSQueryUserToken(uint32_t session_id, void **token)
{
    (void)session_id;
    if (token) *token = 0;
    return 0;
}

WEAK int WTSQuerySessionInformationW(void *server, uint32_t session_id, int info_class,
                                     void **buffer, uint32_t *bytes)
{
    (void)server;
    if (session_id != 1 || info_class != 8 /* WTSConnectState */ || !buffer) return 0;
    int32_t *state = malloc(sizeof(int32_t));
    if (!state) return 0;
    *state = 0; /* WTSActive */
    *buffer = state;
    if (bytes) *bytes = sizeof(int32_t);
    return 1;
}

WEAK void WTSFreeMemory(void *memory) { free(memory); }

/* shell32: E_FAIL, so callers take their own fallback paths. */
WEAK int32_t SHGetKnownFolderPath(const void *folder_id, uint32_t flags, void *token, void **path)
{
    (void)folder_id; (void)flags; (void)token;
    if (path) *path = 0;
    return (int32_t)0x80004005;
}

/* user32: nothing to allow on X11; report success. */
WEAK int AllowSetForegroundWindow(int32_t process_id) { (void)process_id; return 1; }

/* Blocking and unblocking the keyboard and mouse are recorded. */
WEAK int BlockInput(int32_t block) { return record("BlockInput %s\n", block ? "on" : "off"); }

/* Shutting down, rebooting or powering off (EWX_SHUTDOWN, EWX_REBOOT, EWX_POWEROFF) takes the enabled
 * shutdown privilege; the request is recorded, nothing is restarted. */
WEAK int ExitWindowsEx(uint32_t flags, uint32_t reason)
{
    if ((flags & 0xB) && !shutdown_enabled) return 0;
    return record("ExitWindowsEx%s flags=0x%X reason=0x%08X\n", (flags & 0x2) ? " reboot" : "", flags, reason);
}
