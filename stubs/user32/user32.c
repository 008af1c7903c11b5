/* Stand-in for Windows user32.dll, so JalteTec.exe runs under Mono on Linux (mapped by
   JalteTec.exe.config). Only what the launcher reaches here: the window functions of
   --close-running, MessageBoxW (caption and text go to stderr) and RegisterWindowMessageW (a
   distinct id per name).
   Windows come from the text file named by USER32_WINDOWS (none without it), re-read on every
   call, one top-level window a line, tab-separated: handle, owning process id, visible (0/1),
   main (0/1: carries the JalteTec.Main property), class name, title (rest of the line, UTF-8).
   A window exists while it is listed and its process is alive. PostMessageW plays the window's
   message loop: WM_CLOSE or JalteTec.Exit ends the owning process (SIGTERM) and waits up to
   5 seconds for it to be gone; other messages change nothing. */
#include <stdio.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <signal.h>
#include <errno.h>
#include <unistd.h>

typedef int (*enum_proc)(void *hwnd, void *lparam);

struct window { uintptr_t handle; int pid, visible, main; char cls[256], title[1024]; };

/* Alive: the process exists and is not a zombie waiting for its parent. */
static int alive(int pid)
{
    char path[64], stat[512], *p;
    FILE *f;
    size_t n;
    if (pid <= 0 || (kill(pid, 0) != 0 && errno != EPERM)) return 0;
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    if (!(f = fopen(path, "r"))) return 0;
    n = fread(stat, 1, sizeof stat - 1, f);
    fclose(f);
    stat[n] = 0;
    p = strrchr(stat, ')');
    return p && p[1] == ' ' && p[2] != 'Z' && p[2] != 'X';
}

static void copy_field(char *to, size_t size, const char *from)
{
    size_t n = strcspn(from, "\r\n");
    if (n >= size) n = size - 1;
    memcpy(to, from, n);
    to[n] = 0;
}

/* Fills w from one line of the list; 0 for a malformed line or handle 0. */
static int parse_line(char *line, struct window *w)
{
    char *field[6], *p = line;
    int k;
    for (k = 0; k < 6 && p; k++) {
        field[k] = p;
        if (k < 5 && (p = strchr(p, '\t'))) *p++ = 0;
    }
    if (k < 6) return 0;
    w->handle = (uintptr_t)strtoull(field[0], NULL, 10);
    w->pid = atoi(field[1]);
    w->visible = atoi(field[2]);
    w->main = atoi(field[3]);
    copy_field(w->cls, sizeof w->cls, field[4]);
    copy_field(w->title, sizeof w->title, field[5]);
    return w->handle != 0;
}

static FILE *open_list(void)
{
    const char *name = getenv("USER32_WINDOWS");
    return name ? fopen(name, "r") : NULL;
}

/* Fills w with the listed window hwnd; 1 when it is listed and its process alive. */
static int lookup(void *hwnd, struct window *w)
{
    char line[2048];
    FILE *f;
    int found = 0;
    if (!hwnd || !(f = open_list())) return 0;
    while (!found && fgets(line, sizeof line, f))
        found = parse_line(line, w) && w->handle == (uintptr_t)hwnd;
    fclose(f);
    return found && alive(w->pid);
}

int EnumWindows(enum_proc callback, void *lparam)
{
    uintptr_t handles[256];
    int count = 0, i;
    struct window w;
    char line[2048];
    FILE *f;
    /* All handles are taken before the first callback, whose own calls re-read the file. */
    if ((f = open_list())) {
        while (count < 256 && fgets(line, sizeof line, f))
            if (parse_line(line, &w) && alive(w.pid)) handles[count++] = w.handle;
        fclose(f);
    }
    for (i = 0; i < count; i++)
        if (!callback((void *)handles[i], lparam)) break;
    return 1;
}

/* UTF-8 to UTF-16 into out (max units with the terminator); the units written. */
static int put_utf8(const char *s, uint16_t *out, int max)
{
    const unsigned char *p = (const unsigned char *)s;
    int n = 0;
    if (!out || max <= 0) return 0;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more && (*p & 0xC0) == 0x80; more--) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 >= max) break;
            out[n++] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10));
            out[n++] = (uint16_t)(0xDC00 + ((c - 0x10000) & 0x3FF));
        } else {
            if (n + 1 >= max) break;
            out[n++] = (uint16_t)c;
        }
    }
    out[n] = 0;
    return n;
}

int GetWindowTextW(void *hwnd, uint16_t *text, int max)
{
    struct window w;
    return lookup(hwnd, &w) ? put_utf8(w.title, text, max) : put_utf8("", text, max);
}

int GetClassNameW(void *hwnd, uint16_t *name, int max)
{
    struct window w;
    return lookup(hwnd, &w) ? put_utf8(w.cls, name, max) : put_utf8("", name, max);
}

int IsWindowVisible(void *hwnd)
{
    struct window w;
    return lookup(hwnd, &w) && w.visible;
}

int IsWindow(void *hwnd)
{
    struct window w;
    return lookup(hwnd, &w);
}

unsigned GetWindowThreadProcessId(void *hwnd, unsigned *pid)
{
    struct window w;
    int found = lookup(hwnd, &w);
    if (pid) *pid = found ? (unsigned)w.pid : 0;
    return found ? (unsigned)w.pid : 0;
}

void *GetPropW(void *hwnd, const uint16_t *name)
{
    static const char main_prop[] = "JalteTec.Main";
    struct window w;
    size_t i;
    if (!name || !lookup(hwnd, &w) || !w.main) return NULL;
    for (i = 0; i < sizeof main_prop; i++)
        if (name[i] != (uint16_t)main_prop[i]) return NULL;
    return (void *)1;
}

unsigned RegisterWindowMessageW(const uint16_t *name);

int PostMessageW(void *hwnd, unsigned msg, void *wparam, void *lparam)
{
    static const uint16_t exit_name[] = u"JalteTec.Exit";
    struct window w;
    int i;
    (void)wparam; (void)lparam;
    if (!lookup(hwnd, &w)) return 0;
    if (msg != 0x0010 && msg != RegisterWindowMessageW(exit_name)) return 1;
    kill(w.pid, SIGTERM);
    for (i = 0; i < 100 && alive(w.pid); i++) usleep(50000);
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
static size_t lengths[256];
static unsigned count;

unsigned RegisterWindowMessageW(const uint16_t *name)
{
    size_t n = 0;
    unsigned i;
    if (!name) return 0;
    while (name[n]) n++;
    for (i = 0; i < count; i++)
        if (lengths[i] == n && memcmp(names[i], name, n * 2) == 0) return 0xC000 + i;
    if (count == sizeof names / sizeof names[0]) return 0;
    names[count] = malloc((n + 1) * 2);
    memcpy(names[count], name, (n + 1) * 2);
    lengths[count] = n;
    return 0xC000 + count++;
}
