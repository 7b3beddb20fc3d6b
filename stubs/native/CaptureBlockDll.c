/*
 * Stand-in for the maker's native capture blocker CaptureBlockDll.dll on Linux (built as
 * libCaptureBlockDll.so, loaded by AddInCoreAPI.Utility.CaptureBlock). It exports only the
 * functions CaptureBlock imports. Starting and stopping the block record the state and succeed
 * (nothing is blocked here). The printer blacklist is read from PrinterBlackList.txt beside this
 * library (one printer name per line, UTF-8; no file gives no printers) into PrinterInfo
 * entries: 256 UTF-16 units (512 bytes), NUL-terminated, which the caller hands back to
 * BEFreeMemory.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define PRINTER_CHARS 256
#define LIST_FILE "PrinterBlackList.txt"

typedef struct { uint16_t DriverName[PRINTER_CHARS]; } PrinterInfo;

static int capture_blocked;

int BEStartCaptureBlock(void)
{
    capture_blocked = 1;
    return 1;
}

int BEStopCaptureBlock(void)
{
    capture_blocked = 0;
    return 1;
}

int BEGetErrorMessage(char *buffer, int size)
{
    (void)buffer; (void)size;
    return 0;
}

int BESetParam(int param, const char *value)
{
    (void)param; (void)value;
    return 0;
}

/* UTF-8 line into a NUL-terminated UTF-16 name, cut at PRINTER_CHARS - 1 units. */
static void to_utf16(const unsigned char *s, uint16_t *out)
{
    int n = 0;
    while (*s != 0) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more > 0)
            c &= 0x3F >> more;
        for (; more > 0 && (*s & 0xC0) == 0x80; more--)
            c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 > PRINTER_CHARS - 1)
                break;
            c -= 0x10000;
            out[n++] = (uint16_t)(0xD800 + (c >> 10));
            out[n++] = (uint16_t)(0xDC00 + (c & 0x3FF));
        } else {
            if (n + 1 > PRINTER_CHARS - 1)
                break;
            out[n++] = (uint16_t)c;
        }
    }
    out[n] = 0;
}

int BEGetPrinterBlackList(PrinterInfo **info)
{
    Dl_info self;
    char path[4096], line[4096];
    const char *slash;
    FILE *file;
    int count = 0;
    *info = NULL;
    if (!dladdr((void *)BEGetPrinterBlackList, &self) || self.dli_fname == NULL)
        return 0;
    slash = strrchr(self.dli_fname, '/');
    snprintf(path, sizeof path, "%.*s" LIST_FILE, slash ? (int)(slash - self.dli_fname + 1) : 0, self.dli_fname);
    if ((file = fopen(path, "r")) == NULL)
        return 0;
    while (fgets(line, sizeof line, file) != NULL) {
        PrinterInfo *grown;
        line[strcspn(line, "\r\n")] = 0;
        if (line[0] == 0)
            continue;
        if ((grown = realloc(*info, (count + 1) * sizeof(PrinterInfo))) == NULL)
            break;
        *info = grown;
        memset(&grown[count], 0, sizeof(PrinterInfo));
        to_utf16((const unsigned char *)line, grown[count].DriverName);
        count++;
    }
    fclose(file);
    return count;
}

int BEFreeMemory(void *info)
{
    free(info);
    return 0;
}
