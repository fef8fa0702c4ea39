/*
 * Stand-in for three Windows API calls that PicView makes: ShowWindow and SetForegroundWindow
 * (user32.dll) and ShellExecuteEx (shell32.dll). Built outside Windows into libuser32.so and
 * libshell32.so beside PicView.exe, where Mono looks for those DLLs. Each call only writes what
 * it was asked to do to standard error and reports success.
 */
#include <stdint.h>
#include <stdio.h>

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

/* Writes a UTF-16 string as UTF-8. */
static void put_utf16(const uint16_t *s)
{
    while (s && *s)
    {
        uint32_t c = *s++;
        if (c >= 0xD800 && c < 0xDC00 && *s >= 0xDC00 && *s < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*s++ - 0xDC00);
        if (c < 0x80) fputc(c, stderr);
        else if (c < 0x800) fprintf(stderr, "%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else if (c < 0x10000) fprintf(stderr, "%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
        else fprintf(stderr, "%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
}

int ShowWindow(void *handle, int command)
{
    fprintf(stderr, "ShowWindow\n");
    return 1;
}

int SetForegroundWindow(void *handle)
{
    fprintf(stderr, "SetForegroundWindow\n");
    return 1;
}

int ShellExecuteEx(SHELLEXECUTEINFO *info)
{
    fprintf(stderr, "ShellExecuteEx ");
    put_utf16(info->lpVerb);
    fputc(' ', stderr);
    put_utf16(info->lpFile);
    fputc('\n', stderr);
    return 1;
}
