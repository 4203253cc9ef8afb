/*
 * Stand-in for the vendor diagnostics/logging library "NnuShared" that the server
 * calls through P/Invoke (src/CCRSLogger.cs). Written from the calls in CCRSLogger.cs
 * only; it provides just the three exports used there:
 *   NnuDiagRegisterModule, NnuDiagAddLogEntry, NnuDiagSetMaxFileSize.
 *
 * Behaviour:
 * - Each registered module gets a handle (1, 2, ...) tied to a log file. A relative
 *   log file name is taken relative to the working directory at registration time.
 * - NnuDiagAddLogEntry writes one line per entry to that file when the
 *   "registered file" destination bit (0x02) is set:
 *       YYYY-MM-DD HH:MM:SS.mmm SEVERITY [module] text
 *   Line breaks inside the text are written as spaces so every entry stays one line.
 * - NnuDiagSetMaxFileSize sets a limit in KB for a log file (0 = no limit). When the
 *   next line would take the file past the limit, the file is renamed to <name>.1
 *   (replacing an older one) and a new file is started.
 * - All calls are serialised by one mutex. Return value 0 means success.
 */
#define _POSIX_C_SOURCE 200809L
#include <errno.h>
#include <limits.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/time.h>
#include <time.h>
#include <unistd.h>

#define NNU_OK 0u
#define NNU_ERR_ARG 1u
#define NNU_ERR_NOMEM 2u
#define NNU_ERR_IO 3u
#define NNU_ERR_HANDLE 4u

#define DEST_REGISTERED_FILE 0x02

struct log_file {
    char *path;          /* absolute path */
    unsigned max_kb;     /* 0 = no limit */
    FILE *fp;            /* opened on first write */
    long size;           /* current size in bytes while fp is open */
};

struct module {
    char *name;          /* name written in each line */
    int file;            /* index into files */
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct log_file *files;
static int nfiles;
static struct module *modules;
static int nmodules;

static char *dup_str(const char *s)
{
    size_t n = strlen(s) + 1;
    char *d = malloc(n);
    if (d)
        memcpy(d, s, n);
    return d;
}

/* Absolute form of name, relative names resolved against the working directory. */
static char *full_path(const char *name)
{
    char cwd[PATH_MAX];
    char *p;
    size_t n;

    if (name[0] == '/' || getcwd(cwd, sizeof cwd) == NULL)
        return dup_str(name);
    n = strlen(cwd) + 1 + strlen(name) + 1;
    p = malloc(n);
    if (p)
        snprintf(p, n, "%s/%s", cwd, name);
    return p;
}

/* Index of the file entry for name, created if new; -1 on error. Lock held. */
static int find_file(const char *name)
{
    char *path = full_path(name);
    struct log_file *nf;
    int i;

    if (!path)
        return -1;
    for (i = 0; i < nfiles; i++) {
        if (strcmp(files[i].path, path) == 0) {
            free(path);
            return i;
        }
    }
    nf = realloc(files, (size_t)(nfiles + 1) * sizeof *files);
    if (!nf) {
        free(path);
        return -1;
    }
    files = nf;
    files[nfiles].path = path;
    files[nfiles].max_kb = 0;
    files[nfiles].fp = NULL;
    files[nfiles].size = 0;
    return nfiles++;
}

static int open_file(struct log_file *f)
{
    f->fp = fopen(f->path, "a");
    if (!f->fp)
        return -1;
    if (fseek(f->fp, 0, SEEK_END) != 0 || (f->size = ftell(f->fp)) < 0)
        f->size = 0;
    return 0;
}

/* Move the full file to <path>.1 and start a new one. */
static int roll_file(struct log_file *f)
{
    size_t n = strlen(f->path) + 3;
    char *old = malloc(n);

    if (!old)
        return -1;
    snprintf(old, n, "%s.1", f->path);
    fclose(f->fp);
    f->fp = NULL;
    rename(f->path, old);
    free(old);
    return open_file(f);
}

static const char *severity_name(unsigned short severity)
{
    switch (severity) {
    case 0x0001: return "ERROR";
    case 0x0002: return "WARN";
    case 0x0004: return "INFO";
    case 0x0008: return "DEBUG";
    default: return "LOG";
    }
}

unsigned NnuDiagRegisterModule(const char *moduleName, const char *moduleNameInLog,
                               const char *eventSource, const char *logFileName,
                               unsigned *handle)
{
    const char *shown = moduleNameInLog ? moduleNameInLog : moduleName;
    struct module *nm;
    unsigned rc = NNU_OK;
    int fi;

    (void)eventSource;
    if (handle)
        *handle = 0;
    if (!shown || !logFileName || !logFileName[0] || !handle)
        return NNU_ERR_ARG;

    pthread_mutex_lock(&lock);
    fi = find_file(logFileName);
    nm = fi < 0 ? NULL : realloc(modules, (size_t)(nmodules + 1) * sizeof *modules);
    if (!nm) {
        rc = NNU_ERR_NOMEM;
    } else {
        modules = nm;
        modules[nmodules].name = dup_str(shown);
        if (!modules[nmodules].name) {
            rc = NNU_ERR_NOMEM;
        } else {
            modules[nmodules].file = fi;
            nmodules++;
            *handle = (unsigned)nmodules;
        }
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

unsigned NnuDiagSetMaxFileSize(const char *logFileName, unsigned maxSizeInKBytes)
{
    unsigned rc = NNU_OK;
    int fi;

    if (!logFileName || !logFileName[0])
        return NNU_ERR_ARG;
    pthread_mutex_lock(&lock);
    fi = find_file(logFileName);
    if (fi < 0)
        rc = NNU_ERR_NOMEM;
    else
        files[fi].max_kb = maxSizeInKBytes;
    pthread_mutex_unlock(&lock);
    return rc;
}

unsigned NnuDiagAddLogEntry(unsigned handle, unsigned char destinationLogs,
                            unsigned short severity, unsigned logEntryId,
                            const char *logEntry)
{
    struct timeval tv;
    struct tm tm;
    char stamp[32];
    char *line, *p;
    size_t len;
    unsigned rc = NNU_OK;
    struct module *m;
    struct log_file *f;

    (void)logEntryId;
    if (!(destinationLogs & DEST_REGISTERED_FILE))
        return NNU_OK;
    if (!logEntry)
        logEntry = "";

    gettimeofday(&tv, NULL);
    localtime_r(&tv.tv_sec, &tm);
    strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", &tm);

    pthread_mutex_lock(&lock);
    if (handle == 0 || handle > (unsigned)nmodules) {
        pthread_mutex_unlock(&lock);
        return NNU_ERR_HANDLE;
    }
    m = &modules[handle - 1];
    f = &files[m->file];

    len = strlen(stamp) + strlen(m->name) + strlen(logEntry) + 32;
    line = malloc(len);
    if (!line) {
        pthread_mutex_unlock(&lock);
        return NNU_ERR_NOMEM;
    }
    snprintf(line, len, "%s.%03ld %-5s [%s] %s\n", stamp, (long)(tv.tv_usec / 1000),
             severity_name(severity), m->name, logEntry);
    /* keep the entry on one line */
    for (p = line; p[1] != '\0'; p++)
        if (*p == '\n' || *p == '\r')
            *p = ' ';
    len = strlen(line);

    if (!f->fp && open_file(f) != 0) {
        rc = NNU_ERR_IO;
    } else {
        if (f->max_kb > 0 && f->size > 0 &&
            (unsigned long long)f->size + len > (unsigned long long)f->max_kb * 1024ull)
            if (roll_file(f) != 0)
                rc = NNU_ERR_IO;
        if (rc == NNU_OK) {
            if (fwrite(line, 1, len, f->fp) != len || fflush(f->fp) != 0)
                rc = NNU_ERR_IO;
            f->size += (long)len;
        }
    }
    free(line);
    pthread_mutex_unlock(&lock);
    return rc;
}
