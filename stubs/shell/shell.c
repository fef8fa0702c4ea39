/*
 * Stand-in for three Windows API calls that PicView makes: ShowWindow and SetForegroundWindow
 * (user32.dll) and ShellExecuteEx (shell32.dll). Built outside Windows into libuser32.so and
 * libshell32.so beside PicView.exe, where Mono looks for those DLLs. Each call only writes what
 * it was asked to do to standard error and reports success.
 */
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

/* SHELLEXECUTEINFO as PicView declares it; its strings are UTF-16. */
typedef struct
{
    int32_t cbSize;
    uint32_t fMask;
    void *hwnd;
    const uint16_t *lpVerb;
    const uint16_t *lpFile;
    const uint16_t *lpParameters;
    const uint16_t *lpDirectory;
    int32_t nShow;
    void *hInstApp;
    void *lpIDList;
    const uint16_t *lpClass;
    void *hkeyClass;
    uint32_t dwHotKey;
    void *hIcon;
    void *hProcess;
} SHELLEXECUTEINFO;

/* Appends a UTF-16 string as UTF-8 to the line; returns the new end. */
static char *put_utf16(char *out, char *end, const uint16_t *s)
{
    while (s && *s && out + 4 < end)
    {
        uint32_t c = *s++;
        if (c >= 0xD800 && c < 0xDC00 && *s >= 0xDC00 && *s < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*s++ - 0xDC00);
        if (c < 0x80) *out++ = c;
        else if (c < 0x800) { *out++ = 0xC0 | c >> 6; *out++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *out++ = 0xE0 | c >> 12; *out++ = 0x80 | (c >> 6 & 0x3F); *out++ = 0x80 | (c & 0x3F); }
        else { *out++ = 0xF0 | c >> 18; *out++ = 0x80 | (c >> 12 & 0x3F); *out++ = 0x80 | (c >> 6 & 0x3F); *out++ = 0x80 | (c & 0x3F); }
    }
    return out;
}

/* Writes one whole line to standard error at once, so that other writers don't cut into it. */
static void put_line(const char *line, size_t length)
{
    if (write(2, line, length) < 0) return;
}

int ShowWindow(void *handle, int command)
{
    put_line("ShowWindow\n", 11);
    return 1;
}

int SetForegroundWindow(void *handle)
{
    put_line("SetForegroundWindow\n", 20);
    return 1;
}

int ShellExecuteEx(SHELLEXECUTEINFO *info)
{
    char line[8192], *end = line + sizeof line - 1;
    char *out = line + sprintf(line, "ShellExecuteEx ");
    out = put_utf16(out, end, info->lpVerb);
    *out++ = ' ';
    out = put_utf16(out, end, info->lpFile);
    *out++ = '\n';
    put_line(line, out - line);
    return 1;
}
