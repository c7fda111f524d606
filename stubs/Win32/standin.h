/*
 * Shared helpers of the native Win32 stand-ins (user32.dll, advapi32.dll, Shcore.dll)
 * that let the Quavimex app's P/Invoke calls run on Linux.
 * See /work/notes/standin-contract.md: the STATE directory, its files, and logging.
 * Everything here is hidden (built with -fvisibility=hidden); only STANDIN_EXPORT
 * functions leave the shared objects.
 */
#ifndef QUAVIMEX_STANDIN_H
#define QUAVIMEX_STANDIN_H

#include <stddef.h>
#include <stdint.h>
#include <errno.h>

#define STANDIN_EXPORT __attribute__((visibility("default")))

/* Win32 BOOL and the last-error codes the stand-ins report (.NET's SetLastError reads errno on Linux). */
typedef int32_t BOOL;
#define TRUE 1
#define FALSE 0
#define ERROR_INVALID_FUNCTION           1
#define ERROR_NOT_SUPPORTED             50
#define ERROR_INVALID_PARAMETER         87
#define ERROR_INVALID_FLAGS           1004
#define ERROR_NOT_FOUND               1168
#define ERROR_NO_SUCH_LOGON_SESSION   1312
#define ERROR_INVALID_WINDOW_HANDLE   1400
#define ERROR_HOTKEY_ALREADY_REGISTERED 1409
#define ERROR_HOTKEY_NOT_REGISTERED   1419

/* Sets the calling thread's last error (errno) and returns `result`. */
static inline int standin_fail(int error, int result) { errno = error; return result; }

/* STATE = $QUAVIMEX_STANDIN_DIR if set and non-empty, else $HOME/.quavimex-standin.
 * Created on demand (mode 0700). Returns 0, or -1 (errno set) when it cannot be made. */
int standin_state_dir(char *buf, size_t size);
/* The STATE path only, without creating it. Returns 0 or -1. */
int standin_state_dir_path(char *buf, size_t size);
/* STATE/<name>; creates STATE. Returns 0 or -1. */
int standin_state_path(char *buf, size_t size, const char *name);

/* Reads a whole file into a malloc'd NUL-terminated buffer (*len excludes the NUL).
 * Returns 0, or -1 with errno (ENOENT when it does not exist). */
int standin_read_file(const char *path, char **data, size_t *len);
/* Replaces a file atomically (temporary file in the same directory + rename), mode 0600. */
int standin_write_file_atomic(const char *path, const void *data, size_t len);
/* Overwrites a file in place (truncate + write), creating it with mode 0644 if needed. */
int standin_write_file_in_place(const char *path, const void *data, size_t len);

/* Appends "yyyy-MM-dd HH:mm:ss.fff\tLEVEL\tStandIn\tmessage" to the app's log
 * (<LocalApplicationData>/Quavimex/Logs/quavimex.log, the format of AppLogger.FormatLine)
 * and writes the same line to stderr. Preserves errno. */
void standin_log(const char *level, const char *fmt, ...) __attribute__((format(printf, 2, 3)));

/* UTF-8 <-> UTF-16LE (uint16_t units). Invalid input becomes U+FFFD.
 * Both return a malloc'd, NUL-terminated string and its length in units/bytes (without NUL), or NULL. */
uint16_t *standin_utf8_to_utf16(const char *s, size_t n, size_t *out_units);
char *standin_utf16_to_utf8(const uint16_t *s, size_t *out_bytes);
size_t standin_utf16_length(const uint16_t *s);

/* Base64 (RFC 4648, with padding). Both return malloc'd buffers, or NULL. */
char *standin_base64_encode(const unsigned char *data, size_t len);
unsigned char *standin_base64_decode(const char *text, size_t text_len, size_t *out_len);

#endif
