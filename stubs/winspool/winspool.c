/*
 * Stand-in for Windows' print spooler and GDI on Linux: the functions the bridge imports from
 * winspool.drv, gdi32.dll and kernel32.dll (WaitForSingleObject only). Built into one shared
 * library, copied under those three names; the bridge finds them through LD_LIBRARY_PATH.
 *
 * WINSPOOL_STUB_DIR names a folder. Its file `printers` lists the printers, one a line: the
 * name, then optionally a tab and the printer's network address. Each printed document lands
 * under `out/` there: a BMP file a page (each copy), or the raw bytes of a RAW document. A
 * printer-change notification is signalled when `printers` changes. Papers: Letter and A4. Each
 * sheet has an unprintable margin of MARGIN a side: a device context's origin is the printable
 * area's corner, drawing is clipped to that area, and a page's BMP shows the whole sheet.
 * Windows' types keep their Windows sizes: WCHAR 16 bits, LONG and DWORD 32 bits, handles pointers.
 * The last error is set in errno, where .NET reads it on Linux.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef uint16_t WORD;
typedef uint32_t DWORD;
typedef int32_t LONG;
typedef int32_t BOOL;

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_PRINTER_NAME 1801
#define ERROR_NOT_SUPPORTED 50
#define DM_ORIENTATION 0x1
#define DM_PAPERSIZE 0x2
#define DM_PAPERLENGTH 0x4
#define DM_PAPERWIDTH 0x8
#define DM_COPIES 0x100
#define DM_COLOR 0x800
#define DM_DUPLEX 0x1000
#define DM_IN_BUFFER 8
#define DM_OUT_BUFFER 2
#define DC_PAPERS 2
#define DPI 72
#define MARGIN 12 /* device units (1/6 inch) a side, as many office printers have */
#define MAX_NAME 256

typedef struct {
    WCHAR dmDeviceName[32];
    WORD dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    DWORD dmFields;
    short dmOrientation, dmPaperSize, dmPaperLength, dmPaperWidth, dmScale, dmCopies, dmDefaultSource, dmPrintQuality;
    short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    WCHAR dmFormName[32];
    WORD dmLogPixels;
    DWORD dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmNup, dmDisplayFrequency, dmICMMethod, dmICMIntent,
        dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
} DEVMODEW;

typedef struct { WCHAR *pPrinterName, *pServerName; DWORD Attributes; } PRINTER_INFO_4W;

typedef struct {
    WCHAR *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    DEVMODEW *pDevMode;
    WCHAR *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    DWORD Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2W;

typedef struct { WORD wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds; } SYSTEMTIME;

typedef struct {
    DWORD JobId;
    WCHAR *pPrinterName, *pMachineName, *pUserName, *pDocument, *pDatatype, *pStatus;
    DWORD Status, Priority, Position, TotalPages, PagesPrinted;
    SYSTEMTIME Submitted;
} JOB_INFO_1W;

typedef struct { WCHAR *pDocName, *pOutputFile, *pDatatype; } DOC_INFO_1W;

typedef struct { int cbSize; const WCHAR *lpszDocName, *lpszOutput, *lpszDatatype; DWORD fwType; } DOCINFOW;

typedef struct {
    DWORD biSize; LONG biWidth, biHeight; WORD biPlanes, biBitCount;
    DWORD biCompression, biSizeImage; LONG biXPelsPerMeter, biYPelsPerMeter; DWORD biClrUsed, biClrImportant;
} BITMAPINFOHEADER;

/* One open printer (or the local server when name is empty), a device context, or a change notification. */
typedef struct {
    int kind; /* 1 printer, 2 device context, 3 change notification */
    char name[MAX_NAME];
    DEVMODEW mode;
    DWORD job;
    int page;
    char document[MAX_NAME];
    FILE *raw;
    unsigned char *canvas; /* 24-bit RGB, top-down */
    int width, height;
    struct timespec seen;
} HANDLE_DATA;

/* Jobs this process submitted, for EnumJobs. */
static struct { DWORD id; char printer[MAX_NAME]; char document[MAX_NAME]; int pages; } jobs[256];
static int job_count;

static const char *folder(void) {
    const char *dir = getenv("WINSPOOL_STUB_DIR");
    return dir ? dir : ".";
}

static void path_of(char *out, size_t size, const char *name) { snprintf(out, size, "%s/%s", folder(), name); }

static void to_utf8(const WCHAR *in, char *out, size_t size) {
    size_t n = 0;
    for (; in && *in && n + 4 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | ((c >> 12) & 0x3F)); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

/* UTF-8 to UTF-16 units; writes them when out is given, returns the count with the terminator. */
static size_t to_utf16(const char *in, WCHAR *out) {
    size_t n = 0;
    const unsigned char *s = (const unsigned char *)in;
    while (*s) {
        uint32_t c = *s++;
        if (c >= 0xF0) { c = (c & 0x07) << 18; c |= (*s++ & 0x3F) << 12; c |= (*s++ & 0x3F) << 6; c |= *s++ & 0x3F; }
        else if (c >= 0xE0) { c = (c & 0x0F) << 12; c |= (*s++ & 0x3F) << 6; c |= *s++ & 0x3F; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6; c |= *s++ & 0x3F; }
        if (c >= 0x10000) {
            if (out) { out[n] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10)); out[n + 1] = (WCHAR)(0xDC00 + ((c - 0x10000) & 0x3FF)); }
            n += 2;
        } else {
            if (out) out[n] = (WCHAR)c;
            n++;
        }
    }
    if (out) out[n] = 0;
    return n + 1;
}

/* Reads the printers file: calls back with each name and address; returns the count. */
static int each_printer(void (*visit)(const char *name, const char *address, void *state), void *state) {
    char path[4096], line[1024];
    path_of(path, sizeof path, "printers");
    FILE *file = fopen(path, "r");
    if (!file) return 0;
    int count = 0;
    while (fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        if (!line[0]) continue;
        char *tab = strchr(line, '\t');
        if (tab) *tab++ = 0;
        if (visit) visit(line, tab ? tab : "", state);
        count++;
    }
    fclose(file);
    return count;
}

struct lookup { const char *name; int found; };

static void find_visit(const char *name, const char *address, void *state) {
    (void)address;
    struct lookup *lookup = state;
    if (strcmp(name, lookup->name) == 0) lookup->found = 1;
}

static int printer_exists(const char *name) {
    struct lookup lookup = { name, 0 };
    each_printer(find_visit, &lookup);
    return lookup.found;
}

static void default_mode(DEVMODEW *mode, const char *printer) {
    memset(mode, 0, sizeof *mode);
    to_utf16(strlen(printer) < 31 ? printer : "printer", mode->dmDeviceName);
    mode->dmSpecVersion = 0x0401;
    mode->dmSize = sizeof *mode;
    mode->dmFields = DM_ORIENTATION | DM_PAPERSIZE | DM_COPIES | DM_COLOR | DM_DUPLEX;
    mode->dmOrientation = 1;
    mode->dmPaperSize = 9;
    mode->dmCopies = 1;
    mode->dmColor = 2;
    mode->dmDuplex = 1;
}

/* Next job number for the whole folder, so that separate processes never share one. */
static DWORD next_job(void) {
    char path[4096], text[32] = { 0 };
    path_of(path, sizeof path, "out");
    mkdir(path, 0777);
    path_of(path, sizeof path, "out/.job");
    int fd = open(path, O_RDWR | O_CREAT, 0666);
    if (fd < 0) return 1;
    flock(fd, LOCK_EX);
    ssize_t read_bytes = read(fd, text, sizeof text - 1);
    DWORD job = (read_bytes > 0 ? (DWORD)strtoul(text, NULL, 10) : 0) + 1;
    snprintf(text, sizeof text, "%u", job);
    if (ftruncate(fd, 0) != 0 || pwrite(fd, text, strlen(text), 0) < 0) fprintf(stderr, "winspool stand-in: could not save the job number\n");
    flock(fd, LOCK_UN);
    close(fd);
    return job;
}

static void output_name(char *out, size_t size, DWORD job, const char *document, const char *suffix) {
    char safe[MAX_NAME];
    size_t i = 0;
    for (; document[i] && i < sizeof safe - 1; i++) safe[i] = strchr("/\\:*?\"<>| ", document[i]) ? '_' : document[i];
    safe[i] = 0;
    char name[MAX_NAME * 2];
    snprintf(name, sizeof name, "out/%04u-%s%s", job, safe, suffix);
    path_of(out, size, name);
}

static void record_job(HANDLE_DATA *h) {
    if (job_count >= 256) return;
    jobs[job_count].id = h->job;
    snprintf(jobs[job_count].printer, MAX_NAME, "%s", h->name);
    snprintf(jobs[job_count].document, MAX_NAME, "%s", h->document);
    jobs[job_count++].pages = h->page;
}

/* ---- winspool.drv ---- */

struct enum_state { unsigned char *base; size_t strings; int index; };

static void enum_visit(const char *name, const char *address, void *state) {
    (void)address;
    struct enum_state *s = state;
    PRINTER_INFO_4W *info = (PRINTER_INFO_4W *)s->base + s->index++;
    info->pPrinterName = (WCHAR *)(s->base + s->strings);
    s->strings += to_utf16(name, info->pPrinterName) * sizeof(WCHAR);
    info->pServerName = NULL;
    info->Attributes = 0x40; /* PRINTER_ATTRIBUTE_LOCAL */
}

static void size_visit(const char *name, const char *address, void *state) {
    (void)address;
    *(size_t *)state += to_utf16(name, NULL) * sizeof(WCHAR);
}

BOOL EnumPrintersW(DWORD flags, WCHAR *name, DWORD level, unsigned char *buffer, DWORD size, DWORD *needed, DWORD *returned) {
    (void)flags; (void)name;
    if (level != 4) { errno = ERROR_INVALID_PARAMETER; return 0; }
    size_t strings = 0;
    int count = each_printer(size_visit, &strings);
    *needed = (DWORD)(count * sizeof(PRINTER_INFO_4W) + strings);
    *returned = 0;
    if (size < *needed) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    struct enum_state state = { buffer, count * sizeof(PRINTER_INFO_4W), 0 };
    each_printer(enum_visit, &state);
    *returned = (DWORD)state.index;
    return 1;
}

BOOL OpenPrinterW(WCHAR *name, void **printer, void *defaults) {
    (void)defaults;
    char utf8[MAX_NAME] = "";
    if (name) to_utf8(name, utf8, sizeof utf8);
    if (utf8[0] && !printer_exists(utf8)) { errno = ERROR_INVALID_PRINTER_NAME; return 0; }
    HANDLE_DATA *h = calloc(1, sizeof *h);
    h->kind = 1;
    snprintf(h->name, sizeof h->name, "%s", utf8);
    *printer = h;
    return 1;
}

BOOL ClosePrinter(void *printer) {
    HANDLE_DATA *h = printer;
    if (!h || h->kind != 1) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (h->raw) fclose(h->raw);
    free(h);
    return 1;
}

static DWORD jobs_of(const char *printer) {
    DWORD count = 0;
    for (int i = 0; i < job_count; i++) if (strcmp(jobs[i].printer, printer) == 0) count++;
    return count;
}

BOOL GetPrinterW(void *printer, DWORD level, unsigned char *buffer, DWORD size, DWORD *needed) {
    HANDLE_DATA *h = printer;
    if (!h || h->kind != 1 || !h->name[0]) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (level != 2) { errno = ERROR_INVALID_PARAMETER; return 0; }
    size_t name_bytes = to_utf16(h->name, NULL) * sizeof(WCHAR);
    *needed = (DWORD)(sizeof(PRINTER_INFO_2W) + sizeof(DEVMODEW) + name_bytes);
    if (size < *needed) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    memset(buffer, 0, *needed);
    PRINTER_INFO_2W *info = (PRINTER_INFO_2W *)buffer;
    info->pDevMode = (DEVMODEW *)(buffer + sizeof *info);
    default_mode(info->pDevMode, h->name);
    info->pPrinterName = (WCHAR *)(buffer + sizeof *info + sizeof(DEVMODEW));
    to_utf16(h->name, info->pPrinterName);
    info->Attributes = 0x40;
    info->cJobs = jobs_of(h->name);
    return 1;
}

BOOL EnumJobsW(void *printer, DWORD first, DWORD count, DWORD level, unsigned char *buffer, DWORD size, DWORD *needed, DWORD *returned) {
    HANDLE_DATA *h = printer;
    if (!h || h->kind != 1) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (level != 1) { errno = ERROR_INVALID_PARAMETER; return 0; }
    int matches[256], n = 0;
    size_t strings = 0;
    for (int i = 0, position = 0; i < job_count; i++) {
        if (strcmp(jobs[i].printer, h->name) != 0) continue;
        if ((DWORD)position++ < first || (DWORD)n >= count) continue;
        matches[n++] = i;
        strings += (to_utf16(jobs[i].printer, NULL) + to_utf16(jobs[i].document, NULL)) * sizeof(WCHAR);
    }
    *needed = (DWORD)(n * sizeof(JOB_INFO_1W) + strings);
    *returned = 0;
    if (size < *needed) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    memset(buffer, 0, *needed);
    unsigned char *text = buffer + n * sizeof(JOB_INFO_1W);
    for (int j = 0; j < n; j++) {
        JOB_INFO_1W *info = (JOB_INFO_1W *)buffer + j;
        info->JobId = jobs[matches[j]].id;
        info->pPrinterName = (WCHAR *)text;
        text += to_utf16(jobs[matches[j]].printer, info->pPrinterName) * sizeof(WCHAR);
        info->pDocument = (WCHAR *)text;
        text += to_utf16(jobs[matches[j]].document, info->pDocument) * sizeof(WCHAR);
        info->Status = 0x80; /* JOB_STATUS_PRINTED */
        info->Position = (DWORD)j + 1;
        info->TotalPages = info->PagesPrinted = (DWORD)jobs[matches[j]].pages;
    }
    *returned = (DWORD)n;
    return 1;
}

LONG DocumentPropertiesW(void *window, void *printer, WCHAR *device, DEVMODEW *out, DEVMODEW *in, DWORD mode) {
    (void)window; (void)device;
    HANDLE_DATA *h = printer;
    if (!h || h->kind != 1 || !h->name[0]) { errno = ERROR_INVALID_HANDLE; return -1; }
    if (mode == 0) return sizeof(DEVMODEW);
    if (!(mode & DM_OUT_BUFFER) || !out) return 1;
    DEVMODEW result;
    default_mode(&result, h->name);
    if ((mode & DM_IN_BUFFER) && in) {
        if (in->dmFields & DM_ORIENTATION) result.dmOrientation = in->dmOrientation == 2 ? 2 : 1;
        if (in->dmFields & DM_PAPERSIZE) {
            if (in->dmPaperSize != 0 && in->dmPaperSize != 1 && in->dmPaperSize != 9) { errno = ERROR_NOT_SUPPORTED; return -1; }
            result.dmPaperSize = in->dmPaperSize;
        }
        if (in->dmFields & DM_PAPERWIDTH) { result.dmPaperWidth = in->dmPaperWidth; result.dmFields |= DM_PAPERWIDTH; }
        if (in->dmFields & DM_PAPERLENGTH) { result.dmPaperLength = in->dmPaperLength; result.dmFields |= DM_PAPERLENGTH; }
        if (in->dmFields & DM_COPIES) result.dmCopies = in->dmCopies < 1 ? 1 : in->dmCopies > 999 ? 999 : in->dmCopies;
        if (in->dmFields & DM_COLOR) result.dmColor = in->dmColor;
        if (in->dmFields & DM_DUPLEX) result.dmDuplex = in->dmDuplex;
    }
    *out = result;
    return 1;
}

int DeviceCapabilitiesW(const WCHAR *device, const WCHAR *port, WORD capability, WCHAR *output, const DEVMODEW *mode) {
    (void)port; (void)mode;
    char name[MAX_NAME];
    to_utf8(device, name, sizeof name);
    if (!printer_exists(name)) { errno = ERROR_INVALID_PRINTER_NAME; return -1; }
    if (capability != DC_PAPERS) { errno = ERROR_NOT_SUPPORTED; return -1; }
    if (output) { output[0] = 1; output[1] = 9; }
    return 2;
}

DWORD StartDocPrinterW(void *printer, DWORD level, DOC_INFO_1W *info) {
    HANDLE_DATA *h = printer;
    if (!h || h->kind != 1 || !h->name[0] || h->raw) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (level != 1 || !info) { errno = ERROR_INVALID_PARAMETER; return 0; }
    to_utf8(info->pDocName, h->document, sizeof h->document);
    h->job = next_job();
    h->page = 0;
    char path[4096];
    output_name(path, sizeof path, h->job, h->document, ".raw");
    h->raw = fopen(path, "wb");
    if (!h->raw) return 0;
    return h->job;
}

BOOL StartPagePrinter(void *printer) { HANDLE_DATA *h = printer; if (!h || !h->raw) { errno = ERROR_INVALID_HANDLE; return 0; } h->page++; return 1; }

BOOL WritePrinter(void *printer, const void *data, DWORD size, DWORD *written) {
    HANDLE_DATA *h = printer;
    if (!h || !h->raw) { errno = ERROR_INVALID_HANDLE; return 0; }
    *written = (DWORD)fwrite(data, 1, size, h->raw);
    return *written == size;
}

BOOL EndPagePrinter(void *printer) { HANDLE_DATA *h = printer; if (!h || !h->raw) { errno = ERROR_INVALID_HANDLE; return 0; } return 1; }

BOOL EndDocPrinter(void *printer) {
    HANDLE_DATA *h = printer;
    if (!h || !h->raw) { errno = ERROR_INVALID_HANDLE; return 0; }
    fclose(h->raw);
    h->raw = NULL;
    record_job(h);
    return 1;
}

static struct timespec printers_changed_at(void) {
    char path[4096];
    struct stat info;
    path_of(path, sizeof path, "printers");
    struct timespec none = { 0, 0 };
    return stat(path, &info) == 0 ? info.st_mtim : none;
}

void *FindFirstPrinterChangeNotification(void *printer, DWORD filter, DWORD options, void *reserved) {
    (void)filter; (void)options; (void)reserved;
    HANDLE_DATA *p = printer;
    if (!p || p->kind != 1) { errno = ERROR_INVALID_HANDLE; return (void *)-1; }
    HANDLE_DATA *h = calloc(1, sizeof *h);
    h->kind = 3;
    h->seen = printers_changed_at();
    return h;
}

BOOL FindNextPrinterChangeNotification(void *change, DWORD *what, void *options, void **info) {
    (void)options;
    HANDLE_DATA *h = change;
    if (!h || h->kind != 3) { errno = ERROR_INVALID_HANDLE; return 0; }
    h->seen = printers_changed_at();
    if (what) *what = 0x000000FF; /* PRINTER_CHANGE_PRINTER */
    if (info) *info = NULL;
    return 1;
}

BOOL FindClosePrinterChangeNotification(void *change) {
    HANDLE_DATA *h = change;
    if (!h || h->kind != 3) { errno = ERROR_INVALID_HANDLE; return 0; }
    free(h);
    return 1;
}

/* ---- kernel32.dll ---- */

DWORD WaitForSingleObject(void *handle, DWORD milliseconds) {
    HANDLE_DATA *h = handle;
    if (!h || h->kind != 3) { errno = ERROR_INVALID_HANDLE; return 0xFFFFFFFF; }
    for (DWORD waited = 0;; waited += 100) {
        struct timespec now = printers_changed_at();
        if (now.tv_sec != h->seen.tv_sec || now.tv_nsec != h->seen.tv_nsec) return 0; /* WAIT_OBJECT_0 */
        if (milliseconds != 0xFFFFFFFF && waited >= milliseconds) return 0x102; /* WAIT_TIMEOUT */
        usleep(100000);
    }
}

/* ---- gdi32.dll ---- */

void *CreateDCW(const WCHAR *driver, const WCHAR *device, const WCHAR *port, const DEVMODEW *mode) {
    (void)driver; (void)port;
    char name[MAX_NAME];
    to_utf8(device, name, sizeof name);
    if (!printer_exists(name)) { errno = ERROR_INVALID_PRINTER_NAME; return NULL; }
    HANDLE_DATA *h = calloc(1, sizeof *h);
    h->kind = 2;
    snprintf(h->name, sizeof h->name, "%s", name);
    if (mode) h->mode = *mode; else default_mode(&h->mode, name);
    double width_mm = h->mode.dmPaperSize == 1 ? 215.9 : h->mode.dmPaperSize == 0 && h->mode.dmPaperWidth > 0 ? h->mode.dmPaperWidth / 10.0 : 210;
    double height_mm = h->mode.dmPaperSize == 1 ? 279.4 : h->mode.dmPaperSize == 0 && h->mode.dmPaperLength > 0 ? h->mode.dmPaperLength / 10.0 : 297;
    h->width = (int)(width_mm / 25.4 * DPI + 0.5);
    h->height = (int)(height_mm / 25.4 * DPI + 0.5);
    if (h->mode.dmOrientation == 2) { int t = h->width; h->width = h->height; h->height = t; }
    return h;
}

BOOL DeleteDC(void *dc) {
    HANDLE_DATA *h = dc;
    if (!h || h->kind != 2) { errno = ERROR_INVALID_HANDLE; return 0; }
    free(h->canvas);
    free(h);
    return 1;
}

int GetDeviceCaps(void *dc, int index) {
    HANDLE_DATA *h = dc;
    if (!h || h->kind != 2) return 0;
    switch (index) {
    case 8: return h->width - 2 * MARGIN;   /* HORZRES */
    case 10: return h->height - 2 * MARGIN; /* VERTRES */
    case 110: return h->width;              /* PHYSICALWIDTH */
    case 111: return h->height;             /* PHYSICALHEIGHT */
    case 112: case 113: return MARGIN;      /* PHYSICALOFFSETX, PHYSICALOFFSETY */
    case 88: case 90: return DPI;           /* LOGPIXELSX, LOGPIXELSY */
    default: return 0;
    }
}

int StartDocW(void *dc, const DOCINFOW *info) {
    HANDLE_DATA *h = dc;
    if (!h || h->kind != 2 || !info) { errno = ERROR_INVALID_HANDLE; return 0; }
    to_utf8(info->lpszDocName, h->document, sizeof h->document);
    h->job = next_job();
    h->page = 0;
    return (int)h->job;
}

int StartPage(void *dc) {
    HANDLE_DATA *h = dc;
    if (!h || h->kind != 2 || !h->job) { errno = ERROR_INVALID_HANDLE; return 0; }
    free(h->canvas);
    h->canvas = malloc((size_t)h->width * h->height * 3);
    memset(h->canvas, 255, (size_t)h->width * h->height * 3);
    h->page++;
    return 1;
}

int StretchDIBits(void *dc, int x, int y, int width, int height, int source_x, int source_y, int source_width,
                  int source_height, const void *bits, const BITMAPINFOHEADER *info, unsigned usage, DWORD rop) {
    (void)usage; (void)rop;
    HANDLE_DATA *h = dc;
    if (!h || h->kind != 2 || !h->canvas || !bits || !info || (info->biBitCount != 32 && info->biBitCount != 24)) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    int bytes = info->biBitCount / 8, bitmap_height = info->biHeight < 0 ? -info->biHeight : info->biHeight;
    int stride = ((info->biWidth * bytes) + 3) & ~3;
    for (int row = 0; row < height; row++) {
        int target_y = MARGIN + y + row;
        if (target_y < MARGIN || target_y >= h->height - MARGIN) continue;
        int sy = source_y + (int)((long long)row * source_height / height);
        if (info->biHeight > 0) sy = bitmap_height - 1 - sy;
        const unsigned char *line = (const unsigned char *)bits + (size_t)sy * stride;
        for (int column = 0; column < width; column++) {
            int target_x = MARGIN + x + column;
            if (target_x < MARGIN || target_x >= h->width - MARGIN) continue;
            const unsigned char *pixel = line + (size_t)(source_x + (int)((long long)column * source_width / width)) * bytes;
            unsigned char *out = h->canvas + ((size_t)target_y * h->width + target_x) * 3;
            out[0] = pixel[0]; out[1] = pixel[1]; out[2] = pixel[2]; /* BGR */
        }
    }
    return height;
}

static void put32(FILE *f, uint32_t v) { fputc(v & 255, f); fputc(v >> 8 & 255, f); fputc(v >> 16 & 255, f); fputc(v >> 24, f); }
static void put16(FILE *f, uint16_t v) { fputc(v & 255, f); fputc(v >> 8, f); }

int EndPage(void *dc) {
    HANDLE_DATA *h = dc;
    if (!h || h->kind != 2 || !h->canvas) { errno = ERROR_INVALID_HANDLE; return 0; }
    int stride = (h->width * 3 + 3) & ~3, copies = h->mode.dmCopies < 1 ? 1 : h->mode.dmCopies;
    for (int copy = 1; copy <= copies; copy++) {
        char suffix[64], path[4096];
        snprintf(suffix, sizeof suffix, "-copy%d-page%d.bmp", copy, h->page);
        output_name(path, sizeof path, h->job, h->document, suffix);
        FILE *f = fopen(path, "wb");
        if (!f) return 0;
        fputc('B', f); fputc('M', f); put32(f, 54 + stride * h->height); put32(f, 0); put32(f, 54);
        put32(f, 40); put32(f, (uint32_t)h->width); put32(f, (uint32_t)h->height); put16(f, 1); put16(f, 24);
        put32(f, 0); put32(f, stride * h->height); put32(f, 2835); put32(f, 2835); put32(f, 0); put32(f, 0);
        for (int row = h->height - 1; row >= 0; row--) {
            fwrite(h->canvas + (size_t)row * h->width * 3, 1, (size_t)h->width * 3, f);
            for (int pad = h->width * 3; pad < stride; pad++) fputc(0, f);
        }
        fclose(f);
    }
    free(h->canvas);
    h->canvas = NULL;
    return 1;
}

int EndDoc(void *dc) {
    HANDLE_DATA *h = dc;
    if (!h || h->kind != 2 || !h->job) { errno = ERROR_INVALID_HANDLE; return 0; }
    record_job(h);
    h->job = 0;
    return 1;
}

int AbortDoc(void *dc) {
    HANDLE_DATA *h = dc;
    if (!h || h->kind != 2) { errno = ERROR_INVALID_HANDLE; return 0; }
    h->job = 0;
    return 1;
}
