/* Stand-in for the two kernel32 calls that EmbeddedPlayer makes, for Mono off Windows:
   LoadLibraryEx loads a library by its UTF-16 path with dlopen, FreeLibrary closes it.
   It also holds libvlc_media_player_set_hwnd, which App.config maps here: off Windows libVLC takes
   no HWND, and a control's Handle under Mono is its X window, which libVLC takes through
   libvlc_media_player_set_xwindow. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

void *LoadLibraryEx(const uint16_t *file, void *reserved, int flags) {
    size_t length = 0;
    while (file[length]) length++;
    unsigned char *path = malloc(length * 3 + 1), *out = path;
    if (!path) return NULL;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = file[i];
        /* A surrogate pair is one character of four UTF-8 bytes. */
        if (c >= 0xD800 && c < 0xDC00 && file[i + 1] >= 0xDC00 && file[i + 1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (file[++i] - 0xDC00);
        if (c < 0x80) *out++ = c;
        else if (c < 0x800) { *out++ = 0xC0 | c >> 6; *out++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *out++ = 0xE0 | c >> 12; *out++ = 0x80 | (c >> 6 & 0x3F); *out++ = 0x80 | (c & 0x3F); }
        else { *out++ = 0xF0 | c >> 18; *out++ = 0x80 | (c >> 12 & 0x3F); *out++ = 0x80 | (c >> 6 & 0x3F); *out++ = 0x80 | (c & 0x3F); }
    }
    *out = 0;
    void *module = dlopen((char *)path, RTLD_NOW | RTLD_GLOBAL);
    free(path);
    return module;
}

int FreeLibrary(void *module) { return dlclose(module) == 0; }

/* libvlc is loaded by LoadLibraryEx with RTLD_GLOBAL, so its call is looked up only when needed. */
void libvlc_media_player_set_hwnd(void *player, void *hwnd) {
    void (*set_xwindow)(void *, uint32_t) = (void (*)(void *, uint32_t))dlsym(RTLD_DEFAULT, "libvlc_media_player_set_xwindow");
    if (set_xwindow) set_xwindow(player, (uint32_t)(uintptr_t)hwnd);
}
