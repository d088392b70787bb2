/* Stand-in for the Windows print spooler (winspool.drv) on a machine that has none. Built as
 * libwinspool.drv.so, which Mono loads for DllImport("winspool.drv"). It exports only what
 * NativePrinter calls, with the Windows x64 structure layouts, and keeps its state in the plain
 * text file that the SPOOLER_STATE environment variable names (see README.md), read at each call
 * and written back on each change. While a queue is not paused, its jobs that are neither paused
 * nor spooling print: the next call finds them gone. */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/file.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;

enum { INSUFFICIENT_BUFFER = 122, INVALID_PRINTER_NAME = 1801, INVALID_PARAMETER = 87,
       INVALID_LEVEL = 124, INVALID_HANDLE = 6, ACCESS_DENIED = 5, SERVER_UNAVAILABLE = 1722 };

typedef struct { WCHAR *PrinterName, *ServerName; DWORD Attributes; } PRINTER_INFO_4W;
typedef struct {
    WCHAR *ServerName, *PrinterName, *ShareName, *PortName, *DriverName, *Comment, *Location;
    void *DevMode; WCHAR *SepFile, *PrintProcessor, *Datatype, *Parameters; void *SecurityDescriptor;
    DWORD Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, Jobs, AveragePPM;
} PRINTER_INFO_2W;
typedef struct { uint16_t Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds; } SYSTEMTIME;
typedef struct {
    DWORD JobId;
    WCHAR *PrinterName, *MachineName, *UserName, *Document, *NotifyName, *Datatype, *PrintProcessor,
        *Parameters, *DriverName;
    void *DevMode; WCHAR *Status; void *SecurityDescriptor;
    DWORD StatusBits, Priority, Position, StartTime, UntilTime, TotalPages, Size;
    SYSTEMTIME Submitted;
    DWORD Time, PagesPrinted;
} JOB_INFO_2W;
/* DEVMODEW: dmSize at 68, dmFields at 72, dmCopies at 86, dmColor at 92, dmDuplex at 94. */
enum { DEVMODE_SIZE = 220, DM_COPIES = 0x100, DM_COLOR = 0x800, DM_DUPLEX = 0x1000 };

/* The state: one record a line, fields split by '|'. Comments and blank lines are kept. */
typedef struct { int n; char *f[16]; char *text; } Line;
static Line *lines;
static int count;
static FILE *file;
static pthread_mutex_t mutex = PTHREAD_MUTEX_INITIALIZER;

static int is(Line *l, const char *kind) { return l->n > 0 && strcmp(l->f[0], kind) == 0; }
static const char *field(Line *l, int i) { return i < l->n ? l->f[i] : ""; }
static DWORD number(Line *l, int i) { return (DWORD)strtoul(field(l, i), NULL, 0); }

static void save(void)
{
    rewind(file);
    for (int i = 0; i < count; i++) {
        for (int j = 0; j < lines[i].n; j++) fprintf(file, j ? "|%s" : "%s", lines[i].f[j]);
        fputc('\n', file);
    }
    fflush(file);
    if (ftruncate(fileno(file), ftell(file)) != 0) perror("spooler state");
}

/* Locks and reads the state, then prints the jobs of every queue that is not paused. */
static void load(void)
{
    pthread_mutex_lock(&mutex);
    const char *path = getenv("SPOOLER_STATE");
    file = path ? fopen(path, "r+") : NULL;
    if (file) flock(fileno(file), LOCK_EX);
    count = 0; lines = NULL;
    char *text = NULL; size_t size = 0;
    while (file && getline(&text, &size, file) >= 0) {
        text[strcspn(text, "\r\n")] = 0;
        lines = realloc(lines, (count + 1) * sizeof(Line));
        Line *l = &lines[count++]; l->n = 0;
        char *rest = l->text = strdup(text);
        if (*rest == '#' || *rest == 0) { l->f[l->n++] = rest; continue; }  /* kept as it is */
        for (char *part; l->n < 16 && (part = strsep(&rest, "|")) != NULL;) l->f[l->n++] = part;
    }
    free(text);
    int printed = 0;
    for (int i = 0; i < count; i++)
        if (is(&lines[i], "printer") && !(number(&lines[i], 4) & 0x1))
            for (int j = 0; j < count; j++)
                if (is(&lines[j], "job") && strcasecmp(lines[j].f[1], lines[i].f[1]) == 0 && !(number(&lines[j], 5) & 0x9))
                    lines[j].n = 0, printed = 1;
    if (printed) {
        int kept = 0;
        for (int i = 0; i < count; i++) if (lines[i].n > 0) lines[kept++] = lines[i]; else free(lines[i].text);
        count = kept; save();
    }
}

/* Sets the last error that Marshal.GetLastWin32Error reads (errno under Mono) and unlocks. */
static BOOL done(BOOL ok, int error)
{
    if (file) fclose(file);
    for (int i = 0; i < count; i++) free(lines[i].text);
    file = NULL; free(lines);
    pthread_mutex_unlock(&mutex);
    if (!ok) errno = error;
    return ok;
}

static Line *printer(const char *name)
{
    for (int i = 0; i < count; i++) if (is(&lines[i], "printer") && strcasecmp(lines[i].f[1], name) == 0) return &lines[i];
    return NULL;
}

static char *utf8(const WCHAR *s)
{
    size_t n = 0;
    for (const WCHAR *p = s; p && *p; p++) n += 4;
    char *out = malloc(n + 1), *o = out;
    for (; s && *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) *o++ = 0xC0 | c >> 6, *o++ = 0x80 | (c & 63);
        else if (c < 0x10000) *o++ = 0xE0 | c >> 12, *o++ = 0x80 | ((c >> 6) & 63), *o++ = 0x80 | (c & 63);
        else *o++ = 0xF0 | c >> 18, *o++ = 0x80 | ((c >> 12) & 63), *o++ = 0x80 | ((c >> 6) & 63), *o++ = 0x80 | (c & 63);
    }
    *o = 0;
    return out;
}

/* Packs structures and their strings into the caller's buffer; with no base it only counts. */
typedef struct { char *base; size_t used; } Pack;
static void *room(Pack *p, size_t bytes)
{
    p->used = (p->used + 7) & ~(size_t)7;
    void *at = p->base ? p->base + p->used : NULL;
    p->used += bytes;
    return at;
}
static WCHAR *text16(Pack *p, const char *s)
{
    const unsigned char *u = (const unsigned char *)s; size_t n = 1;
    for (const unsigned char *q = u; *q; q++) if ((*q & 0xC0) != 0x80) n += *q >= 0xF0 ? 2 : 1;
    WCHAR *out = room(p, n * 2), *o = out;
    if (!out) return NULL;
    while (*u) {
        uint32_t c = *u < 0x80 ? *u++ : *u < 0xE0 ? (*u++ & 31) : *u < 0xF0 ? (*u++ & 15) : (*u++ & 7);
        while ((*u & 0xC0) == 0x80) c = c << 6 | (*u++ & 63);
        if (c >= 0x10000) c -= 0x10000, *o++ = 0xD800 + (c >> 10), c = 0xDC00 + (c & 0x3FF);
        *o++ = c;
    }
    *o = 0;
    return out;
}

/* Runs fill twice, counting and then writing, as the Windows calls do with a caller's buffer. */
static BOOL deliver(void (*fill)(Pack *, void *), void *arg, void *buffer, DWORD bytes, DWORD *needed)
{
    Pack p = { NULL, 0 };
    fill(&p, arg);
    *needed = (DWORD)p.used;
    if (p.used > bytes || (p.used && !buffer)) return done(0, INSUFFICIENT_BUFFER);
    memset(buffer, 0, p.used);
    p.base = buffer; p.used = 0;
    fill(&p, arg);
    return done(1, 0);
}

typedef struct { DWORD level; char *host; DWORD found; } Enum;
static void fill_printers(Pack *p, void *arg)
{
    Enum *e = arg; e->found = 0;
    for (int i = 0; i < count; i++) e->found += e->host ? is(&lines[i], "share") && strcasecmp(lines[i].f[1], e->host) == 0 : is(&lines[i], "printer");
    void *all = room(p, e->found * (e->level == 4 ? sizeof(PRINTER_INFO_4W) : sizeof(PRINTER_INFO_2W)));
    int k = 0;
    for (int i = 0; i < count; i++) {
        Line *l = &lines[i];
        if (e->host && is(l, "share") && strcasecmp(l->f[1], e->host) == 0) {
            PRINTER_INFO_2W *q = all ? (PRINTER_INFO_2W *)all + k : NULL;
            char server[300], name[600];
            snprintf(server, sizeof server, "\\\\%s", l->f[1]);
            snprintf(name, sizeof name, "%s\\%s", server, field(l, 2));
            WCHAR *s = text16(p, server), *n = text16(p, name), *sh = text16(p, field(l, 2)), *d = text16(p, field(l, 3));
            if (q) q->ServerName = s, q->PrinterName = n, q->ShareName = sh, q->DriverName = d, q->Attributes = 0x8 | 0x10;
            k++;
        } else if (!e->host && is(l, "printer")) {
            PRINTER_INFO_4W *q = all ? (PRINTER_INFO_4W *)all + k : NULL;
            /* A connection is named \\server\share, and its server is the part before the share. */
            char server[300] = "";
            if (strncmp(l->f[1], "\\\\", 2) == 0) snprintf(server, sizeof server, "%.*s", (int)strcspn(l->f[1] + 2, "\\") + 2, l->f[1]);
            WCHAR *n = text16(p, l->f[1]), *s = *server ? text16(p, server) : NULL;
            if (q) q->PrinterName = n, q->ServerName = s, q->Attributes = *server ? 0x10 : 0x40;
            k++;
        }
    }
}

BOOL EnumPrintersW(DWORD flags, WCHAR *name, DWORD level, void *buffer, DWORD bytes, DWORD *needed, DWORD *returned)
{
    load();
    Enum e = { level, NULL, 0 };
    char *n = utf8(name);
    *returned = 0;
    /* PRINTER_ENUM_NAME with \\HOST lists what that host shares; else the local printers and
     * connections at level 4. */
    if ((flags & 0x8) && *n) {
        if (level != 2 || strncmp(n, "\\\\", 2) != 0) { free(n); return done(0, INVALID_PARAMETER); }
        e.host = n + 2;
        int known = 0;
        for (int i = 0; i < count; i++) known |= is(&lines[i], "share") && strcasecmp(lines[i].f[1], e.host) == 0;
        if (!known) { free(n); return done(0, SERVER_UNAVAILABLE); }
    } else if (level != 4) { free(n); return done(0, INVALID_LEVEL); }
    BOOL ok = deliver(fill_printers, &e, buffer, bytes, needed);
    if (ok) *returned = e.found;
    free(n);
    return ok;
}

typedef struct { char *name; } Handle;

BOOL OpenPrinter2W(WCHAR *name, void **handle, void *defaults, void *options)
{
    load();
    char *n = utf8(name);
    Line *l = printer(n);
    if (!l || strcmp(field(l, 5), "denied") == 0) { free(n); return done(0, l ? ACCESS_DENIED : INVALID_PRINTER_NAME); }
    Handle *h = malloc(sizeof(Handle));
    h->name = n; *handle = h;
    return done(1, 0);
}

BOOL ClosePrinter(void *handle)
{
    if (!handle) { errno = INVALID_HANDLE; return 0; }
    free(((Handle *)handle)->name); free(handle);
    return 1;
}

static DWORD jobs_of(const char *name)
{
    DWORD n = 0;
    for (int i = 0; i < count; i++) n += is(&lines[i], "job") && strcasecmp(lines[i].f[1], name) == 0;
    return n;
}

static void fill_printer(Pack *p, void *arg)
{
    Line *l = arg;
    PRINTER_INFO_2W *q = room(p, sizeof(PRINTER_INFO_2W));
    WCHAR *n = text16(p, l->f[1]), *d = text16(p, field(l, 2)), *port = text16(p, field(l, 3)), *empty = text16(p, "");
    if (q) *q = (PRINTER_INFO_2W){ .PrinterName = n, .DriverName = d, .PortName = port, .ShareName = empty,
        .Attributes = 0x40, .Status = number(l, 4), .Jobs = jobs_of(l->f[1]) };
}

BOOL GetPrinterW(void *handle, DWORD level, void *buffer, DWORD bytes, DWORD *needed)
{
    load();
    Line *l = handle ? printer(((Handle *)handle)->name) : NULL;
    if (!l) return done(0, handle ? INVALID_PRINTER_NAME : INVALID_HANDLE);
    if (level != 2) return done(0, INVALID_LEVEL);
    return deliver(fill_printer, l, buffer, bytes, needed);
}

typedef struct { const char *name; DWORD first, wanted, found; } Jobs;
static void fill_jobs(Pack *p, void *arg)
{
    Jobs *j = arg;
    DWORD all = jobs_of(j->name);
    j->found = j->first >= all ? 0 : all - j->first < j->wanted ? all - j->first : j->wanted;
    JOB_INFO_2W *q = room(p, j->found * sizeof(JOB_INFO_2W));
    DWORD seen = 0, k = 0;
    for (int i = 0; i < count && k < j->found; i++) {
        Line *l = &lines[i];
        if (!is(l, "job") || strcasecmp(l->f[1], j->name) != 0 || seen++ < j->first) continue;
        /* job|PRINTER|ID|DOCUMENT|USER|STATUS|PAGES|BYTES|SUBMITTED|COLOR|DUPLEX|COPIES */
        WCHAR *printer = text16(p, l->f[1]), *document = text16(p, field(l, 3)), *user = text16(p, field(l, 4));
        int color = atoi(field(l, 9)), duplex = atoi(field(l, 10)), copies = atoi(field(l, 11));
        unsigned char *mode = color || duplex || copies ? room(p, DEVMODE_SIZE) : NULL;
        if (!q) continue;
        JOB_INFO_2W *r = q + k++;
        SYSTEMTIME t = { 0 };
        sscanf(field(l, 8), "%hu-%hu-%huT%hu:%hu:%hu", &t.Year, &t.Month, &t.Day, &t.Hour, &t.Minute, &t.Second);
        *r = (JOB_INFO_2W){ .JobId = number(l, 2), .PrinterName = printer, .Document = document, .UserName = user,
            .DevMode = mode, .StatusBits = number(l, 5), .Position = k, .TotalPages = number(l, 6),
            .Size = number(l, 7), .Submitted = t };
        if (mode) {
            DWORD fields = (copies ? DM_COPIES : 0) | (color ? DM_COLOR : 0) | (duplex ? DM_DUPLEX : 0);
            uint16_t size = DEVMODE_SIZE, c = copies, m = color, d = duplex;
            memcpy(mode + 68, &size, 2); memcpy(mode + 72, &fields, 4);
            memcpy(mode + 86, &c, 2); memcpy(mode + 92, &m, 2); memcpy(mode + 94, &d, 2);
        }
    }
}

BOOL EnumJobsW(void *handle, DWORD first, DWORD wanted, DWORD level, void *buffer, DWORD bytes, DWORD *needed, DWORD *returned)
{
    load();
    *returned = 0;
    Line *l = handle ? printer(((Handle *)handle)->name) : NULL;
    if (!l) return done(0, handle ? INVALID_PRINTER_NAME : INVALID_HANDLE);
    if (level != 2) return done(0, INVALID_LEVEL);
    Jobs j = { l->f[1], first, wanted, 0 };
    BOOL ok = deliver(fill_jobs, &j, buffer, bytes, needed);
    if (ok) *returned = j.found;
    return ok;
}

/* PRINTER_CONTROL_PAUSE 1 sets the paused bit, PRINTER_CONTROL_RESUME 2 clears it. */
BOOL SetPrinterW(void *handle, DWORD level, void *buffer, DWORD command)
{
    load();
    Line *l = handle ? printer(((Handle *)handle)->name) : NULL;
    if (!l) return done(0, handle ? INVALID_PRINTER_NAME : INVALID_HANDLE);
    if (level != 0 || (command != 1 && command != 2)) return done(0, INVALID_PARAMETER);
    static char status[16];
    snprintf(status, sizeof status, "%u", command == 1 ? number(l, 4) | 0x1 : number(l, 4) & ~0x1u);
    l->f[4] = status;
    save();
    return done(1, 0);
}

/* JOB_CONTROL_RESUME 2 clears the job's paused bit, JOB_CONTROL_DELETE 5 removes the job. */
BOOL SetJobW(void *handle, DWORD id, DWORD level, void *buffer, DWORD command)
{
    load();
    Line *l = handle ? printer(((Handle *)handle)->name) : NULL;
    if (!l) return done(0, handle ? INVALID_PRINTER_NAME : INVALID_HANDLE);
    for (int i = 0; i < count; i++) {
        Line *j = &lines[i];
        if (!is(j, "job") || strcasecmp(j->f[1], l->f[1]) != 0 || number(j, 2) != id) continue;
        if (level != 0 || (command != 2 && command != 5)) break;
        static char status[16];
        snprintf(status, sizeof status, "%u", number(j, 5) & ~0x1u);
        if (command == 2) j->f[5] = status;
        else free(j->text), memmove(j, j + 1, (--count - i) * sizeof(Line));
        save();
        return done(1, 0);
    }
    return done(0, INVALID_PARAMETER);
}
