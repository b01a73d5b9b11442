/*
 * Stand-in for advapi32's LogonUserW, which Elevation (001_BrinoRen/src/Unattended/Elevation.cs) calls to
 * check the credentials of "restart as administrator". Built with the other files here into libwinstub.so
 * (-lcrypt). Windows' account check is a sign-in service; here the name and password are checked against
 * this computer's local accounts (getspnam, so only root can read them, and crypt); a domain other than
 * "." or none is unknown. A logon gives a token handle that CloseHandle (unattended.c) accepts; a refused
 * one sets the last error as Windows does, ERROR_LOGON_FAILURE (1326) for an unknown user or a wrong
 * password, in errno, where Mono reads it for SetLastError.
 */
#include <crypt.h>
#include <errno.h>
#include <shadow.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define WEAK __attribute__((weak))

enum { ERROR_LOGON_FAILURE = 1326 };
static int logon_token;

/* A UTF-16 string from Mono as UTF-8 (malloc'd; NULL when out of memory). */
static char *utf8(const uint16_t *text)
{
    size_t n = 0;
    while (text[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

WEAK int LogonUserW(const uint16_t *user, const uint16_t *domain, const uint16_t *password,
                    uint32_t logon_type, uint32_t provider, void **token)
{
    (void)logon_type; (void)provider;
    int ok = 0;
    if (token) *token = 0;
    if (user && password && token && (!domain || (domain[0] == '.' && !domain[1]))) {
        char *name = utf8(user), *secret = utf8(password);
        struct spwd *account = name && secret ? getspnam(name) : NULL;
        const char *hash = account ? crypt(secret, account->sp_pwdp) : NULL;
        ok = hash && strcmp(hash, account->sp_pwdp) == 0;
        free(name);
        free(secret);
    }
    if (!ok) {
        errno = ERROR_LOGON_FAILURE;
        return 0;
    }
    *token = &logon_token;
    return 1;
}
