/*
 * Stand-in for the Windows advapi32.dll (Credential Manager), built as advapi32.dll.so:
 * CredWriteW-style CredWrite, CredRead, CredDelete and CredFree as the Quavimex app
 * P/Invokes them (CharSet.Unicode, so every string is UTF-16; on Linux the runtime binds
 * these exact names). Generic credentials live in STATE/credentials.txt, one per line:
 * "<TargetName>\t<UserName>\t<base64 of CredentialBlob bytes>" (UTF-8), so a sign-in
 * survives a restart (contract: /work/notes/standin-contract.md).
 * Target names compare case-insensitively (ASCII letters), as Credential Manager does.
 * Failures set the Win32 last error in errno (what .NET's SetLastError reads on Linux):
 * ERROR_NOT_FOUND (1168) for a missing credential.
 */
#define _GNU_SOURCE
#include "standin.h"

#include <fcntl.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <unistd.h>

#define CRED_TYPE_GENERIC               1u
#define CRED_PERSIST_SESSION            1u
#define CRED_PERSIST_LOCAL_MACHINE      2u
#define CRED_PERSIST_ENTERPRISE         3u
#define CRED_PRESERVE_CREDENTIAL_BLOB   0x1u
#define CRED_MAX_CREDENTIAL_BLOB_SIZE   (5u * 512u)

typedef struct {
    uint32_t dwLowDateTime;
    uint32_t dwHighDateTime;
} FILETIME;

/* CREDENTIALW, matching CredentialService.CREDENTIAL (LayoutKind.Sequential, CharSet.Unicode). */
typedef struct {
    uint32_t Flags;
    uint32_t Type;
    uint16_t *TargetName;
    uint16_t *Comment;
    FILETIME LastWritten;
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist;
    uint32_t AttributeCount;
    void *Attributes;
    uint16_t *TargetAlias;
    uint16_t *UserName;
} CREDENTIALW;

#if UINTPTR_MAX == 0xFFFFFFFFFFFFFFFFu
_Static_assert(offsetof(CREDENTIALW, TargetName) == 8, "CREDENTIALW layout");
_Static_assert(offsetof(CREDENTIALW, LastWritten) == 24, "CREDENTIALW layout");
_Static_assert(offsetof(CREDENTIALW, CredentialBlobSize) == 32, "CREDENTIALW layout");
_Static_assert(offsetof(CREDENTIALW, CredentialBlob) == 40, "CREDENTIALW layout");
_Static_assert(offsetof(CREDENTIALW, Persist) == 48, "CREDENTIALW layout");
_Static_assert(offsetof(CREDENTIALW, Attributes) == 56, "CREDENTIALW layout");
_Static_assert(offsetof(CREDENTIALW, UserName) == 72, "CREDENTIALW layout");
_Static_assert(sizeof(CREDENTIALW) == 80, "CREDENTIALW layout");
#endif

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;

/* ---- the credentials file ---- */

typedef struct {
    char *data;      /* the whole file, lines split in place */
    char **lines;    /* every non-empty line */
    size_t count;
    struct stat st;  /* valid when exists */
    int exists;
} store_t;

static void store_free(store_t *s)
{
    free(s->data);
    free(s->lines);
    memset(s, 0, sizeof *s);
}

/* Loads STATE/credentials.txt (a missing file is an empty store). 0, or -1 with errno. */
static int store_load(store_t *s, char *path, size_t path_size)
{
    memset(s, 0, sizeof *s);
    if (standin_state_path(path, path_size, "credentials.txt") != 0)
        return -1;
    size_t len;
    if (standin_read_file(path, &s->data, &len) != 0) {
        if (errno == ENOENT)
            return 0;
        return -1;
    }
    s->exists = stat(path, &s->st) == 0;
    size_t cap = 8;
    s->lines = malloc(cap * sizeof *s->lines);
    if (!s->lines) {
        store_free(s);
        errno = ENOMEM;
        return -1;
    }
    for (char *p = s->data; *p;) {
        char *nl = strchr(p, '\n');
        if (nl)
            *nl = '\0';
        size_t n = strlen(p);
        if (n > 0 && p[n - 1] == '\r')
            p[n - 1] = '\0';
        if (*p) {
            if (s->count == cap) {
                char **bigger = realloc(s->lines, cap * 2 * sizeof *bigger);
                if (!bigger) {
                    store_free(s);
                    errno = ENOMEM;
                    return -1;
                }
                s->lines = bigger;
                cap *= 2;
            }
            s->lines[s->count++] = p;
        }
        if (!nl)
            break;
        p = nl + 1;
    }
    return 0;
}

/* Splits a line "<target>\t<user>\t<base64>" (in a copy); returns 0 when it has that shape. */
static int parse_line(const char *line, char **target, char **user, char **b64)
{
    char *copy = strdup(line);
    if (!copy)
        return -1;
    char *t1 = strchr(copy, '\t');
    char *t2 = t1 ? strchr(t1 + 1, '\t') : NULL;
    if (!t1 || !t2 || strchr(t2 + 1, '\t') || t1 == copy) {
        free(copy);
        return -1;
    }
    *t1 = '\0';
    *t2 = '\0';
    *target = copy; /* one allocation; free(*target) frees all three */
    *user = t1 + 1;
    *b64 = t2 + 1;
    return 0;
}

/* Index of the line holding `target`, or -1. */
static long store_find(const store_t *s, const char *target)
{
    size_t tlen = strlen(target);
    for (size_t i = 0; i < s->count; i++) {
        const char *tab = strchr(s->lines[i], '\t');
        if (tab && (size_t)(tab - s->lines[i]) == tlen && strncasecmp(s->lines[i], target, tlen) == 0)
            return (long)i;
    }
    return -1;
}

/* Writes the store back, with line `skip` replaced by `replacement` (NULL = dropped) and
 * `append` added at the end (NULL = nothing). */
static int store_save(const store_t *s, const char *path, long skip, const char *replacement, const char *append)
{
    size_t total = 1 + (replacement ? strlen(replacement) + 1 : 0) + (append ? strlen(append) + 1 : 0);
    for (size_t i = 0; i < s->count; i++)
        total += strlen(s->lines[i]) + 1;
    char *buf = malloc(total);
    if (!buf) {
        errno = ENOMEM;
        return -1;
    }
    size_t used = 0;
    for (size_t i = 0; i < s->count; i++) {
        const char *line = (long)i == skip ? replacement : s->lines[i];
        if (!line)
            continue;
        size_t n = strlen(line);
        memcpy(buf + used, line, n);
        used += n;
        buf[used++] = '\n';
    }
    if (append) {
        size_t n = strlen(append);
        memcpy(buf + used, append, n);
        used += n;
        buf[used++] = '\n';
    }
    int r = standin_write_file_atomic(path, buf, used);
    free(buf);
    return r;
}

/* Exclusive lock against other processes changing the store: flock on the STATE directory. */
static int lock_state_dir(void)
{
    char dir[4096];
    if (standin_state_dir(dir, sizeof dir) != 0)
        return -1;
    int fd = open(dir, O_RDONLY | O_DIRECTORY | O_CLOEXEC);
    if (fd < 0)
        return -1;
    while (flock(fd, LOCK_EX) != 0) {
        if (errno != EINTR) {
            close(fd);
            return -1;
        }
    }
    return fd;
}

static void unlock_state_dir(int fd)
{
    if (fd >= 0)
        close(fd); /* releases the flock */
}

static int has_separator(const char *s)
{
    return strpbrk(s, "\t\r\n") != NULL;
}

/* ---- exports ---- */

/* [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
 * bool CredWrite(ref CREDENTIAL credential, [In] int flags) */
STANDIN_EXPORT BOOL CredWrite(const CREDENTIALW *Credential, uint32_t Flags)
{
    if (!Credential || !Credential->TargetName || !Credential->TargetName[0])
        return standin_fail(ERROR_INVALID_PARAMETER, FALSE);
    if (Flags & ~CRED_PRESERVE_CREDENTIAL_BLOB)
        return standin_fail(ERROR_INVALID_FLAGS, FALSE);
    if (Credential->Type != CRED_TYPE_GENERIC)
        return standin_fail(ERROR_NOT_SUPPORTED, FALSE); /* only generic credentials are kept */
    if (Credential->Persist < CRED_PERSIST_SESSION || Credential->Persist > CRED_PERSIST_ENTERPRISE)
        return standin_fail(ERROR_INVALID_PARAMETER, FALSE);
    if (Credential->CredentialBlobSize > CRED_MAX_CREDENTIAL_BLOB_SIZE ||
        (Credential->CredentialBlobSize > 0 && !Credential->CredentialBlob))
        return standin_fail(ERROR_INVALID_PARAMETER, FALSE);

    char *target = standin_utf16_to_utf8(Credential->TargetName, NULL);
    char *user = Credential->UserName ? standin_utf16_to_utf8(Credential->UserName, NULL) : strdup("");
    char *b64 = NULL, *line = NULL;
    BOOL result = FALSE;
    int error = ERROR_INVALID_PARAMETER;
    if (!target || !user)
        goto done;
    if (has_separator(target) || has_separator(user))
        goto done; /* cannot be stored in the line format */

    pthread_mutex_lock(&g_lock);
    int lock = lock_state_dir();
    store_t store;
    char path[4200];
    if (lock < 0 || store_load(&store, path, sizeof path) != 0) {
        standin_log("WARN", "CredWrite: cannot open the credential store: %s", strerror(errno));
        error = ERROR_NO_SUCH_LOGON_SESSION;
    } else {
        long at = store_find(&store, target);
        if ((Flags & CRED_PRESERVE_CREDENTIAL_BLOB) && at >= 0) {
            char *t, *u, *b;
            if (parse_line(store.lines[at], &t, &u, &b) == 0) {
                b64 = strdup(b);
                free(t);
            }
        } else {
            b64 = standin_base64_encode(Credential->CredentialBlob, Credential->CredentialBlobSize);
        }
        size_t n = strlen(target) + strlen(user) + (b64 ? strlen(b64) : 0) + 3;
        line = malloc(n);
        if (line) {
            snprintf(line, n, "%s\t%s\t%s", target, user, b64 ? b64 : "");
            if (store_save(&store, path, at, line, at >= 0 ? NULL : line) == 0) {
                result = TRUE;
            } else {
                standin_log("WARN", "CredWrite: cannot write %s: %s", path, strerror(errno));
                error = ERROR_NO_SUCH_LOGON_SESSION;
            }
        }
        store_free(&store);
    }
    unlock_state_dir(lock);
    pthread_mutex_unlock(&g_lock);

done:
    free(target);
    free(user);
    free(b64);
    free(line);
    if (!result)
        return standin_fail(error, FALSE);
    errno = 0;
    return TRUE;
}

/* [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
 * bool CredRead(string targetName, CredentialType type, int reservedFlag, out nint credential)
 * On success *Credential is one allocation (CREDENTIALW, then its strings, then the blob) for CredFree. */
STANDIN_EXPORT BOOL CredRead(const uint16_t *TargetName, uint32_t Type, uint32_t Flags, CREDENTIALW **Credential)
{
    if (Credential)
        *Credential = NULL;
    if (!TargetName || !TargetName[0] || !Credential)
        return standin_fail(ERROR_INVALID_PARAMETER, FALSE);
    if (Flags != 0)
        return standin_fail(ERROR_INVALID_FLAGS, FALSE);
    if (Type != CRED_TYPE_GENERIC)
        return standin_fail(ERROR_NOT_FOUND, FALSE); /* only generic credentials exist here */

    char *target = standin_utf16_to_utf8(TargetName, NULL);
    if (!target)
        return standin_fail(ERROR_NOT_FOUND, FALSE);

    int error = ERROR_NOT_FOUND;
    store_t store;
    char path[4200];
    pthread_mutex_lock(&g_lock);
    int loaded = store_load(&store, path, sizeof path);
    pthread_mutex_unlock(&g_lock);
    if (loaded != 0) {
        standin_log("WARN", "CredRead: cannot open the credential store: %s", strerror(errno));
        free(target);
        return standin_fail(ERROR_NO_SUCH_LOGON_SESSION, FALSE);
    }

    long at = store_find(&store, target);
    char *t = NULL, *u = NULL, *b = NULL;
    if (at >= 0 && parse_line(store.lines[at], &t, &u, &b) == 0) {
        size_t blob_len = 0, tunits = 0, uunits = 0;
        unsigned char *blob = standin_base64_decode(b, strlen(b), &blob_len);
        uint16_t *wt = standin_utf8_to_utf16(t, strlen(t), &tunits);
        uint16_t *wu = *u ? standin_utf8_to_utf16(u, strlen(u), &uunits) : NULL;
        if (!blob || !wt || (*u && !wu)) {
            standin_log("WARN", "CredRead: malformed entry for %s in %s", t, path);
        } else {
            size_t size = sizeof(CREDENTIALW) + (tunits + 1) * 2 + (wu ? (uunits + 1) * 2 : 0) + blob_len;
            CREDENTIALW *c = calloc(1, size);
            if (c) {
                char *p = (char *)(c + 1);
                c->Flags = 0;
                c->Type = CRED_TYPE_GENERIC;
                c->TargetName = (uint16_t *)p;
                memcpy(p, wt, (tunits + 1) * 2);
                p += (tunits + 1) * 2;
                if (wu) {
                    c->UserName = (uint16_t *)p;
                    memcpy(p, wu, (uunits + 1) * 2);
                    p += (uunits + 1) * 2;
                }
                if (blob_len > 0) {
                    c->CredentialBlob = (uint8_t *)p;
                    memcpy(p, blob, blob_len);
                }
                c->CredentialBlobSize = (uint32_t)blob_len;
                c->Persist = CRED_PERSIST_LOCAL_MACHINE;
                if (store.exists) { /* LastWritten: when the store was last written */
                    uint64_t ft = ((uint64_t)store.st.st_mtim.tv_sec + 11644473600ull) * 10000000ull +
                                  (uint64_t)store.st.st_mtim.tv_nsec / 100u;
                    c->LastWritten.dwLowDateTime = (uint32_t)ft;
                    c->LastWritten.dwHighDateTime = (uint32_t)(ft >> 32);
                }
                *Credential = c;
                error = 0;
            }
        }
        free(blob);
        free(wt);
        free(wu);
        free(t);
    }
    store_free(&store);
    free(target);
    if (error)
        return standin_fail(error, FALSE);
    errno = 0;
    return TRUE;
}

/* [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
 * bool CredDelete(string targetName, CredentialType type, int flags) */
STANDIN_EXPORT BOOL CredDelete(const uint16_t *TargetName, uint32_t Type, uint32_t Flags)
{
    if (!TargetName || !TargetName[0])
        return standin_fail(ERROR_INVALID_PARAMETER, FALSE);
    if (Flags != 0)
        return standin_fail(ERROR_INVALID_FLAGS, FALSE);
    if (Type != CRED_TYPE_GENERIC)
        return standin_fail(ERROR_NOT_FOUND, FALSE);
    char *target = standin_utf16_to_utf8(TargetName, NULL);
    if (!target)
        return standin_fail(ERROR_NOT_FOUND, FALSE);

    int error = ERROR_NOT_FOUND;
    pthread_mutex_lock(&g_lock);
    int lock = lock_state_dir();
    store_t store;
    char path[4200];
    if (lock < 0 || store_load(&store, path, sizeof path) != 0) {
        standin_log("WARN", "CredDelete: cannot open the credential store: %s", strerror(errno));
        error = ERROR_NO_SUCH_LOGON_SESSION;
    } else {
        long at = store_find(&store, target);
        if (at >= 0) {
            if (store_save(&store, path, at, NULL, NULL) == 0) {
                error = 0;
            } else {
                standin_log("WARN", "CredDelete: cannot write %s: %s", path, strerror(errno));
                error = ERROR_NO_SUCH_LOGON_SESSION;
            }
        }
        store_free(&store);
    }
    unlock_state_dir(lock);
    pthread_mutex_unlock(&g_lock);
    free(target);
    if (error)
        return standin_fail(error, FALSE);
    errno = 0;
    return TRUE;
}

/* [DllImport("advapi32.dll", SetLastError = true)] void CredFree(nint credential) */
STANDIN_EXPORT void CredFree(void *Buffer)
{
    free(Buffer);
    errno = 0;
}
