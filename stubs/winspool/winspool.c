/*
 * Stand-in (stub) for the Windows print spooler API, winspool.drv, for Linux.
 *
 * Only the entry points that WindowsDeviceDiscovery and WindowsRawPrinter call through
 * DllImport("winspool.drv"): EnumPrintersW (level 2), GetDefaultPrinterW, OpenPrinterW,
 * StartDocPrinterW (level 1, datatype RAW), StartPagePrinter, WritePrinter, EndPagePrinter,
 * EndDocPrinter and ClosePrinter.
 *
 * The printers come from the text file named by WINSPOOL_PRINTERS, read again on every call, one
 * printer a line (UTF-8), fields separated by '|':
 *     name|port|driver|status|attributes|default
 * status and attributes are the spooler's PRINTER_STATUS_* and PRINTER_ATTRIBUTE_* bits (decimal or
 * 0x hex, empty = 0); default is 1 for the default printer. Empty lines and lines starting with '#'
 * are skipped.
 *
 * Each raw job is written whole, at EndDocPrinter, to a new file in the folder named by
 * WINSPOOL_SPOOL: "<printer>-<pid>-<job>-<document>.raw" (names reduced to letters, digits, '.' and
 * '-', other runs become '_').
 *
 * Windows strings are UTF-16 (16-bit WCHAR), not Linux's 32-bit wchar_t, and BOOL is a 32-bit int.
 */
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;

/* The x64 layout of PRINTER_INFO_2W, as the C# PrinterInfo2 reads it by fixed offsets. */
typedef struct {
    WCHAR *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    WCHAR *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    DWORD Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2W;
_Static_assert(sizeof(PRINTER_INFO_2W) == 136, "PRINTER_INFO_2W must have the x64 layout");

typedef struct {
    WCHAR *pDocName, *pOutputFile, *pDatatype;
} DOC_INFO_1W;

struct printer {
    char *name, *port, *driver;
    DWORD status, attributes;
    int is_default;
};

#define HANDLE_MAGIC 0x57535052u

struct handle {
    DWORD magic;
    char *printer;   /* already reduced for a file name */
    char *document;
    DWORD job;
    int in_doc, in_page;
    uint8_t *data;
    size_t length, capacity;
};

static DWORD last_job;

/* ---- printers file --------------------------------------------------------------------------- */

static char *field(char **cursor)
{
    char *start = *cursor;
    if (start == NULL) return strdup("");
    char *bar = strchr(start, '|');
    if (bar != NULL) { *bar = '\0'; *cursor = bar + 1; } else { *cursor = NULL; }
    return strdup(start);
}

static void free_printers(struct printer *list, size_t count)
{
    for (size_t i = 0; i < count; i++) {
        free(list[i].name); free(list[i].port); free(list[i].driver);
    }
    free(list);
}

/* Returns the printers of the file; none when the variable or the file is missing. */
static struct printer *load_printers(size_t *count)
{
    struct printer *list = NULL;
    size_t capacity = 0;
    *count = 0;
    const char *path = getenv("WINSPOOL_PRINTERS");
    FILE *file = path != NULL ? fopen(path, "r") : NULL;
    if (file == NULL) return NULL;

    char *line = NULL;
    size_t size = 0;
    while (getline(&line, &size, file) != -1) {
        line[strcspn(line, "\r\n")] = '\0';
        if (line[0] == '\0' || line[0] == '#') continue;
        if (*count == capacity) {
            capacity = capacity ? capacity * 2 : 8;
            list = realloc(list, capacity * sizeof *list);
        }
        char *cursor = line;
        struct printer *p = &list[(*count)++];
        p->name = field(&cursor);
        p->port = field(&cursor);
        p->driver = field(&cursor);
        char *status = field(&cursor), *attributes = field(&cursor), *is_default = field(&cursor);
        p->status = (DWORD)strtoul(status, NULL, 0);
        p->attributes = (DWORD)strtoul(attributes, NULL, 0);
        p->is_default = strtol(is_default, NULL, 10) != 0;
        free(status); free(attributes); free(is_default);
    }
    free(line);
    fclose(file);
    return list;
}

/* ---- strings --------------------------------------------------------------------------------- */

/* UTF-8 to UTF-16; returns the units needed with the terminator, and writes them when dst is set. */
static size_t to_utf16(const char *text, WCHAR *dst)
{
    const unsigned char *p = (const unsigned char *)text;
    size_t n = 0;
    while (*p) {
        uint32_t c;
        int extra;
        if (*p < 0x80) { c = *p; extra = 0; }
        else if ((*p & 0xE0) == 0xC0) { c = *p & 0x1F; extra = 1; }
        else if ((*p & 0xF0) == 0xE0) { c = *p & 0x0F; extra = 2; }
        else if ((*p & 0xF8) == 0xF0) { c = *p & 0x07; extra = 3; }
        else { c = 0xFFFD; extra = 0; }
        p++;
        for (; extra > 0 && (*p & 0xC0) == 0x80; extra--, p++) c = (c << 6) | (*p & 0x3F);
        if (extra > 0) c = 0xFFFD;
        if (c >= 0x10000) {
            if (dst) { dst[n] = (WCHAR)(0xD800 | ((c - 0x10000) >> 10)); dst[n + 1] = (WCHAR)(0xDC00 | ((c - 0x10000) & 0x3FF)); }
            n += 2;
        } else {
            if (dst) dst[n] = (WCHAR)c;
            n++;
        }
    }
    if (dst) dst[n] = 0;
    return n + 1;
}

/* Printer names compare as Windows does, without regard to case (ASCII and Latin-1 letters). */
static WCHAR fold(WCHAR c)
{
    if (c >= 'a' && c <= 'z') return c - 32;
    if (c >= 0xE0 && c <= 0xFE && c != 0xF7) return c - 32;
    return c;
}

static int same_name(const WCHAR *wanted, const char *name)
{
    WCHAR *known = malloc(to_utf16(name, NULL) * sizeof(WCHAR));
    to_utf16(name, known);
    size_t i = 0;
    while (wanted[i] != 0 && fold(wanted[i]) == fold(known[i])) i++;
    int same = wanted[i] == known[i];
    free(known);
    return same;
}

/* A name fit for a file: letters, digits, '.' and '-' stay, every other run becomes one '_'. */
static char *file_part(const WCHAR *wide, const char *narrow)
{
    size_t length = 0;
    if (wide) while (wide[length]) length++;
    else length = strlen(narrow);
    char *out = malloc(length + 1), *o = out;
    for (size_t i = 0; i < length; i++) {
        unsigned c = wide ? wide[i] : (unsigned char)narrow[i];
        int keep = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '.' || c == '-';
        if (keep) *o++ = (char)c;
        else if (o == out || o[-1] != '_') *o++ = '_';
    }
    *o = '\0';
    return out;
}

static int is_raw(const WCHAR *datatype)
{
    static const char raw[] = "RAW";
    for (int i = 0; i < 4; i++) {
        if (fold(datatype[i]) != (WCHAR)raw[i]) return 0;
    }
    return 1;
}

static struct handle *valid(void *h)
{
    struct handle *handle = h;
    return handle != NULL && handle->magic == HANDLE_MAGIC ? handle : NULL;
}

/* ---- enumeration ----------------------------------------------------------------------------- */

/* Level 2 only. Records first, their strings after them in the same buffer. A buffer smaller than
 * needed (the first call passes none) fails with *needed set. */
BOOL EnumPrintersW(DWORD flags, WCHAR *name, DWORD level, uint8_t *buffer, DWORD size, DWORD *needed, DWORD *returned)
{
    (void)flags; (void)name;
    *needed = 0;
    *returned = 0;
    if (level != 2) return 0;

    size_t count;
    struct printer *list = load_printers(&count);
    size_t total = count * sizeof(PRINTER_INFO_2W);
    for (size_t i = 0; i < count; i++) {
        total += (to_utf16(list[i].name, NULL) + to_utf16(list[i].port, NULL) + to_utf16(list[i].driver, NULL)) * sizeof(WCHAR);
    }
    *needed = (DWORD)total;
    if (buffer == NULL || size < total) {
        free_printers(list, count);
        return count == 0;
    }

    memset(buffer, 0, count * sizeof(PRINTER_INFO_2W));
    PRINTER_INFO_2W *records = (PRINTER_INFO_2W *)buffer;
    WCHAR *strings = (WCHAR *)(buffer + count * sizeof(PRINTER_INFO_2W));
    for (size_t i = 0; i < count; i++) {
        records[i].pPrinterName = strings;
        strings += to_utf16(list[i].name, strings);
        records[i].pPortName = strings;
        strings += to_utf16(list[i].port, strings);
        records[i].pDriverName = strings;
        strings += to_utf16(list[i].driver, strings);
        records[i].Status = list[i].status;
        records[i].Attributes = list[i].attributes;
    }
    *returned = (DWORD)count;
    free_printers(list, count);
    return 1;
}

/* *length in characters with the terminator; too small (or no buffer) fails with it set. Without a
 * default printer it fails and leaves *length alone. */
BOOL GetDefaultPrinterW(WCHAR *buffer, DWORD *length)
{
    size_t count;
    struct printer *list = load_printers(&count);
    BOOL found = 0;
    for (size_t i = 0; i < count; i++) {
        if (!list[i].is_default) continue;
        size_t needed = to_utf16(list[i].name, NULL);
        if (buffer != NULL && *length >= needed) {
            to_utf16(list[i].name, buffer);
            found = 1;
        }
        *length = (DWORD)needed;
        break;
    }
    free_printers(list, count);
    return found;
}

/* ---- raw jobs -------------------------------------------------------------------------------- */

/* Opens only a printer that the file lists. */
BOOL OpenPrinterW(WCHAR *name, void **printer, void *defaults)
{
    (void)defaults;
    *printer = NULL;
    if (name == NULL) return 0;

    size_t count;
    struct printer *list = load_printers(&count);
    for (size_t i = 0; i < count; i++) {
        if (same_name(name, list[i].name)) {
            struct handle *handle = calloc(1, sizeof *handle);
            handle->magic = HANDLE_MAGIC;
            handle->printer = file_part(NULL, list[i].name);
            *printer = handle;
            break;
        }
    }
    free_printers(list, count);
    return *printer != NULL;
}

/* Level 1, datatype RAW (or none); returns the job number, 0 on failure. */
DWORD StartDocPrinterW(void *printer, DWORD level, DOC_INFO_1W *document)
{
    struct handle *handle = valid(printer);
    if (handle == NULL || handle->in_doc || level != 1 || document == NULL) return 0;
    if (document->pDatatype != NULL && !is_raw(document->pDatatype)) return 0;
    const char *spool = getenv("WINSPOOL_SPOOL");
    if (spool == NULL || *spool == '\0') return 0;

    free(handle->document);
    handle->document = file_part(document->pDocName ? document->pDocName : (WCHAR[]){0}, NULL);
    handle->job = __atomic_add_fetch(&last_job, 1, __ATOMIC_SEQ_CST);
    handle->in_doc = 1;
    handle->length = 0;
    return handle->job;
}

BOOL StartPagePrinter(void *printer)
{
    struct handle *handle = valid(printer);
    if (handle == NULL || !handle->in_doc || handle->in_page) return 0;
    handle->in_page = 1;
    return 1;
}

BOOL WritePrinter(void *printer, const void *bytes, DWORD count, DWORD *written)
{
    struct handle *handle = valid(printer);
    *written = 0;
    if (handle == NULL || !handle->in_doc) return 0;
    if (handle->length + count > handle->capacity) {
        handle->capacity = (handle->length + count) * 2;
        handle->data = realloc(handle->data, handle->capacity);
    }
    memcpy(handle->data + handle->length, bytes, count);
    handle->length += count;
    *written = count;
    return 1;
}

BOOL EndPagePrinter(void *printer)
{
    struct handle *handle = valid(printer);
    if (handle == NULL || !handle->in_page) return 0;
    handle->in_page = 0;
    return 1;
}

/* Writes the job to a hidden file and renames it, so the spool folder never shows half a job. */
BOOL EndDocPrinter(void *printer)
{
    struct handle *handle = valid(printer);
    if (handle == NULL || !handle->in_doc) return 0;
    handle->in_doc = 0;
    handle->in_page = 0;

    const char *spool = getenv("WINSPOOL_SPOOL");
    if (spool == NULL || *spool == '\0') return 0;
    mkdir(spool, 0777);

    char name[1024], path[4096], part[4096];
    snprintf(name, sizeof name, "%s-%d-%u-%s.raw", handle->printer, (int)getpid(), handle->job, handle->document);
    snprintf(path, sizeof path, "%s/%s", spool, name);
    snprintf(part, sizeof part, "%s/.%s.part", spool, name);

    int fd = open(part, O_WRONLY | O_CREAT | O_EXCL, 0644);
    if (fd < 0) return 0;
    size_t done = 0;
    while (done < handle->length) {
        ssize_t n = write(fd, handle->data + done, handle->length - done);
        if (n <= 0) break;
        done += (size_t)n;
    }
    int ok = close(fd) == 0 && done == handle->length && rename(part, path) == 0;
    if (!ok) unlink(part);
    return ok;
}

/* A job still open when the printer closes is dropped. */
BOOL ClosePrinter(void *printer)
{
    struct handle *handle = valid(printer);
    if (handle == NULL) return 0;
    handle->magic = 0;
    free(handle->printer);
    free(handle->document);
    free(handle->data);
    free(handle);
    return 1;
}
