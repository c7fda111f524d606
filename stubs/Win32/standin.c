/*
 * Shared helpers of the native Win32 stand-ins (user32.dll, advapi32.dll, Shcore.dll):
 * the STATE directory and its files, the app log, UTF-8/UTF-16 and Base64 conversions.
 * Compiled into each stand-in library; nothing here is exported.
 */
#define _GNU_SOURCE
#include "standin.h"

#include <fcntl.h>
#include <pwd.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <time.h>
#include <unistd.h>

static const char *home_directory(void)
{
    const char *home = getenv("HOME");
    if (home && *home)
        return home;
    struct passwd *pw = getpwuid(getuid());
    return (pw && pw->pw_dir) ? pw->pw_dir : "/tmp";
}

/* mkdir -p; components that do not exist are created with `mode`. */
static int make_directories(const char *path, mode_t mode)
{
    char tmp[4096];
    size_t n = strlen(path);
    if (n == 0 || n >= sizeof tmp) {
        errno = ENAMETOOLONG;
        return -1;
    }
    memcpy(tmp, path, n + 1);
    for (char *p = tmp + 1; *p; p++) {
        if (*p != '/')
            continue;
        *p = '\0';
        if (mkdir(tmp, mode) != 0 && errno != EEXIST)
            return -1;
        *p = '/';
    }
    if (mkdir(tmp, mode) != 0 && errno != EEXIST)
        return -1;
    struct stat st;
    if (stat(tmp, &st) != 0)
        return -1;
    if (!S_ISDIR(st.st_mode)) {
        errno = ENOTDIR;
        return -1;
    }
    return 0;
}

int standin_state_dir_path(char *buf, size_t size)
{
    const char *dir = getenv("QUAVIMEX_STANDIN_DIR");
    int n;
    if (dir && *dir)
        n = snprintf(buf, size, "%s", dir);
    else
        n = snprintf(buf, size, "%s/.quavimex-standin", home_directory());
    if (n < 0 || (size_t)n >= size) {
        errno = ENAMETOOLONG;
        return -1;
    }
    while (n > 1 && buf[n - 1] == '/')
        buf[--n] = '\0';
    return 0;
}

int standin_state_dir(char *buf, size_t size)
{
    if (standin_state_dir_path(buf, size) != 0)
        return -1;
    return make_directories(buf, 0700);
}

int standin_state_path(char *buf, size_t size, const char *name)
{
    char dir[4096];
    if (standin_state_dir(dir, sizeof dir) != 0)
        return -1;
    int n = snprintf(buf, size, "%s/%s", dir, name);
    if (n < 0 || (size_t)n >= size) {
        errno = ENAMETOOLONG;
        return -1;
    }
    return 0;
}

int standin_read_file(const char *path, char **data, size_t *len)
{
    *data = NULL;
    *len = 0;
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    if (fd < 0)
        return -1;
    size_t cap = 4096, used = 0;
    char *buf = malloc(cap);
    if (!buf) {
        close(fd);
        errno = ENOMEM;
        return -1;
    }
    for (;;) {
        if (cap - used < 2) {
            char *bigger = realloc(buf, cap * 2);
            if (!bigger) {
                free(buf);
                close(fd);
                errno = ENOMEM;
                return -1;
            }
            buf = bigger;
            cap *= 2;
        }
        ssize_t r = read(fd, buf + used, cap - used - 1);
        if (r < 0) {
            if (errno == EINTR)
                continue;
            int saved = errno;
            free(buf);
            close(fd);
            errno = saved;
            return -1;
        }
        if (r == 0)
            break;
        used += (size_t)r;
    }
    close(fd);
    buf[used] = '\0';
    *data = buf;
    *len = used;
    return 0;
}

static int write_all(int fd, const void *data, size_t len)
{
    const char *p = data;
    while (len > 0) {
        ssize_t w = write(fd, p, len);
        if (w < 0) {
            if (errno == EINTR)
                continue;
            return -1;
        }
        p += w;
        len -= (size_t)w;
    }
    return 0;
}

int standin_write_file_atomic(const char *path, const void *data, size_t len)
{
    char tmp[4200];
    const char *slash = strrchr(path, '/');
    int dir_len = slash ? (int)(slash - path) : 0;
    const char *base = slash ? slash + 1 : path;
    int n = snprintf(tmp, sizeof tmp, "%.*s%s.%s.%d.tmp", dir_len, path, slash ? "/" : "", base, (int)getpid());
    if (n < 0 || (size_t)n >= sizeof tmp) {
        errno = ENAMETOOLONG;
        return -1;
    }
    int fd = open(tmp, O_WRONLY | O_CREAT | O_TRUNC | O_CLOEXEC, 0600);
    if (fd < 0)
        return -1;
    if (write_all(fd, data, len) != 0 || close(fd) != 0) {
        int saved = errno;
        unlink(tmp);
        errno = saved;
        return -1;
    }
    if (rename(tmp, path) != 0) {
        int saved = errno;
        unlink(tmp);
        errno = saved;
        return -1;
    }
    return 0;
}

int standin_write_file_in_place(const char *path, const void *data, size_t len)
{
    int fd = open(path, O_WRONLY | O_CREAT | O_TRUNC | O_CLOEXEC, 0644);
    if (fd < 0)
        return -1;
    if (write_all(fd, data, len) != 0) {
        int saved = errno;
        close(fd);
        errno = saved;
        return -1;
    }
    return close(fd);
}

void standin_log(const char *level, const char *fmt, ...)
{
    int saved_errno = errno;
    char message[1024];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(message, sizeof message, fmt, ap);
    va_end(ap);
    for (char *p = message; *p; p++)
        if (*p == '\t' || *p == '\n' || *p == '\r')
            *p = ' ';

    struct timeval tv;
    gettimeofday(&tv, NULL);
    struct tm tm;
    localtime_r(&tv.tv_sec, &tm);
    char line[1200];
    int n = snprintf(line, sizeof line, "%04d-%02d-%02d %02d:%02d:%02d.%03d\t%s\tStandIn\t%s\n",
                     tm.tm_year + 1900, tm.tm_mon + 1, tm.tm_mday, tm.tm_hour, tm.tm_min, tm.tm_sec,
                     (int)(tv.tv_usec / 1000), level, message);
    if (n < 0)
        goto out;
    if ((size_t)n >= sizeof line)
        n = (int)sizeof line - 1;
    (void)!write(STDERR_FILENO, line, (size_t)n);

    /* <LocalApplicationData>/Quavimex/Logs: .NET uses $XDG_DATA_HOME when it is an absolute path, else ~/.local/share. */
    char dir[4096];
    const char *xdg = getenv("XDG_DATA_HOME");
    int d = (xdg && xdg[0] == '/')
        ? snprintf(dir, sizeof dir, "%s/Quavimex/Logs", xdg)
        : snprintf(dir, sizeof dir, "%s/.local/share/Quavimex/Logs", home_directory());
    if (d < 0 || (size_t)d >= sizeof dir - 16 || make_directories(dir, 0755) != 0)
        goto out;
    strcat(dir, "/quavimex.log");
    int fd = open(dir, O_WRONLY | O_CREAT | O_APPEND | O_CLOEXEC, 0644);
    if (fd >= 0) {
        (void)!write(fd, line, (size_t)n);
        close(fd);
    }
out:
    errno = saved_errno;
}

/* ---- UTF-8 / UTF-16 ---- */

/* Decodes one code point from s[0..n); returns its byte length (>= 1) and the code point (U+FFFD if invalid). */
static size_t utf8_decode(const unsigned char *s, size_t n, uint32_t *cp)
{
    unsigned char c = s[0];
    size_t len;
    uint32_t v, min;
    if (c < 0x80) {
        *cp = c;
        return 1;
    } else if ((c & 0xE0) == 0xC0) {
        len = 2; v = c & 0x1F; min = 0x80;
    } else if ((c & 0xF0) == 0xE0) {
        len = 3; v = c & 0x0F; min = 0x800;
    } else if ((c & 0xF8) == 0xF0) {
        len = 4; v = c & 0x07; min = 0x10000;
    } else {
        *cp = 0xFFFD;
        return 1;
    }
    if (len > n) {
        *cp = 0xFFFD;
        return 1;
    }
    for (size_t i = 1; i < len; i++) {
        if ((s[i] & 0xC0) != 0x80) {
            *cp = 0xFFFD;
            return 1;
        }
        v = (v << 6) | (s[i] & 0x3F);
    }
    if (v < min || v > 0x10FFFF || (v >= 0xD800 && v <= 0xDFFF)) {
        *cp = 0xFFFD;
        return len;
    }
    *cp = v;
    return len;
}

uint16_t *standin_utf8_to_utf16(const char *s, size_t n, size_t *out_units)
{
    uint16_t *out = malloc((n + 1) * sizeof(uint16_t)); /* UTF-16 never needs more units than UTF-8 bytes */
    if (!out)
        return NULL;
    size_t u = 0;
    const unsigned char *p = (const unsigned char *)s;
    for (size_t i = 0; i < n;) {
        uint32_t cp;
        i += utf8_decode(p + i, n - i, &cp);
        if (cp >= 0x10000) {
            cp -= 0x10000;
            out[u++] = (uint16_t)(0xD800 | (cp >> 10));
            out[u++] = (uint16_t)(0xDC00 | (cp & 0x3FF));
        } else {
            out[u++] = (uint16_t)cp;
        }
    }
    out[u] = 0;
    if (out_units)
        *out_units = u;
    return out;
}

size_t standin_utf16_length(const uint16_t *s)
{
    size_t n = 0;
    while (s[n])
        n++;
    return n;
}

char *standin_utf16_to_utf8(const uint16_t *s, size_t *out_bytes)
{
    size_t n = standin_utf16_length(s);
    char *out = malloc(n * 3 + 1);
    if (!out)
        return NULL;
    size_t b = 0;
    for (size_t i = 0; i < n; i++) {
        uint32_t cp = s[i];
        if (cp >= 0xD800 && cp <= 0xDBFF && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] <= 0xDFFF) {
            cp = 0x10000 + ((cp - 0xD800) << 10) + (s[i + 1] - 0xDC00);
            i++;
        } else if (cp >= 0xD800 && cp <= 0xDFFF) {
            cp = 0xFFFD;
        }
        if (cp < 0x80) {
            out[b++] = (char)cp;
        } else if (cp < 0x800) {
            out[b++] = (char)(0xC0 | (cp >> 6));
            out[b++] = (char)(0x80 | (cp & 0x3F));
        } else if (cp < 0x10000) {
            out[b++] = (char)(0xE0 | (cp >> 12));
            out[b++] = (char)(0x80 | ((cp >> 6) & 0x3F));
            out[b++] = (char)(0x80 | (cp & 0x3F));
        } else {
            out[b++] = (char)(0xF0 | (cp >> 18));
            out[b++] = (char)(0x80 | ((cp >> 12) & 0x3F));
            out[b++] = (char)(0x80 | ((cp >> 6) & 0x3F));
            out[b++] = (char)(0x80 | (cp & 0x3F));
        }
    }
    out[b] = '\0';
    if (out_bytes)
        *out_bytes = b;
    return out;
}

/* ---- Base64 ---- */

static const char b64_alphabet[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

char *standin_base64_encode(const unsigned char *data, size_t len)
{
    char *out = malloc((len + 2) / 3 * 4 + 1);
    if (!out)
        return NULL;
    size_t o = 0, i = 0;
    for (; i + 2 < len; i += 3) {
        uint32_t v = ((uint32_t)data[i] << 16) | ((uint32_t)data[i + 1] << 8) | data[i + 2];
        out[o++] = b64_alphabet[(v >> 18) & 63];
        out[o++] = b64_alphabet[(v >> 12) & 63];
        out[o++] = b64_alphabet[(v >> 6) & 63];
        out[o++] = b64_alphabet[v & 63];
    }
    if (i < len) {
        uint32_t v = (uint32_t)data[i] << 16;
        if (i + 1 < len)
            v |= (uint32_t)data[i + 1] << 8;
        out[o++] = b64_alphabet[(v >> 18) & 63];
        out[o++] = b64_alphabet[(v >> 12) & 63];
        out[o++] = (i + 1 < len) ? b64_alphabet[(v >> 6) & 63] : '=';
        out[o++] = '=';
    }
    out[o] = '\0';
    return out;
}

static int b64_value(char c)
{
    if (c >= 'A' && c <= 'Z') return c - 'A';
    if (c >= 'a' && c <= 'z') return c - 'a' + 26;
    if (c >= '0' && c <= '9') return c - '0' + 52;
    if (c == '+') return 62;
    if (c == '/') return 63;
    return -1;
}

unsigned char *standin_base64_decode(const char *text, size_t text_len, size_t *out_len)
{
    unsigned char *out = malloc(text_len / 4 * 3 + 3);
    if (!out)
        return NULL;
    size_t o = 0;
    uint32_t acc = 0;
    int bits = 0;
    for (size_t i = 0; i < text_len; i++) {
        char c = text[i];
        if (c == '=' || c == '\r' || c == ' ')
            continue;
        int v = b64_value(c);
        if (v < 0) {
            free(out);
            return NULL;
        }
        acc = (acc << 6) | (uint32_t)v;
        bits += 6;
        if (bits >= 8) {
            bits -= 8;
            out[o++] = (unsigned char)((acc >> bits) & 0xFF);
        }
    }
    *out_len = o;
    return out;
}
