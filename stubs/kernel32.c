/* Stand-in for the two kernel32.dll functions that Scan.cs (Native.IsDirectoryLink) calls.
   Mono has no kernel32, so MagicFinder.exe.config maps kernel32.dll to this library.
   FindFirstFile answers from lstat: a symbolic link gets the reparse tag 0xA000000C. */
#include <stdint.h>
#include <string.h>
#include <sys/stat.h>

typedef struct {
    uint32_t attributes, creation[2], access[2], write[2], sizeHigh, sizeLow, reserved0, reserved1;
    uint16_t fileName[260], alternate[14];
} FindData;

static void to_utf8(const uint16_t *in, char *out, size_t size) {
    size_t n = 0;
    for (; *in && n + 4 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (c < 0x80) out[n++] = c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

void *FindFirstFileW(const uint16_t *path, FindData *data) {
    char name[4096];
    struct stat st;
    to_utf8(path, name, sizeof name);
    memset(data, 0, sizeof *data);
    if (lstat(name, &st) != 0) return (void *)-1;
    data->attributes = S_ISDIR(st.st_mode) ? 0x10 : 0x80;
    if (S_ISLNK(st.st_mode)) { data->attributes = 0x400; data->reserved0 = 0xA000000C; }
    data->sizeLow = (uint32_t)st.st_size; data->sizeHigh = (uint32_t)((uint64_t)st.st_size >> 32);
    const char *base = strrchr(name, '/');
    base = base ? base + 1 : name;
    for (int i = 0; base[i] && i < 259; i++) data->fileName[i] = (unsigned char)base[i];
    return (void *)1;
}

void *FindFirstFile(const uint16_t *path, FindData *data) { return FindFirstFileW(path, data); }

int FindClose(void *handle) { return handle != (void *)-1; }
