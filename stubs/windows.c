/* Stand-in for the Windows DLL calls that MelvaRel makes, so that it runs under Mono on
 * Linux: kernel32's SetThreadExecutionState, and the winspool calls of a RAW print job,
 * which go to the CUPS queue of that name as a raw job. Mono maps kernel32.dll and
 * winspool.drv to this library with dllmap (see stubs/start). */
#include <cups/cups.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PRINTER_NAME 1801
#define ERROR_PRINTER_NOT_FOUND 3012

typedef struct { uint16_t *name, *output, *datatype; } DocInfo;
typedef struct { char name[256]; int job; } Printer;

static unsigned state;

unsigned SetThreadExecutionState(unsigned flags)
{
    unsigned before = state;
    state = flags;
    return before;
}

/* Mono's errno is what Marshal.GetLastWin32Error reads after a SetLastError call. */
static int fail(int code)
{
    errno = code;
    return 0;
}

static void utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; in && *in && n + 4 < size; in++)
    {
        unsigned c = *in;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xc0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3f)); }
        else { out[n++] = (char)(0xe0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3f)); out[n++] = (char)(0x80 | (c & 0x3f)); }
    }
    out[n] = 0;
}

int OpenPrinterW(const uint16_t *name, Printer **handle, void *defaults)
{
    Printer p = { "", 0 };
    cups_dest_t *dest;
    (void)defaults;
    utf8(name, p.name, sizeof p.name);
    dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, p.name, NULL);
    if (!dest) return fail(ERROR_INVALID_PRINTER_NAME);
    cupsFreeDests(1, dest);
    *handle = malloc(sizeof p);
    **handle = p;
    return 1;
}

int StartDocPrinterW(Printer *p, int level, const DocInfo *doc)
{
    char title[256];
    (void)level;
    if (!p) return fail(ERROR_INVALID_HANDLE);
    utf8(doc ? doc->name : NULL, title, sizeof title);
    p->job = cupsCreateJob(CUPS_HTTP_DEFAULT, p->name, title, 0, NULL);
    if (!p->job || cupsStartDocument(CUPS_HTTP_DEFAULT, p->name, p->job, title, CUPS_FORMAT_RAW, 1) != HTTP_STATUS_CONTINUE)
        return fail(ERROR_PRINTER_NOT_FOUND);
    return p->job;
}

int StartPagePrinter(Printer *p)
{
    return p && p->job ? 1 : fail(ERROR_INVALID_HANDLE);
}

int WritePrinter(Printer *p, const void *bytes, int count, int *written)
{
    *written = 0;
    if (!p || !p->job) return fail(ERROR_INVALID_HANDLE);
    if (cupsWriteRequestData(CUPS_HTTP_DEFAULT, bytes, (size_t)count) != HTTP_STATUS_CONTINUE)
        return fail(ERROR_PRINTER_NOT_FOUND);
    *written = count;
    return 1;
}

int EndPagePrinter(Printer *p)
{
    return p ? 1 : fail(ERROR_INVALID_HANDLE);
}

int EndDocPrinter(Printer *p)
{
    int ok;
    if (!p || !p->job) return fail(ERROR_INVALID_HANDLE);
    ok = cupsFinishDocument(CUPS_HTTP_DEFAULT, p->name) == IPP_STATUS_OK;
    p->job = 0;
    return ok ? 1 : fail(ERROR_PRINTER_NOT_FOUND);
}

int ClosePrinter(Printer *p)
{
    free(p);
    return 1;
}
