/* Stand-in for the parts of Windows' user32.dll and kernel32.dll that ExplorerDelivery calls, for machines without Windows. */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>
#include <unistd.h>

typedef struct { int x, y; } POINT;
typedef struct { char name[256]; int left, top, right, bottom, pid; } WINDOW;

static int window(intptr_t handle, WINDOW *w) {
    const char *list = getenv("STUB_WINDOWS");
    for (intptr_t i = 1; list && i <= handle; i++, list = strchr(list, ';'), list = list ? list + 1 : NULL)
        if (i == handle) return sscanf(list, " %255s %d %d %d %d %d", w->name, &w->left, &w->top, &w->right, &w->bottom, &w->pid) == 6;
    return 0;
}

static unsigned wide(const char *text, size_t length, char16_t *buffer, unsigned size) {
    char16_t value[4096]; char *in = (char *)text, *out = (char *)value; size_t left = sizeof value;
    iconv_t utf16 = iconv_open("UTF-16LE", "UTF-8");
    size_t done = iconv(utf16, &in, &length, &out, &left); iconv_close(utf16);
    unsigned count = (sizeof value - left) / 2;
    if (done == (size_t)-1) return 0;
    if (count >= size) return count + 1;
    memcpy(buffer, value, count * 2); buffer[count] = 0; return count;
}

intptr_t WindowFromPoint(POINT point) {
    WINDOW w;
    for (intptr_t handle = 1; window(handle, &w); handle++)
        if (point.x >= w.left && point.x < w.right && point.y >= w.top && point.y < w.bottom) return handle;
    return 0;
}

intptr_t GetAncestor(intptr_t handle, unsigned flags) { WINDOW w; return window(handle, &w) ? handle : 0; }

unsigned GetWindowThreadProcessId(intptr_t handle, int *pid) { WINDOW w; *pid = window(handle, &w) ? w.pid : 0; return *pid; }

int GetClassName(intptr_t handle, char16_t *name, int count) {
    WINDOW w; if (!window(handle, &w) || count < 1) return 0;
    size_t length = strlen(w.name) < (size_t)count - 1 ? strlen(w.name) : (size_t)count - 1;
    return wide(w.name, length, name, count);
}

unsigned GetFinalPathNameByHandle(intptr_t file, char16_t *path, unsigned size, unsigned flags) {
    char link[64], real[4096];
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)file);
    ssize_t length = readlink(link, real, sizeof real);
    return length > 0 && length < (ssize_t)sizeof real ? wide(real, length, path, size) : 0;
}
