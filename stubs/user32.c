/*
 * Stand-in for the Windows user32 input calls that Win32Engine makes (SetCursorPos, mouse_event,
 * keybd_event), built to stubs/libuser32.so so that Mono finds it for "user32.dll" through
 * LD_LIBRARY_PATH. It moves and presses nothing: each call and its arguments are printed to
 * stderr, or appended to the file named by SYREVIA_USER32_LOG when that is set.
 */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

static void log_call(const char *format, ...)
{
    const char *path = getenv("SYREVIA_USER32_LOG");
    FILE *out = path && *path ? fopen(path, "a") : stderr;
    if (!out)
        return;
    va_list args;
    va_start(args, format);
    vfprintf(out, format, args);
    va_end(args);
    fputc('\n', out);
    if (out != stderr)
        fclose(out);
}

int SetCursorPos(int x, int y)
{
    log_call("SetCursorPos %d %d", x, y);
    return 1;
}

void mouse_event(uint32_t flags, int32_t dx, int32_t dy, int32_t data, uintptr_t extra)
{
    log_call("mouse_event 0x%04x %d %d %d %lu", flags, dx, dy, data, (unsigned long)extra);
}

void keybd_event(uint8_t vk, uint8_t scan, uint32_t flags, uintptr_t extra)
{
    log_call("keybd_event %u %u 0x%x %lu", vk, scan, flags, (unsigned long)extra);
}
