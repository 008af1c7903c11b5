/* Stand-in for Windows user32.dll, so JalteTec.exe runs under Mono on Linux (mapped by
   JalteTec.exe.config). Only what the launcher reaches here: EnumWindows (this machine has no
   app windows, so none is enumerated), MessageBoxW (caption and text go to stderr) and
   RegisterWindowMessageW (a distinct id per name). */
#include <stdio.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int (*enum_proc)(void *hwnd, void *lparam);

int EnumWindows(enum_proc callback, void *lparam)
{
    (void)callback; (void)lparam;
    return 1;
}

/* UTF-16 (as Mono marshals CharSet.Unicode) to UTF-8 on stderr. */
static void put_utf16(const uint16_t *s)
{
    for (; s && *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c <= 0xDBFF && s[1] >= 0xDC00 && s[1] <= 0xDFFF) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00);
            s++;
        }
        if (c < 0x80) fputc((int)c, stderr);
        else if (c < 0x800) { fputc(0xC0 | (c >> 6), stderr); fputc(0x80 | (c & 0x3F), stderr); }
        else if (c < 0x10000) { fputc(0xE0 | (c >> 12), stderr); fputc(0x80 | ((c >> 6) & 0x3F), stderr); fputc(0x80 | (c & 0x3F), stderr); }
        else { fputc(0xF0 | (c >> 18), stderr); fputc(0x80 | ((c >> 12) & 0x3F), stderr); fputc(0x80 | ((c >> 6) & 0x3F), stderr); fputc(0x80 | (c & 0x3F), stderr); }
    }
}

int MessageBoxW(void *hwnd, const uint16_t *text, const uint16_t *caption, unsigned type)
{
    (void)hwnd; (void)type;
    put_utf16(caption);
    fputs(": ", stderr);
    put_utf16(text);
    fputc('\n', stderr);
    fflush(stderr);
    return 1; /* IDOK */
}

static uint16_t *names[256];
static unsigned count;

unsigned RegisterWindowMessageW(const uint16_t *name)
{
    size_t n = 0;
    unsigned i;
    if (!name) return 0;
    while (name[n]) n++;
    for (i = 0; i < count; i++)
        if (memcmp(names[i], name, (n + 1) * 2) == 0) return 0xC000 + i;
    if (count == sizeof names / sizeof names[0]) return 0;
    names[count] = malloc((n + 1) * 2);
    memcpy(names[count], name, (n + 1) * 2);
    return 0xC000 + count++;
}
