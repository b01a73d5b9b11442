/*
 * Stand-in for the Windows functions UnattendedNative (001_BrinoRen/src/Unattended/UnattendedNative.cs)
 * calls in kernel32, wtsapi32, shell32 and user32. Built with winstub.c into libwinstub.so; the
 * program's .config maps those DLL names here under Mono. Each function does the plainest thing
 * its caller needs: one interactive session (id 1), no user tokens (no SYSTEM here), no known folders.
 * Symbols another stand-in file may also export are weak, so the two files link together.
 */
#include <stdint.h>
#include <stdlib.h>

#define WEAK __attribute__((weak))

/* kernel32: every process is in session 1, which is also the console session. */
WEAK int ProcessIdToSessionId(uint32_t process_id, uint32_t *session_id)
{
    (void)process_id;
    if (session_id) *session_id = 1;
    return 1;
}

WEAK uint32_t WTSGetActiveConsoleSessionId(void) { return 1; }

WEAK int CloseHandle(void *handle) { (void)handle; return 1; }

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
