/*
 * Stand-in for the Windows API (kernel32, advapi32 and the other DLLs MemGuard and MemGuardLauncher
 * import), for running both programs under Mono on Linux. It is not part of the product: App.config
 * maps the Windows DLL names to this library off Windows, and each entry point answers from Linux
 * (/proc, kill...) or as a desktop with no other windows would. Win32 error codes go out through
 * errno, which Mono keeps as the last error of a SetLastError import (0 on success). Strings of
 * CharSet.Unicode imports are UTF-16. Handles Mono made (Process.Handle, icons, fonts) are never
 * used or freed here. Plain C: libc and pthread.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <pthread.h>
#include <signal.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/mman.h>
#include <sys/resource.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <sys/syscall.h>
#include <sys/uio.h>
#include <time.h>
#include <unistd.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef void *HANDLE;
typedef uint16_t WCHAR;

#define CURRENT_PROCESS ((HANDLE)(intptr_t)-1)
#define INVALID_HANDLE ((HANDLE)(intptr_t)-1)
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_NO_MORE_FILES 18
#define ERROR_BAD_LENGTH 24
#define ERROR_GEN_FAILURE 31
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_MOD_NOT_FOUND 126
#define ERROR_NO_SUCH_PRIVILEGE 1313
#define ERROR_NOT_ALL_ASSIGNED 1300
#define ERROR_INVALID_WINDOW_HANDLE 1400
#define ERROR_HOTKEY_ALREADY_REGISTERED 1409
#define ERROR_HOTKEY_NOT_REGISTERED 1419
#define WAIT_TIMEOUT 258u
#define WAIT_FAILED 0xFFFFFFFFu
#define INFINITE 0xFFFFFFFFu
#define STATUS_INVALID_INFO_CLASS ((int32_t)0xC0000003)
#define STATUS_INFO_LENGTH_MISMATCH ((int32_t)0xC0000004)
#define STATUS_INVALID_PARAMETER ((int32_t)0xC000000D)
#define STATUS_ACCESS_DENIED ((int32_t)0xC0000022)
#define STATUS_PRIVILEGE_NOT_HELD ((int32_t)0xC0000061)
#define E_NOTIMPL ((int32_t)0x80004001)
#define FILETIME_1970 116444736000000000LL /* 1601-01-01 to 1970-01-01 in 100 ns */

static BOOL fail(int code) { errno = code; return 0; }
static BOOL ok(void) { errno = 0; return 1; }

/* The Win32 code for a failed Linux call; ENOENT means "file" or "path" depending on the caller. */
static int win_error(int e, int enoent)
{
    switch (e) {
    case ENOENT: return enoent;
    case ENOTDIR: return ERROR_PATH_NOT_FOUND;
    case EACCES: case EPERM: case EROFS: return ERROR_ACCESS_DENIED;
    case EBADF: return ERROR_INVALID_HANDLE;
    case ENOMEM: return ERROR_NOT_ENOUGH_MEMORY;
    case EINVAL: return ERROR_INVALID_PARAMETER;
    case ENOSYS: return ERROR_NOT_SUPPORTED;
    default: return ERROR_GEN_FAILURE;
    }
}

/* ---- UTF-8 <-> UTF-16 ---- */

/* Writes at most cap-1 units and a terminating 0; returns the units the whole string needs (no 0). */
static size_t to_utf16(const char *s, WCHAR *out, size_t cap)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (c >= 0x80 && !more) c = 0xFFFD;
        else if (more) {
            c &= 0x3F >> more;
            while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
            if (more >= 0) c = 0xFFFD;
        }
        if (c >= 0x10000) {
            if (n + 2 < cap) { out[n] = 0xD800 + ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 + (c & 0x3FF); }
            n += 2;
        } else {
            if (n + 1 < cap) out[n] = c;
            n++;
        }
    }
    if (cap) out[n < cap ? n : cap - 1] = 0;
    return n;
}

/* NULL in, NULL out; a string too long for cap is cut. */
static char *to_utf8(const WCHAR *s, char *out, size_t cap)
{
    if (!s) return NULL;
    size_t n = 0;
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00); s++; }
        else if (c >= 0xD800 && c < 0xE000) c = 0xFFFD;
        char b[4]; int k;
        if (c < 0x80) { b[0] = c; k = 1; }
        else if (c < 0x800) { b[0] = 0xC0 | c >> 6; b[1] = 0x80 | (c & 0x3F); k = 2; }
        else if (c < 0x10000) { b[0] = 0xE0 | c >> 12; b[1] = 0x80 | (c >> 6 & 0x3F); b[2] = 0x80 | (c & 0x3F); k = 3; }
        else { b[0] = 0xF0 | c >> 18; b[1] = 0x80 | (c >> 12 & 0x3F); b[2] = 0x80 | (c >> 6 & 0x3F); b[3] = 0x80 | (c & 0x3F); k = 4; }
        if (n + k >= cap) break;
        memcpy(out + n, b, k);
        n += k;
    }
    out[n] = 0;
    return out;
}

/* ---- /proc readers ---- */

static long hz;
static long long boot_seconds;
static long page_size;
static pthread_once_t once = PTHREAD_ONCE_INIT;

static size_t read_file(const char *path, char *buf, size_t cap)
{
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    if (fd < 0) return 0;
    size_t n = 0;
    ssize_t r;
    while (n + 1 < cap && (r = read(fd, buf + n, cap - 1 - n)) > 0) n += r;
    close(fd);
    buf[n] = 0;
    return n;
}

/* The value of "key:" (or "key " in /proc/stat) in a file of such lines; 0 when absent. */
static unsigned long long field(const char *text, const char *key)
{
    size_t k = strlen(key);
    for (const char *p = text; p && *p; p = strchr(p, '\n'), p = p ? p + 1 : NULL)
        if (!strncmp(p, key, k) && (p[k] == ':' || p[k] == ' ')) return strtoull(p + k + 1, NULL, 10);
    return 0;
}

static void init(void)
{
    char *line = NULL;
    size_t cap = 0;
    FILE *proc_stat = fopen("/proc/stat", "re");
    hz = sysconf(_SC_CLK_TCK);
    page_size = sysconf(_SC_PAGESIZE);
    /* Read once per process: every creation time this process hands out rests on the same boot time.
       The btime line may lie past long interrupt lines, so the file is read line by line. */
    while (proc_stat && getline(&line, &cap, proc_stat) > 0 && sscanf(line, "btime %lld", &boot_seconds) != 1) {}
    free(line);
    if (proc_stat) fclose(proc_stat);
}

struct pstat {
    char comm[64];
    char state;
    unsigned ppid, flags;
    unsigned long minflt, majflt, utime, stime;
    long threads;
    unsigned long long start; /* clock ticks after boot */
};

static int read_stat(unsigned pid, struct pstat *ps)
{
    char path[64], buf[1024];
    snprintf(path, sizeof path, "/proc/%u/stat", pid);
    if (!read_file(path, buf, sizeof buf)) return -1;
    char *open_paren = strchr(buf, '('), *close_paren = strrchr(buf, ')');
    if (!open_paren || !close_paren) return -1;
    size_t len = close_paren - open_paren - 1;
    if (len >= sizeof ps->comm) len = sizeof ps->comm - 1;
    memcpy(ps->comm, open_paren + 1, len);
    ps->comm[len] = 0;
    long cutime, cstime, priority, nice, itreal;
    int pgrp, session, tty, tpgid;
    unsigned long cminflt, cmajflt;
    if (sscanf(close_paren + 2, "%c %u %d %d %d %d %u %lu %lu %lu %lu %lu %lu %ld %ld %ld %ld %ld %ld %llu",
               &ps->state, &ps->ppid, &pgrp, &session, &tty, &tpgid, &ps->flags, &ps->minflt, &cminflt,
               &ps->majflt, &cmajflt, &ps->utime, &ps->stime, &cutime, &cstime, &priority, &nice,
               &ps->threads, &itreal, &ps->start) != 20) return -1;
    return 0;
}

static int exited(const struct pstat *ps) { return ps->state == 'Z' || ps->state == 'X'; }

static int64_t ticks_to_100ns(unsigned long long ticks) { return (int64_t)(ticks * 10000000ULL / hz); }

/* A process's creation time (FILETIME) from its start in ticks: its identity, equal from every call. */
static int64_t creation(unsigned long long start) { return FILETIME_1970 + boot_seconds * 10000000LL + ticks_to_100ns(start); }

static int64_t now_filetime(void)
{
    struct timespec t;
    clock_gettime(CLOCK_REALTIME, &t);
    return FILETIME_1970 + (int64_t)t.tv_sec * 10000000LL + t.tv_nsec / 100;
}

struct pmem { unsigned long long rss, hwm, anon, swap, vsize, vpeak; }; /* bytes */

static void read_status(unsigned pid, struct pmem *m)
{
    char path[64], buf[4096];
    snprintf(path, sizeof path, "/proc/%u/status", pid);
    read_file(path, buf, sizeof buf);
    m->rss = field(buf, "VmRSS") * 1024;
    m->hwm = field(buf, "VmHWM") * 1024;
    m->anon = field(buf, "RssAnon") * 1024;
    m->swap = field(buf, "VmSwap") * 1024;
    m->vsize = field(buf, "VmSize") * 1024;
    m->vpeak = field(buf, "VmPeak") * 1024;
}

/* Every pid in /proc, in a malloc'd array. */
static int list_pids(unsigned **out)
{
    DIR *d = opendir("/proc");
    int n = 0, cap = 512;
    unsigned *pids = malloc(cap * sizeof *pids);
    struct dirent *e;
    while (d && pids && (e = readdir(d))) {
        char *end;
        unsigned long pid = strtoul(e->d_name, &end, 10);
        if (*end || !isdigit((unsigned char)e->d_name[0])) continue;
        if (n == cap) { unsigned *more = realloc(pids, (cap *= 2) * sizeof *pids); if (!more) break; pids = more; }
        pids[n++] = (unsigned)pid;
    }
    if (d) closedir(d);
    *out = pids;
    return pids ? n : 0;
}

static int has_exe_suffix(const char *s)
{
    size_t n = strlen(s);
    return n > 4 && !strcasecmp(s + n - 4, ".exe");
}

/* For a program Mono runs, the .exe among its arguments (NULL otherwise); cmdline is its buffer. */
static const char *mono_exe(unsigned pid, const char *comm, char *cmdline, size_t cap)
{
    char path[64];
    if (strncmp(comm, "mono", 4)) return NULL;
    snprintf(path, sizeof path, "/proc/%u/cmdline", pid);
    size_t n = read_file(path, cmdline, cap);
    for (size_t i = strlen(cmdline) + 1; i < n; i += strlen(cmdline + i) + 1)
        if (cmdline[i] != '-' && has_exe_suffix(cmdline + i)) return cmdline + i;
    return NULL;
}

/*
 * A process's name. Windows names a process by its image file ("chrome.exe"), and the program's own
 * rules match such names (the family tables in MemGuard.Probe.cs, TaskGuard, Guard's "memguard.exe"). The
 * plainest Linux answer that lets those rules work is the kernel's name for the process (comm, as ps
 * shows it) with ".exe" appended: "chrome" -> "chrome.exe", "node" -> "node.exe". Two exceptions:
 * a kernel thread keeps its bare name, as the kernel's own processes on Windows ("System",
 * "Registry") have no ".exe"; and a program Mono runs is named by its .exe, since its comm says only
 * "mono" (MemGuard must read as "MemGuard.exe" to itself).
 */
static void proc_name(unsigned pid, const struct pstat *ps, char *out, size_t cap)
{
    char cmdline[4096];
    const char *exe = mono_exe(pid, ps->comm, cmdline, sizeof cmdline);
    if (exe) snprintf(out, cap, "%s", strrchr(exe, '/') ? strrchr(exe, '/') + 1 : exe);
    else if ((ps->flags & 0x00200000) || has_exe_suffix(ps->comm)) snprintf(out, cap, "%s", ps->comm); /* PF_KTHREAD */
    else snprintf(out, cap, "%s.exe", ps->comm);
}

/* The full path of the image, as proc_name names it: the executable, or the .exe Mono runs. */
static int image_path(unsigned pid, const struct pstat *ps, char *out, size_t cap)
{
    char cmdline[4096], path[PATH_MAX + 64];
    const char *exe = mono_exe(pid, ps->comm, cmdline, sizeof cmdline);
    if (exe) {
        if (exe[0] == '/') snprintf(path, sizeof path, "%s", exe);
        else snprintf(path, sizeof path, "/proc/%u/cwd/%s", pid, exe);
        char *real = realpath(path, NULL);
        if (real) { snprintf(out, cap, "%s", real); free(real); return 0; }
    }
    snprintf(path, sizeof path, "/proc/%u/exe", pid);
    ssize_t n = readlink(path, out, cap - 1);
    if (n < 0) return -1;
    out[n] = 0;
    return 0;
}

/* ---- handles of our own: a small table guarded by a mutex, since calls come from several threads ---- */

enum kind { FREE, TOKEN, PROCESS, SNAPSHOT, DC, FONTMEM, QUERY, DEVSET };
struct snap_entry { unsigned pid, ppid, threads; WCHAR name[260]; };
struct entry {
    enum kind kind;
    unsigned pid;
    unsigned long long start;       /* PROCESS: the identity captured at OpenProcess */
    unsigned uid, euid;             /* TOKEN: the user the process runs as */
    DWORD access;                   /* PROCESS: the rights asked for; DEVSET: 1 for the battery class */
    unsigned long utime, stime;     /* PROCESS: the last times read, kept after the process ends */
    int64_t exit_time;              /* PROCESS: when it was first seen gone */
    struct snap_entry *snap;        /* SNAPSHOT */
    int count, pos;
};
#define MAX_HANDLES 1024
static struct entry table[MAX_HANDLES];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static HANDLE put(struct entry e)
{
    HANDLE h = NULL;
    pthread_mutex_lock(&lock);
    for (int i = 1; i < MAX_HANDLES; i++)
        if (table[i].kind == FREE) { table[i] = e; h = (HANDLE)(intptr_t)(i * 4 + 0x10000); break; }
    pthread_mutex_unlock(&lock);
    return h;
}

/* Call with the lock held. */
static struct entry *get(HANDLE h)
{
    intptr_t v = (intptr_t)h - 0x10000;
    if (v <= 0 || v % 4 || v / 4 >= MAX_HANDLES || table[v / 4].kind == FREE) return NULL;
    return &table[v / 4];
}

static int is_kind(HANDLE h, enum kind kind)
{
    pthread_mutex_lock(&lock);
    struct entry *e = get(h);
    int yes = e && e->kind == kind;
    pthread_mutex_unlock(&lock);
    return yes;
}

static BOOL free_handle(HANDLE h, enum kind kind)
{
    pthread_mutex_lock(&lock);
    struct entry *e = get(h);
    int found = e && (kind == FREE || e->kind == kind);
    if (found) { free(e->snap); memset(e, 0, sizeof *e); }
    pthread_mutex_unlock(&lock);
    return found ? ok() : fail(ERROR_INVALID_HANDLE);
}

/* A copy of the process behind h (our own PROCESS handle, or the current process); -1 for any other handle. */
static int process_of(HANDLE h, struct entry *copy)
{
    pthread_once(&once, init);
    if (h == CURRENT_PROCESS) {
        struct pstat ps;
        memset(copy, 0, sizeof *copy);
        copy->kind = PROCESS;
        copy->pid = getpid();
        copy->access = 0x1FFFFF; /* PROCESS_ALL_ACCESS */
        if (!read_stat(copy->pid, &ps)) copy->start = ps.start;
        return 0;
    }
    pthread_mutex_lock(&lock);
    struct entry *e = get(h);
    int found = e && e->kind == PROCESS;
    if (found) *copy = *e;
    pthread_mutex_unlock(&lock);
    return found ? 0 : -1;
}

/* True when the process behind the handle still runs: same pid, same start, not a zombie. */
static int alive(const struct entry *p, struct pstat *ps)
{
    return !read_stat(p->pid, ps) && ps->start == p->start && !exited(ps);
}

/* ---- kernel32: processes ---- */

HANDLE GetCurrentProcess(void) { return CURRENT_PROCESS; }

/*
 * A battery's device handle (CreateFileW) holds no state: its value is a base plus the battery's place
 * in the list. Mono closes what CreateFileW returns with its own close, which never reaches this
 * library, so a handle that needs no freeing is the only kind that cannot leak.
 */
#define BATTERY_HANDLES 0x7FFF0000
#define IS_BATTERY(h) ((intptr_t)(h) >= BATTERY_HANDLES && (intptr_t)(h) < BATTERY_HANDLES + 16)

BOOL CloseHandle(HANDLE h)
{
    if (h == CURRENT_PROCESS || IS_BATTERY(h)) return ok(); /* battery handles hold nothing to free */
    return free_handle(h, FREE);
}

#define PROCESS_TERMINATE 0x0001
#define PROCESS_SET_QUOTA 0x0100
/* Rights that act on the process rather than read it: granted only where Linux lets us signal it. */
#define ACTING_RIGHTS (PROCESS_TERMINATE | 0x0008 | 0x0020 | 0x0200 | PROCESS_SET_QUOTA | 0x0800)

HANDLE OpenProcess(DWORD access, BOOL inherit, DWORD pid)
{
    (void)inherit;
    struct pstat ps;
    pthread_once(&once, init);
    /* No such process, or one that has already exited (a zombie is only waiting to be reaped). */
    if (pid == 0 || read_stat(pid, &ps) || exited(&ps)) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    if ((access & ACTING_RIGHTS) && kill(pid, 0) && errno == EPERM) { errno = ERROR_ACCESS_DENIED; return NULL; }
    struct entry e = { .kind = PROCESS, .pid = pid, .start = ps.start, .access = access, .utime = ps.utime, .stime = ps.stime };
    HANDLE h = put(e);
    errno = h ? 0 : ERROR_NOT_ENOUGH_MEMORY;
    return h;
}

BOOL GetProcessTimes(HANDLE h, int64_t *created, int64_t *exit_time, int64_t *kernel, int64_t *user)
{
    struct entry p;
    struct pstat ps;
    if (process_of(h, &p)) return fail(ERROR_INVALID_HANDLE);
    int same = !read_stat(p.pid, &ps) && ps.start == p.start;
    if (same) { p.utime = ps.utime; p.stime = ps.stime; }
    if ((!same || exited(&ps)) && !p.exit_time) p.exit_time = now_filetime();
    if (h != CURRENT_PROCESS) {
        pthread_mutex_lock(&lock);
        struct entry *e = get(h);
        if (e && e->kind == PROCESS) { e->utime = p.utime; e->stime = p.stime; e->exit_time = p.exit_time; }
        pthread_mutex_unlock(&lock);
    }
    *created = creation(p.start);
    *exit_time = p.exit_time;
    *kernel = ticks_to_100ns(p.stime);
    *user = ticks_to_100ns(p.utime);
    return ok();
}

BOOL QueryFullProcessImageNameW(HANDLE h, DWORD flags, WCHAR *name, DWORD *size)
{
    (void)flags; /* PROCESS_NAME_NATIVE or not, the Linux path is the only form there is */
    struct entry p;
    struct pstat ps;
    char path[PATH_MAX];
    if (process_of(h, &p)) return fail(ERROR_INVALID_HANDLE);
    if (!alive(&p, &ps) || image_path(p.pid, &ps, path, sizeof path)) return fail(ERROR_ACCESS_DENIED);
    size_t n = to_utf16(path, name, *size);
    if (n + 1 > *size) return fail(ERROR_INSUFFICIENT_BUFFER);
    *size = (DWORD)n;
    return ok();
}

/* SIGKILL, once the handle is sure to still mean the process it was opened for. */
BOOL TerminateProcess(HANDLE h, DWORD code)
{
    (void)code; /* Linux gives a killed process no chosen exit code */
    struct entry p;
    struct pstat ps;
    if (process_of(h, &p)) return fail(ERROR_INVALID_HANDLE);
    if (!(p.access & PROCESS_TERMINATE) || !alive(&p, &ps)) return fail(ERROR_ACCESS_DENIED);
    if (kill(p.pid, SIGKILL)) return fail(ERROR_ACCESS_DENIED);
    return ok();
}

/* Only our process handles can be waited on; Mono's Process.Handle is not ours and gets WAIT_FAILED. */
DWORD WaitForSingleObject(HANDLE h, DWORD ms)
{
    struct entry p;
    struct pstat ps;
    struct timespec t0, t, tick = { 0, 10 * 1000000 };
    if (process_of(h, &p)) { errno = ERROR_INVALID_HANDLE; return WAIT_FAILED; }
    clock_gettime(CLOCK_MONOTONIC, &t0);
    for (;;) {
        if (!alive(&p, &ps)) { errno = 0; return 0; }
        clock_gettime(CLOCK_MONOTONIC, &t);
        long long left = ms * 1000000LL - ((t.tv_sec - t0.tv_sec) * 1000000000LL + t.tv_nsec - t0.tv_nsec);
        if (ms != INFINITE && left <= 0) { errno = 0; return WAIT_TIMEOUT; }
        if (ms != INFINITE && left < tick.tv_nsec) tick.tv_nsec = left;
        nanosleep(&tick, NULL);
    }
}

#ifndef MADV_PAGEOUT
#define MADV_PAGEOUT 21
#endif

/* Pages the whole process out (process_madvise MADV_PAGEOUT over every mapping), the Linux form of
   emptying its working set. */
BOOL K32EmptyWorkingSet(HANDLE h)
{
#if defined(SYS_pidfd_open) && defined(SYS_process_madvise)
    struct entry p;
    struct pstat ps;
    char path[64], line[512];
    if (process_of(h, &p)) return fail(ERROR_INVALID_HANDLE);
    if (!(p.access & PROCESS_SET_QUOTA)) return fail(ERROR_ACCESS_DENIED);
    int pidfd = syscall(SYS_pidfd_open, p.pid, 0);
    if (pidfd < 0) return fail(win_error(errno, ERROR_INVALID_PARAMETER));
    /* The pidfd pins the process; checking the start after opening it rules out a reused pid. */
    if (!alive(&p, &ps)) { close(pidfd); return fail(ERROR_ACCESS_DENIED); }
    snprintf(path, sizeof path, "/proc/%u/maps", p.pid);
    FILE *maps = fopen(path, "re");
    if (!maps) { int e = errno; close(pidfd); return fail(win_error(e, ERROR_ACCESS_DENIED)); }
    struct iovec iov[512];
    int n = 0, error = 0;
    for (int more = 1; more && !error;) {
        unsigned long lo, hi;
        more = fgets(line, sizeof line, maps) != NULL;
        if (more && !strchr(line, '\n')) { int c; while ((c = fgetc(maps)) != '\n' && c != EOF) {} }
        if (more && sscanf(line, "%lx-%lx", &lo, &hi) == 2 && !strstr(line, "[vsyscall]")) {
            iov[n].iov_base = (void *)lo;
            iov[n++].iov_len = hi - lo;
        }
        /* A mapping that cannot be paged out (locked, or device memory like [vvar]) ends a call
           early: carry on after it. */
        for (int i = 0; n && (n == 512 || !more) && i < n && !error; i++) {
            long done = syscall(SYS_process_madvise, pidfd, iov + i, n - i, MADV_PAGEOUT, 0);
            if (done < 0 && errno != EINVAL) error = errno;
            for (; done > 0 && i < n && (size_t)done >= iov[i].iov_len; i++) done -= iov[i].iov_len;
        }
        if (n == 512 || !more) n = 0;
    }
    fclose(maps);
    close(pidfd);
    return error ? fail(win_error(error, ERROR_ACCESS_DENIED)) : ok();
#else
    (void)h;
    return fail(ERROR_NOT_SUPPORTED);
#endif
}

/* The nice value of each priority class, set on every thread (Linux keeps nice per thread). */
BOOL SetPriorityClass(HANDLE h, DWORD priority_class)
{
    static const struct { DWORD cls; int nice; } classes[] = {
        { 0x40, 19 }, { 0x4000, 10 }, { 0x20, 0 }, { 0x8000, -5 }, { 0x80, -10 }, { 0x100, -20 } };
    struct entry p;
    struct pstat ps;
    char path[64];
    int nice = 100;
    for (size_t i = 0; i < sizeof classes / sizeof *classes; i++)
        if (classes[i].cls == priority_class) nice = classes[i].nice;
    if (process_of(h, &p)) return fail(ERROR_INVALID_HANDLE);
    if (nice == 100) return fail(ERROR_INVALID_PARAMETER);
    if (!(p.access & 0x0200) || !alive(&p, &ps)) return fail(ERROR_ACCESS_DENIED); /* PROCESS_SET_INFORMATION */
    snprintf(path, sizeof path, "/proc/%u/task", p.pid);
    DIR *d = opendir(path);
    struct dirent *t;
    int error = d ? 0 : errno;
    while (d && (t = readdir(d)))
        if (isdigit((unsigned char)t->d_name[0]) && setpriority(PRIO_PROCESS, atoi(t->d_name), nice) && errno != ESRCH && !error) error = errno;
    if (d) closedir(d);
    return error ? fail(win_error(error, ERROR_INVALID_PARAMETER)) : ok();
}

struct process_entry32w {
    DWORD size, usage, pid;
    uintptr_t heap;
    DWORD module, threads, ppid;
    int32_t priority;
    DWORD flags;
    WCHAR exe[260];
};

#define TH32CS_SNAPPROCESS 0x2

/* The process list as it is now: pid, parent, thread count and name of each. */
HANDLE CreateToolhelp32Snapshot(DWORD flags, DWORD pid)
{
    (void)pid; /* only used with module and heap snapshots */
    if (!(flags & TH32CS_SNAPPROCESS)) { errno = ERROR_INVALID_PARAMETER; return INVALID_HANDLE; }
    pthread_once(&once, init);
    unsigned *pids;
    int n = list_pids(&pids), count = 0;
    struct snap_entry *snap = malloc((n ? n : 1) * sizeof *snap);
    for (int i = 0; snap && i < n; i++) {
        struct pstat ps;
        char name[300];
        if (read_stat(pids[i], &ps)) continue;
        proc_name(pids[i], &ps, name, sizeof name);
        snap[count].pid = pids[i];
        snap[count].ppid = ps.ppid;
        snap[count].threads = (unsigned)ps.threads;
        to_utf16(name, snap[count++].name, 260);
    }
    free(pids);
    struct entry e = { .kind = SNAPSHOT, .snap = snap, .count = count };
    HANDLE h = snap ? put(e) : NULL;
    if (!h) { free(snap); errno = ERROR_NOT_ENOUGH_MEMORY; return INVALID_HANDLE; }
    errno = 0;
    return h;
}

static BOOL snapshot_step(HANDLE h, struct process_entry32w *pe, int first)
{
    if (pe->size < sizeof *pe) return fail(ERROR_BAD_LENGTH);
    pthread_mutex_lock(&lock);
    struct entry *e = get(h);
    int code = !e || e->kind != SNAPSHOT ? ERROR_INVALID_HANDLE : 0;
    if (!code) {
        e->pos = first ? 0 : e->pos + 1;
        if (e->pos >= e->count) { e->pos = e->count; code = ERROR_NO_MORE_FILES; }
        else {
            struct snap_entry *s = &e->snap[e->pos];
            memset(pe, 0, sizeof *pe);
            pe->size = sizeof *pe;
            pe->pid = s->pid;
            pe->ppid = s->ppid;
            pe->threads = s->threads;
            memcpy(pe->exe, s->name, sizeof pe->exe);
        }
    }
    pthread_mutex_unlock(&lock);
    return code ? fail(code) : ok();
}

BOOL Process32FirstW(HANDLE h, struct process_entry32w *pe) { return snapshot_step(h, pe, 1); }
BOOL Process32NextW(HANDLE h, struct process_entry32w *pe) { return snapshot_step(h, pe, 0); }

/* ---- psapi ---- */

struct performance_information {
    DWORD cb;
    size_t commit_total, commit_limit, commit_peak, physical_total, physical_available, system_cache,
           kernel_total, kernel_paged, kernel_nonpaged, page_size;
    DWORD handle_count, process_count, thread_count;
};

/* From /proc/meminfo, in pages. CommitLimit is RAM plus swap, its Windows meaning (Linux's own
   CommitLimit depends on the overcommit ratio); CommitPeak is the highest total this process has seen. */
BOOL GetPerformanceInfo(struct performance_information *pi, DWORD cb)
{
    static unsigned long long peak;
    char buf[8192];
    if (cb < sizeof *pi) return fail(ERROR_BAD_LENGTH);
    pthread_once(&once, init);
    if (!read_file("/proc/meminfo", buf, sizeof buf)) return fail(ERROR_GEN_FAILURE);
    unsigned long long kb_per_page = page_size / 1024;
    memset(pi, 0, sizeof *pi);
    pi->cb = sizeof *pi;
    pi->commit_total = field(buf, "Committed_AS") / kb_per_page;
    pi->commit_limit = (field(buf, "MemTotal") + field(buf, "SwapTotal")) / kb_per_page;
    pthread_mutex_lock(&lock);
    if (pi->commit_total > peak) peak = pi->commit_total;
    pi->commit_peak = peak;
    pthread_mutex_unlock(&lock);
    pi->physical_total = field(buf, "MemTotal") / kb_per_page;
    pi->physical_available = field(buf, "MemAvailable") / kb_per_page;
    pi->system_cache = (field(buf, "Cached") + field(buf, "Buffers")) / kb_per_page;
    pi->kernel_paged = field(buf, "SReclaimable") / kb_per_page;
    pi->kernel_nonpaged = (field(buf, "SUnreclaim") + field(buf, "KernelStack") + field(buf, "PageTables")) / kb_per_page;
    pi->kernel_total = pi->kernel_paged + pi->kernel_nonpaged;
    pi->page_size = page_size;
    /* Open file handles system-wide; every thread; every process. */
    if (read_file("/proc/sys/fs/file-nr", buf, sizeof buf)) pi->handle_count = strtoul(buf, NULL, 10);
    if (read_file("/proc/loadavg", buf, sizeof buf) && strchr(buf, '/')) pi->thread_count = strtoul(strchr(buf, '/') + 1, NULL, 10);
    unsigned *pids;
    pi->process_count = list_pids(&pids);
    free(pids);
    return ok();
}

struct process_memory_counters_ex {
    DWORD cb, page_fault_count;
    size_t peak_working_set, working_set, quota_peak_paged, quota_paged, quota_peak_nonpaged,
           quota_nonpaged, pagefile_usage, peak_pagefile_usage, private_usage;
};

/* From /proc/<pid>/status: the working set is the resident set; private bytes are the resident
   anonymous pages plus the swapped-out ones. */
BOOL GetProcessMemoryInfo(HANDLE h, struct process_memory_counters_ex *c, DWORD cb)
{
    struct entry p;
    struct pstat ps;
    struct pmem m;
    struct process_memory_counters_ex all;
    if (process_of(h, &p)) return fail(ERROR_INVALID_HANDLE);
    if (cb < offsetof(struct process_memory_counters_ex, private_usage)) return fail(ERROR_BAD_LENGTH);
    if (!alive(&p, &ps)) return fail(ERROR_ACCESS_DENIED);
    read_status(p.pid, &m);
    memset(&all, 0, sizeof all);
    all.cb = cb < sizeof all ? cb : sizeof all;
    all.page_fault_count = (DWORD)(ps.minflt + ps.majflt);
    all.peak_working_set = m.hwm;
    all.working_set = m.rss;
    all.pagefile_usage = all.private_usage = m.anon + m.swap;
    all.peak_pagefile_usage = all.pagefile_usage; /* Linux keeps no peak of it */
    memcpy(c, &all, all.cb);
    return ok();
}

/* ---- ntdll ---- */

/* SYSTEM_PROCESS_INFORMATION, x64 layout; the name follows each entry. */
struct system_process_information {
    DWORD next, threads;
    int64_t working_set_private;
    DWORD hard_faults, threads_high;
    uint64_t cycles;
    int64_t create_time, user_time, kernel_time;
    uint16_t name_length, name_max;
    WCHAR *name;
    int32_t base_priority;
    uintptr_t pid, ppid;
    DWORD handles, session;
    uintptr_t key;
    size_t peak_virtual, virtual_size;
    DWORD page_faults;
    size_t peak_working_set, working_set, quota_peak_paged, quota_paged, quota_peak_nonpaged,
           quota_nonpaged, pagefile_usage, peak_pagefile_usage, private_pages;
    int64_t io[6];
};
#if UINTPTR_MAX == 0xFFFFFFFFFFFFFFFF
_Static_assert(sizeof(struct system_process_information) == 256, "SYSTEM_PROCESS_INFORMATION layout");
_Static_assert(sizeof(struct process_entry32w) == 568, "PROCESSENTRY32W layout");
_Static_assert(sizeof(struct performance_information) == 104, "PERFORMANCE_INFORMATION layout");
#endif

/* Class 5: one entry per process, with the same names and creation times as the calls above. */
static int32_t process_information(uint8_t *buf, int32_t len, int32_t *returned)
{
    unsigned *pids;
    int n = list_pids(&pids);
    size_t off = 0, last = 0;
    int any = 0;
    for (int i = 0; i < n; i++) {
        struct pstat ps;
        struct pmem m;
        char name[300];
        if (read_stat(pids[i], &ps)) continue;
        proc_name(pids[i], &ps, name, sizeof name);
        size_t units = to_utf16(name, NULL, 0);
        size_t size = (sizeof(struct system_process_information) + (units + 1) * 2 + 7) & ~(size_t)7;
        if (off + size <= (size_t)len) {
            struct system_process_information *e = (void *)(buf + off);
            WCHAR *text = (WCHAR *)(e + 1);
            read_status(pids[i], &m);
            memset(e, 0, sizeof *e);
            to_utf16(name, text, units + 1);
            e->threads = (DWORD)ps.threads;
            e->working_set_private = (int64_t)m.anon;
            e->create_time = creation(ps.start);
            e->user_time = ticks_to_100ns(ps.utime);
            e->kernel_time = ticks_to_100ns(ps.stime);
            e->name_length = (uint16_t)(units * 2);
            e->name_max = (uint16_t)(units * 2 + 2);
            e->name = text;
            e->pid = pids[i];
            e->ppid = ps.ppid;
            e->peak_virtual = m.vpeak;
            e->virtual_size = m.vsize;
            e->page_faults = (DWORD)(ps.minflt + ps.majflt);
            e->peak_working_set = m.hwm;
            e->working_set = m.rss;
            e->pagefile_usage = e->peak_pagefile_usage = e->private_pages = m.anon + m.swap;
            if (any) ((struct system_process_information *)(buf + last))->next = (DWORD)(off - last);
            last = off;
            any = 1;
        }
        off += size;
    }
    free(pids);
    if (returned) *returned = (int32_t)off;
    return off > (size_t)len ? STATUS_INFO_LENGTH_MISMATCH : 0;
}

/* Class 80, SYSTEM_MEMORY_LIST_INFORMATION in pages, from /proc/meminfo: free is MemFree; modified is
   the dirty file pages (Dirty + Writeback); standby is the clean file cache, put at priority 5, the
   priority of ordinary file pages on Windows. Zeroed, bad and repurposed pages Linux does not count. */
static int32_t memory_lists(uintptr_t *slots, int32_t len, int32_t *returned)
{
    char buf[8192];
    const int32_t size = 22 * sizeof(uintptr_t);
    if (returned) *returned = size;
    if (len < size) return STATUS_INFO_LENGTH_MISMATCH;
    if (!read_file("/proc/meminfo", buf, sizeof buf)) return STATUS_ACCESS_DENIED;
    unsigned long long kb_per_page = page_size / 1024;
    unsigned long long dirty = field(buf, "Dirty") + field(buf, "Writeback");
    unsigned long long file = field(buf, "Active(file)") + field(buf, "Inactive(file)");
    memset(slots, 0, size);
    slots[1] = field(buf, "MemFree") / kb_per_page;
    slots[2] = dirty / kb_per_page;
    slots[5] = (file > dirty ? file - dirty : 0) / kb_per_page;
    return 0;
}

int32_t NtQuerySystemInformation(int32_t cls, void *buf, int32_t len, int32_t *returned)
{
    pthread_once(&once, init);
    if (cls == 5) return process_information(buf, len, returned);
    if (cls == 80) return memory_lists(buf, len, returned);
    return STATUS_INVALID_INFO_CLASS;
}

#define STATUS_INVALID_HANDLE ((int32_t)0xC0000008)
#define STATUS_PROCESS_IS_TERMINATING ((int32_t)0xC000010A)

/* Class 60 (ProcessCommandLineInformation): a UNICODE_STRING and its text, the arguments of
   /proc/<pid>/cmdline joined as Windows writes a command line (quoted where they hold a blank). */
int32_t NtQueryInformationProcess(HANDLE h, int32_t cls, void *info, int32_t len, int32_t *returned)
{
    struct entry p;
    struct pstat ps;
    char path[64], args[16384], line[sizeof args * 3 + 1]; /* an empty argument becomes a blank and two quotes */
    if (process_of(h, &p)) return STATUS_INVALID_HANDLE;
    if (cls != 60) return STATUS_INVALID_INFO_CLASS;
    if (!alive(&p, &ps)) return STATUS_PROCESS_IS_TERMINATING;
    snprintf(path, sizeof path, "/proc/%u/cmdline", p.pid);
    size_t n = read_file(path, args, sizeof args), k = 0;
    for (size_t i = 0; i < n; i += strlen(args + i) + 1) {
        const char *a = args + i;
        int quote = !*a || strpbrk(a, " \t");
        if (k) line[k++] = ' ';
        if (quote) line[k++] = '"';
        for (; *a; a++) { if (*a == '"') line[k++] = '\\'; line[k++] = *a; }
        if (quote) line[k++] = '"';
    }
    line[k] = 0;
    size_t units = to_utf16(line, NULL, 0);
    struct { uint16_t length, max; WCHAR *buffer; } *text = info;
    size_t need = sizeof *text + (units + 1) * 2;
    if (returned) *returned = (int32_t)need;
    if ((size_t)len < need) return STATUS_INFO_LENGTH_MISMATCH;
    text->buffer = (WCHAR *)(text + 1);
    to_utf16(line, text->buffer, units + 1);
    text->length = (uint16_t)(units * 2 > 0xFFFC ? 0xFFFC : units * 2);
    text->max = text->length + 2;
    return 0;
}

/* Set by AdjustTokenPrivileges: the profile-single-process privilege, which purging needs. */
static int profile_privilege;

/* Class 80 with command 4 (purge the standby list): drop the clean page cache, which only root may do. */
int32_t NtSetSystemInformation(int32_t cls, void *buf, int32_t len)
{
    if (cls != 80) return STATUS_INVALID_INFO_CLASS;
    if (len != sizeof(int32_t)) return STATUS_INFO_LENGTH_MISMATCH;
    if (*(int32_t *)buf != 4) return STATUS_INVALID_PARAMETER;
    if (!profile_privilege) return STATUS_PRIVILEGE_NOT_HELD;
    int fd = open("/proc/sys/vm/drop_caches", O_WRONLY | O_CLOEXEC);
    int done = fd >= 0 && write(fd, "1", 1) == 1;
    if (fd >= 0) close(fd);
    return done ? 0 : STATUS_ACCESS_DENIED;
}

/* ---- advapi32: tokens. Each answers for an ordinary interactive user (TokenElevationTypeDefault,
   not SYSTEM) with the process's uid; root counts as elevated, as an administrator without UAC. ---- */

/* A process's real and effective uid, from /proc/<pid>/status. */
static int read_uids(unsigned pid, unsigned *uid, unsigned *euid)
{
    char path[64], buf[4096];
    snprintf(path, sizeof path, "/proc/%u/status", pid);
    const char *line = read_file(path, buf, sizeof buf) ? strstr(buf, "\nUid:") : NULL;
    return line && sscanf(line + 5, "%u %u", uid, euid) == 2 ? 0 : -1;
}

/* Another user's process token opens only for root, as only an administrator opens it on Windows. */
BOOL OpenProcessToken(HANDLE process, DWORD access, HANDLE *token)
{
    (void)access;
    struct entry p, e = { .kind = TOKEN };
    struct pstat ps;
    if (process_of(process, &p)) return fail(ERROR_INVALID_HANDLE);
    if (process == CURRENT_PROCESS) { e.uid = getuid(); e.euid = geteuid(); }
    else if (!alive(&p, &ps) || read_uids(p.pid, &e.uid, &e.euid)) return fail(ERROR_INVALID_PARAMETER); /* gone */
    else if (geteuid() != 0 && e.euid != geteuid()) return fail(ERROR_ACCESS_DENIED);
    *token = put(e);
    return *token ? ok() : fail(ERROR_NOT_ENOUGH_MEMORY);
}

BOOL GetTokenInformation(HANDLE token, int cls, void *info, DWORD length, DWORD *returned)
{
    pthread_mutex_lock(&lock);
    struct entry *found = get(token), e = found && found->kind == TOKEN ? *found : (struct entry){ 0 };
    pthread_mutex_unlock(&lock);
    if (e.kind != TOKEN) return fail(ERROR_INVALID_HANDLE);
    if (cls == 18 || cls == 20) { /* TokenElevationType: TokenElevationTypeDefault; TokenElevation */
        *returned = 4;
        if (length < 4) return fail(ERROR_INSUFFICIENT_BUFFER);
        *(int32_t *)info = cls == 18 ? 1 : e.euid == 0;
        return ok();
    }
    if (cls == 1) { /* TokenUser: SID_AND_ATTRIBUTES, then the SID S-1-5-21-0-0-0-<1000 + uid> */
        DWORD need = 2 * sizeof(void *) + 8 + 5 * 4;
        *returned = need;
        if (length < need) return fail(ERROR_INSUFFICIENT_BUFFER);
        uint8_t *sid = (uint8_t *)info + 2 * sizeof(void *);
        uint32_t sub[5] = { 21, 0, 0, 0, 1000 + e.uid };
        memset(info, 0, need);
        sid[0] = 1; sid[1] = 5; sid[7] = 5;
        memcpy(sid + 8, sub, sizeof sub);
        *(void **)info = sid;
        return ok();
    }
    return fail(ERROR_INVALID_PARAMETER);
}

/* Windows' privilege names; the LUID of each is its index. */
static const char *const privileges[] = {
    NULL, NULL, "SeCreateTokenPrivilege", "SeAssignPrimaryTokenPrivilege", "SeLockMemoryPrivilege",
    "SeIncreaseQuotaPrivilege", "SeMachineAccountPrivilege", "SeTcbPrivilege", "SeSecurityPrivilege",
    "SeTakeOwnershipPrivilege", "SeLoadDriverPrivilege", "SeSystemProfilePrivilege", "SeSystemtimePrivilege",
    "SeProfileSingleProcessPrivilege", "SeIncreaseBasePriorityPrivilege", "SeCreatePagefilePrivilege",
    "SeCreatePermanentPrivilege", "SeBackupPrivilege", "SeRestorePrivilege", "SeShutdownPrivilege",
    "SeDebugPrivilege", "SeAuditPrivilege", "SeSystemEnvironmentPrivilege", "SeChangeNotifyPrivilege",
    "SeRemoteShutdownPrivilege", "SeUndockPrivilege", "SeSyncAgentPrivilege", "SeEnableDelegationPrivilege",
    "SeManageVolumePrivilege", "SeImpersonatePrivilege", "SeCreateGlobalPrivilege",
    "SeTrustedCredManAccessPrivilege", "SeRelabelPrivilege", "SeIncreaseWorkingSetPrivilege",
    "SeTimeZonePrivilege", "SeCreateSymbolicLinkPrivilege", "SeDelegateSessionUserImpersonatePrivilege",
};
#define PRIVILEGE_COUNT (int)(sizeof privileges / sizeof *privileges)
#define SE_PROFILE_SINGLE_PROCESS 13

struct luid { uint32_t low; int32_t high; };

BOOL LookupPrivilegeValueW(const WCHAR *system, const WCHAR *name, struct luid *luid)
{
    char text[128];
    if (system && *system) return fail(ERROR_NOT_SUPPORTED); /* no remote systems */
    if (!name) return fail(ERROR_INVALID_PARAMETER);
    to_utf8(name, text, sizeof text);
    for (int i = 2; i < PRIVILEGE_COUNT; i++)
        if (!strcasecmp(privileges[i], text)) { luid->low = i; luid->high = 0; return ok(); }
    return fail(ERROR_NO_SUCH_PRIVILEGE);
}

struct token_privileges { DWORD count; struct { struct luid luid; DWORD attributes; } item[1]; };

/* Root holds every privilege; any other user holds none of these, so enabling one "succeeds" with
   ERROR_NOT_ALL_ASSIGNED, as Windows answers for a privilege the token lacks. */
BOOL AdjustTokenPrivileges(HANDLE token, BOOL disable_all, struct token_privileges *state, DWORD length,
                           void *previous, DWORD *returned)
{
    (void)length; (void)previous;
    if (!is_kind(token, TOKEN)) return fail(ERROR_INVALID_HANDLE);
    if (returned) *returned = 0;
    int enable = !disable_all && state;
    for (DWORD i = 0; enable && i < state->count; i++)
        if (state->item[i].luid.high || state->item[i].luid.low >= (uint32_t)PRIVILEGE_COUNT) return fail(ERROR_NO_SUCH_PRIVILEGE);
    if (enable && geteuid() != 0) { errno = ERROR_NOT_ALL_ASSIGNED; return 1; }
    for (DWORD i = 0; i < (disable_all ? 1 : state ? state->count : 0); i++)
        if (disable_all || state->item[i].luid.low == SE_PROFILE_SINGLE_PROCESS)
            profile_privilege = !disable_all && (state->item[i].attributes & 2); /* SE_PRIVILEGE_ENABLED */
    return ok();
}

/* ---- kernel32: system ---- */

/* From the cpu line of /proc/stat. Windows counts idle time inside kernel time, and so does this. */
BOOL GetSystemTimes(int64_t *idle, int64_t *kernel, int64_t *user)
{
    char buf[512];
    unsigned long long t[8] = { 0 };
    pthread_once(&once, init);
    if (!read_file("/proc/stat", buf, sizeof buf) ||
        sscanf(buf, "cpu %llu %llu %llu %llu %llu %llu %llu %llu", &t[0], &t[1], &t[2], &t[3], &t[4], &t[5], &t[6], &t[7]) < 4)
        return fail(ERROR_GEN_FAILURE);
    unsigned long long idle_ticks = t[3] + t[4];
    if (idle) *idle = ticks_to_100ns(idle_ticks);
    if (kernel) *kernel = ticks_to_100ns(t[2] + t[5] + t[6] + t[7] + idle_ticks);
    if (user) *user = ticks_to_100ns(t[0] + t[1]);
    return ok();
}

/* The memory the machine has: every memory block Linux manages (/sys/devices/system/memory), which
   counts the RAM the firmware and kernel keep for themselves as well, unlike MemTotal. */
BOOL GetPhysicallyInstalledSystemMemory(uint64_t *kb)
{
    char buf[64];
    DIR *d = opendir("/sys/devices/system/memory");
    if (!d || !read_file("/sys/devices/system/memory/block_size_bytes", buf, sizeof buf)) { if (d) closedir(d); return fail(ERROR_NOT_SUPPORTED); }
    uint64_t block = strtoull(buf, NULL, 16), blocks = 0;
    struct dirent *e;
    while ((e = readdir(d)))
        if (!strncmp(e->d_name, "memory", 6) && isdigit((unsigned char)e->d_name[6])) blocks++;
    closedir(d);
    if (!blocks) return fail(ERROR_NOT_SUPPORTED);
    *kb = blocks * block / 1024;
    return ok();
}

/* Milliseconds since boot, the time spent suspended included. */
uint64_t GetTickCount64(void)
{
    struct timespec t;
    clock_gettime(CLOCK_BOOTTIME, &t);
    return (uint64_t)t.tv_sec * 1000 + t.tv_nsec / 1000000;
}

/* The console is already attached: Mono writes to the terminal it inherited. */
BOOL AttachConsole(DWORD pid) { (void)pid; return fail(ERROR_ACCESS_DENIED); }

/* The stand-in loads no DLLs: nvml.dll and any other are not found. */
HANDLE LoadLibraryW(const WCHAR *name) { (void)name; errno = ERROR_MOD_NOT_FOUND; return NULL; }
BOOL FreeLibrary(HANDLE module) { (void)module; return fail(ERROR_INVALID_HANDLE); }
HANDLE GetModuleHandleW(const WCHAR *name) { (void)name; errno = ERROR_MOD_NOT_FOUND; return NULL; }

/* ---- kernel32: files and disks ---- */

BOOL GetDiskFreeSpaceExW(const WCHAR *dir, uint64_t *free_to_caller, uint64_t *total, uint64_t *total_free)
{
    char path[PATH_MAX];
    struct statvfs v;
    if (statvfs(dir ? to_utf8(dir, path, sizeof path) : ".", &v)) return fail(win_error(errno, ERROR_PATH_NOT_FOUND));
    if (free_to_caller) *free_to_caller = (uint64_t)v.f_bavail * v.f_frsize;
    if (total) *total = (uint64_t)v.f_blocks * v.f_frsize;
    if (total_free) *total_free = (uint64_t)v.f_bfree * v.f_frsize;
    return ok();
}

struct by_handle_file_information {
    DWORD attributes;
    DWORD created[2], accessed[2], written[2];
    DWORD volume, size_high, size_low, links, index_high, index_low;
};

static void filetime(DWORD *ft, int64_t sec, long nsec)
{
    int64_t t = FILETIME_1970 + sec * 10000000LL + nsec / 100;
    ft[0] = (DWORD)t;
    ft[1] = (DWORD)(t >> 32);
}

/* fstat of the descriptor (a FileStream's handle under Mono is its fd); the creation time is the
   birth time where the file system keeps one, else the last status change. */
BOOL GetFileInformationByHandle(intptr_t fd, struct by_handle_file_information *info)
{
    struct statx sx;
    if (statx((int)fd, "", AT_EMPTY_PATH, STATX_BASIC_STATS | STATX_BTIME, &sx)) return fail(win_error(errno, ERROR_FILE_NOT_FOUND));
    memset(info, 0, sizeof *info);
    info->attributes = S_ISDIR(sx.stx_mode) ? 0x10 : !(sx.stx_mode & 0222) ? 0x1 : 0x80;
    if (sx.stx_mask & STATX_BTIME) filetime(info->created, sx.stx_btime.tv_sec, sx.stx_btime.tv_nsec);
    else filetime(info->created, sx.stx_ctime.tv_sec, sx.stx_ctime.tv_nsec);
    filetime(info->accessed, sx.stx_atime.tv_sec, sx.stx_atime.tv_nsec);
    filetime(info->written, sx.stx_mtime.tv_sec, sx.stx_mtime.tv_nsec);
    info->volume = (DWORD)(sx.stx_dev_major << 20 | sx.stx_dev_minor);
    info->size_high = (DWORD)(sx.stx_size >> 32);
    info->size_low = (DWORD)sx.stx_size;
    info->links = sx.stx_nlink;
    info->index_high = (DWORD)(sx.stx_ino >> 32);
    info->index_low = (DWORD)sx.stx_ino;
    return ok();
}

/* ---- batteries, from /sys/class/power_supply: the system's batteries (type Battery, present, not a
   peripheral's) and its mains supplies. ---- */

#define SUPPLY "/sys/class/power_supply/"

static int supply_text(const char *name, const char *file, char *out, size_t cap)
{
    char path[320];
    snprintf(path, sizeof path, SUPPLY "%s/%s", name, file);
    if (!read_file(path, out, cap)) return -1;
    out[strcspn(out, "\n")] = 0;
    return 0;
}

/* A number from the supply's file; -1 when there is none. */
static long long supply_num(const char *name, const char *file)
{
    char buf[64];
    return supply_text(name, file, buf, sizeof buf) ? -1 : llabs(strtoll(buf, NULL, 10));
}

static int by_name(const void *a, const void *b) { return strcmp(a, b); }

/* The batteries, sorted by name; their index is their place in this list. */
static int batteries(char names[][64], int max)
{
    DIR *d = opendir(SUPPLY);
    struct dirent *e;
    char buf[64];
    int n = 0;
    while (d && n < max && (e = readdir(d))) {
        if (e->d_name[0] == '.' || strlen(e->d_name) >= 64) continue;
        if (supply_text(e->d_name, "type", buf, sizeof buf) || strcmp(buf, "Battery")) continue;
        if (!supply_text(e->d_name, "scope", buf, sizeof buf) && !strcmp(buf, "Device")) continue;
        if (!supply_text(e->d_name, "present", buf, sizeof buf) && !strcmp(buf, "0")) continue;
        strcpy(names[n++], e->d_name);
    }
    if (d) closedir(d);
    qsort(names, n, sizeof *names, by_name);
    return n;
}

/* 1 when a mains (or USB) supply is online, 0 when there are such supplies and none is, -1 when there are none. */
static int mains(void)
{
    DIR *d = opendir(SUPPLY);
    struct dirent *e;
    char buf[64];
    int state = -1;
    while (d && (e = readdir(d))) {
        if (e->d_name[0] == '.' || supply_text(e->d_name, "type", buf, sizeof buf) || !strcmp(buf, "Battery")) continue;
        if (!supply_text(e->d_name, "scope", buf, sizeof buf) && !strcmp(buf, "Device")) continue;
        long long online = supply_num(e->d_name, "online");
        if (online >= 0 && state < 1) state = online > 0;
    }
    if (d) closedir(d);
    return state;
}

/* One battery in Windows' units: mWh (or the battery's own relative units), mW, mV; -1 when unknown. */
struct battery {
    long long now, full, design, alarm, power, voltage, cycles;
    int relative, percent, charging, discharging, critical;
    char technology[32];
};

static void read_battery(const char *name, struct battery *b)
{
    char buf[64];
    long long volts = supply_num(name, "voltage_now"), design_volts = supply_num(name, "voltage_min_design");
    if (design_volts <= 0) design_volts = volts;
    memset(b, 0, sizeof *b);
    if (supply_num(name, "energy_full") >= 0) { /* µWh */
        b->now = supply_num(name, "energy_now");
        b->full = supply_num(name, "energy_full");
        b->design = supply_num(name, "energy_full_design");
        b->alarm = supply_num(name, "alarm");
        long long *v[] = { &b->now, &b->full, &b->design, &b->alarm };
        for (int i = 0; i < 4; i++) if (*v[i] >= 0) *v[i] /= 1000;
    } else { /* µAh: to mWh through the design voltage, else relative */
        const char *files[] = { "charge_now", "charge_full", "charge_full_design", "alarm" };
        long long *v[] = { &b->now, &b->full, &b->design, &b->alarm };
        b->relative = design_volts <= 0;
        for (int i = 0; i < 4; i++) {
            *v[i] = supply_num(name, files[i]);
            if (*v[i] >= 0) *v[i] = b->relative ? *v[i] / 1000 : *v[i] * design_volts / 1000000000LL;
        }
    }
    b->power = supply_num(name, "power_now");
    if (b->power >= 0) b->power /= 1000;
    else if (supply_num(name, "current_now") >= 0 && volts > 0) b->power = supply_num(name, "current_now") * volts / 1000000000LL;
    b->voltage = volts >= 0 ? volts / 1000 : -1;
    b->cycles = supply_num(name, "cycle_count");
    b->percent = (int)supply_num(name, "capacity");
    if (b->percent < 0 && b->now >= 0 && b->full > 0) b->percent = (int)(b->now * 100 / b->full);
    if (!supply_text(name, "status", buf, sizeof buf)) { b->charging = !strcmp(buf, "Charging"); b->discharging = !strcmp(buf, "Discharging"); }
    b->critical = (!supply_text(name, "capacity_level", buf, sizeof buf) && !strcmp(buf, "Critical")) || (b->percent >= 0 && b->percent <= 5);
    if (supply_text(name, "technology", b->technology, sizeof b->technology)) b->technology[0] = 0;
}

struct system_power_status { uint8_t ac_line, battery_flag, battery_percent, system_status; int32_t life_time, full_life_time; };

BOOL GetSystemPowerStatus(struct system_power_status *s)
{
    char names[16][64];
    int n = batteries(names, 16), ac = mains(), discharging = 0, charging = 0, critical = 0, percent = -1;
    long long now = 0, full = 0, power = 0;
    for (int i = 0; i < n; i++) {
        struct battery b;
        read_battery(names[i], &b);
        discharging |= b.discharging; charging |= b.charging; critical |= b.critical;
        if (b.now >= 0 && b.full > 0 && now >= 0) { now += b.now; full += b.full; } else now = -1;
        if (b.power > 0) power += b.power;
        if (percent < 0) percent = b.percent;
    }
    if (now >= 0 && full > 0) percent = (int)(now * 100 / full);
    memset(s, 0, sizeof *s);
    s->ac_line = ac >= 0 ? ac : !discharging;
    s->battery_flag = !n ? 128 : (charging ? 8 : 0) | (critical ? 4 : 0) | (percent > 66 ? 1 : percent >= 0 && percent < 33 ? 2 : 0);
    s->battery_percent = n && percent >= 0 && percent <= 100 ? percent : 255;
    s->life_time = n && !s->ac_line && discharging && power > 0 && now > 0 ? (int32_t)(now * 3600 / power) : -1;
    s->full_life_time = -1;
    return ok();
}

/* setupapi: a device set answers the battery class only; each interface is a battery of the list. */
static const uint8_t battery_class[16] = { 0x54, 0x1E, 0x63, 0x72, 0xA4, 0x78, 0xD0, 0x11, 0xBC, 0xF7, 0x00, 0xAA, 0x00, 0xB7, 0xB3, 0x2A };
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INVALID_USER_BUFFER 1784
#define DEVICE_PATH "\\\\?\\power_supply#"

struct device_interface_data { DWORD size; uint8_t class_guid[16]; DWORD flags; uintptr_t reserved; };

HANDLE SetupDiGetClassDevsW(const uint8_t *class_guid, const WCHAR *enumerator, HANDLE parent, DWORD flags)
{
    (void)enumerator; (void)parent; (void)flags;
    struct entry e = { .kind = DEVSET, .access = class_guid && !memcmp(class_guid, battery_class, 16) };
    HANDLE h = put(e);
    if (!h) { errno = ERROR_NOT_ENOUGH_MEMORY; return INVALID_HANDLE; }
    errno = 0;
    return h;
}

BOOL SetupDiEnumDeviceInterfaces(HANDLE set, void *devinfo, const uint8_t *class_guid, DWORD index, struct device_interface_data *data)
{
    (void)devinfo;
    char names[16][64];
    pthread_mutex_lock(&lock);
    struct entry *e = get(set);
    int valid = e && e->kind == DEVSET, battery_set = valid && e->access;
    pthread_mutex_unlock(&lock);
    if (!valid) return fail(ERROR_INVALID_HANDLE);
    if (!data || data->size != sizeof *data) return fail(ERROR_INVALID_USER_BUFFER);
    if (!battery_set || !class_guid || memcmp(class_guid, battery_class, 16) || index >= (DWORD)batteries(names, 16)) return fail(ERROR_NO_MORE_ITEMS);
    memcpy(data->class_guid, battery_class, 16);
    data->flags = 1; /* SPINT_ACTIVE */
    data->reserved = index;
    return ok();
}

BOOL SetupDiGetDeviceInterfaceDetailW(HANDLE set, const struct device_interface_data *data, uint8_t *detail, DWORD size, DWORD *required, void *devinfo)
{
    (void)devinfo;
    char names[16][64], path[128];
    if (!is_kind(set, DEVSET)) return fail(ERROR_INVALID_HANDLE);
    if (!data || data->reserved >= (uintptr_t)batteries(names, 16)) return fail(ERROR_NO_MORE_ITEMS);
    snprintf(path, sizeof path, DEVICE_PATH "%s", names[data->reserved]);
    DWORD need = 4 + 2 * (DWORD)(strlen(path) + 1);
    if (required) *required = need;
    if (!detail || size < need) return fail(ERROR_INSUFFICIENT_BUFFER);
    if (*(DWORD *)detail != (sizeof(void *) == 8 ? 8 : 6)) return fail(ERROR_INVALID_USER_BUFFER); /* its cbSize */
    to_utf16(path, (WCHAR *)(detail + 4), strlen(path) + 1);
    return ok();
}

BOOL SetupDiDestroyDeviceInfoList(HANDLE set) { return free_handle(set, DEVSET); }

/* Opens a battery by the path SetupDiGetDeviceInterfaceDetailW gave. Linux has no drive letters, so no
   volume and no disk is reachable by a Windows device name, and other files are not opened here. */
HANDLE CreateFileW(const WCHAR *name, DWORD access, DWORD share, void *sa, DWORD disposition, DWORD flags, HANDLE template_file)
{
    (void)access; (void)share; (void)sa; (void)disposition; (void)flags; (void)template_file;
    char path[PATH_MAX], names[16][64];
    int n = batteries(names, 16);
    size_t prefix = strlen(DEVICE_PATH);
    if (name && !strncmp(to_utf8(name, path, sizeof path), DEVICE_PATH, prefix))
        for (int i = 0; i < n; i++)
            if (!strcmp(path + prefix, names[i])) { errno = 0; return (HANDLE)(intptr_t)(BATTERY_HANDLES + i); }
    errno = ERROR_FILE_NOT_FOUND;
    return INVALID_HANDLE;
}

#define ERROR_INVALID_FUNCTION 1
#define IOCTL_BATTERY_QUERY_TAG 0x294040
#define IOCTL_BATTERY_QUERY_INFORMATION 0x294044
#define IOCTL_BATTERY_QUERY_STATUS 0x29404C

struct battery_information {
    DWORD capabilities;
    uint8_t technology, reserved[3];
    char chemistry[4];
    DWORD designed, full_charged, alert1, alert2, critical_bias, cycles;
};

static DWORD capacity(long long v) { return v >= 0 ? (DWORD)v : 0xFFFFFFFFu; }

/* The battery IOCTLs; the tag of a battery is its place in the list plus one. */
BOOL DeviceIoControl(HANDLE h, DWORD code, void *in, DWORD in_len, void *out, DWORD out_len, DWORD *returned, void *overlapped)
{
    (void)overlapped;
    char names[16][64], text[128];
    int index = (int)((intptr_t)h - BATTERY_HANDLES);
    if (returned) *returned = 0;
    if (!IS_BATTERY(h) || index >= batteries(names, 16)) return fail(ERROR_INVALID_HANDLE);
    if (code == IOCTL_BATTERY_QUERY_TAG) {
        if (out_len < 4) return fail(ERROR_INSUFFICIENT_BUFFER);
        *(DWORD *)out = index + 1;
        if (returned) *returned = 4;
        return ok();
    }
    if (code != IOCTL_BATTERY_QUERY_INFORMATION && code != IOCTL_BATTERY_QUERY_STATUS) return fail(ERROR_INVALID_FUNCTION);
    if (in_len < (code == IOCTL_BATTERY_QUERY_STATUS ? 20u : 12u)) return fail(ERROR_INVALID_PARAMETER);
    if (((DWORD *)in)[0] != (DWORD)index + 1) return fail(ERROR_FILE_NOT_FOUND); /* a stale tag */
    struct battery b;
    read_battery(names[index], &b);
    if (code == IOCTL_BATTERY_QUERY_STATUS) {
        DWORD status[4];
        int ac = mains();
        if (out_len < sizeof status) return fail(ERROR_INSUFFICIENT_BUFFER);
        status[0] = (ac > 0 ? 1 : 0) | (b.discharging ? 2 : 0) | (b.charging ? 4 : 0) | (b.critical ? 8 : 0);
        status[1] = capacity(b.now);
        status[2] = capacity(b.voltage);
        status[3] = b.power < 0 ? 0x80000000u : (DWORD)(int32_t)(b.discharging ? -b.power : b.charging ? b.power : 0);
        memcpy(out, status, sizeof status);
        if (returned) *returned = sizeof status;
        return ok();
    }
    int level = ((int32_t *)in)[1];
    if (level == 0) { /* BatteryInformation */
        struct battery_information info = { .capabilities = 0x80000000u | (b.relative ? 0x40000000u : 0), .technology = 1 };
        static const char *const chemistry[][2] = { { "Li-ion", "LION" }, { "Li-poly", "LiP" }, { "NiMH", "NiMH" }, { "NiCd", "NiCd" } };
        if (out_len < sizeof info) return fail(ERROR_INSUFFICIENT_BUFFER);
        for (size_t i = 0; i < sizeof chemistry / sizeof *chemistry; i++)
            if (!strcmp(b.technology, chemistry[i][0])) memcpy(info.chemistry, chemistry[i][1], strlen(chemistry[i][1]));
        info.designed = b.design > 0 ? (DWORD)b.design : 0;
        info.full_charged = b.full > 0 ? (DWORD)b.full : 0;
        info.alert1 = b.alarm > 0 ? (DWORD)b.alarm : 0;
        info.cycles = b.cycles > 0 ? (DWORD)b.cycles : 0;
        memcpy(out, &info, sizeof info);
        if (returned) *returned = sizeof info;
        return ok();
    }
    if (level == 4 || level == 6) { /* BatteryDeviceName, BatteryManufactureName */
        if (supply_text(names[index], level == 4 ? "model_name" : "manufacturer", text, sizeof text)) return fail(ERROR_INVALID_FUNCTION);
        size_t units = to_utf16(text, NULL, 0);
        if (out_len < (units + 1) * 2) return fail(ERROR_INSUFFICIENT_BUFFER);
        to_utf16(text, out, units + 1);
        if (returned) *returned = (DWORD)(units + 1) * 2;
        return ok();
    }
    return fail(ERROR_INVALID_FUNCTION);
}

DWORD GetLogicalDrives(void) { errno = 0; return 0; }

#define DRIVE_NO_ROOT_DIR 1
DWORD GetDriveTypeW(const WCHAR *root) { (void)root; return DRIVE_NO_ROOT_DIR; }

/* ---- user32: a desktop with no other windows; Mono's own windows are not Win32 windows ---- */

BOOL EnumWindows(void *callback, intptr_t param) { (void)callback; (void)param; return ok(); }
BOOL IsWindowVisible(HANDLE hwnd) { (void)hwnd; return 0; }
HANDLE GetWindow(HANDLE hwnd, DWORD cmd) { (void)hwnd; (void)cmd; errno = ERROR_INVALID_WINDOW_HANDLE; return NULL; }
int32_t GetWindowLongW(HANDLE hwnd, int index) { (void)hwnd; (void)index; errno = ERROR_INVALID_WINDOW_HANDLE; return 0; }
int32_t GetWindowTextLengthW(HANDLE hwnd) { (void)hwnd; errno = ERROR_INVALID_WINDOW_HANDLE; return 0; }

int32_t GetWindowTextW(HANDLE hwnd, WCHAR *text, int max)
{
    (void)hwnd;
    if (text && max > 0) text[0] = 0;
    errno = ERROR_INVALID_WINDOW_HANDLE;
    return 0;
}

DWORD GetWindowThreadProcessId(HANDLE hwnd, DWORD *pid)
{
    (void)hwnd;
    if (pid) *pid = 0;
    errno = ERROR_INVALID_WINDOW_HANDLE;
    return 0;
}

HANDLE GetForegroundWindow(void) { return NULL; }
BOOL IsHungAppWindow(HANDLE hwnd) { (void)hwnd; return 0; }

BOOL PostMessage(HANDLE hwnd, DWORD msg, intptr_t w, intptr_t l)
{
    (void)hwnd; (void)msg; (void)w; (void)l;
    return fail(ERROR_INVALID_WINDOW_HANDLE);
}
BOOL PostMessageW(HANDLE hwnd, DWORD msg, intptr_t w, intptr_t l) { return PostMessage(hwnd, msg, w, l); }

/* The exact name SendMessage: the import is CharSet.Auto, which Mono looks up as written first. */
intptr_t SendMessage(HANDLE hwnd, int msg, intptr_t w, intptr_t l)
{
    (void)hwnd; (void)msg; (void)w; (void)l;
    errno = ERROR_INVALID_WINDOW_HANDLE;
    return 0;
}

/* Icons come from Bitmap.GetHicon, a libgdiplus object of Mono's: left alone. */
BOOL DestroyIcon(HANDLE icon) { (void)icon; return fail(ERROR_INVALID_HANDLE); }

/* No focus rules to lift: any running process (or ASFW_ANY, -1) is allowed. */
BOOL AllowSetForegroundWindow(int32_t pid)
{
    if (pid == -1 || (pid > 0 && (kill(pid, 0) == 0 || errno == EPERM))) return ok();
    return fail(ERROR_INVALID_PARAMETER);
}

/* The metrics of a 96-DPI desktop, the scale Mono's Windows Forms draws at. */
int32_t GetSystemMetrics(int index)
{
    switch (index) {
    case 11: case 12: return 32; /* SM_CXICON, SM_CYICON */
    case 49: case 50: return 16; /* SM_CXSMICON, SM_CYSMICON */
    default: return 0;
    }
}

BOOL SetProcessDPIAware(void) { return ok(); }

/* Display configuration belongs to WDDM display drivers, which Linux has none of. */
int32_t GetDisplayConfigBufferSizes(DWORD flags, DWORD *paths, DWORD *modes)
{
    (void)flags;
    if (paths) *paths = 0;
    if (modes) *modes = 0;
    return ERROR_NOT_SUPPORTED;
}
int32_t QueryDisplayConfig(DWORD flags, DWORD *paths, void *path_array, DWORD *modes, void *mode_array, void *topology)
{
    (void)flags; (void)paths; (void)path_array; (void)modes; (void)mode_array; (void)topology;
    return ERROR_NOT_SUPPORTED;
}
int32_t DisplayConfigGetDeviceInfo(void *packet) { (void)packet; return ERROR_NOT_SUPPORTED; }

/* A hotkey registered here could never reach a Mono window (there is no WM_HOTKEY), so every
   combination answers as already taken, the refusal the program already explains to the user. */
BOOL RegisterHotKey(HANDLE hwnd, int id, DWORD mods, DWORD vk)
{
    (void)hwnd; (void)id; (void)mods; (void)vk;
    return fail(ERROR_HOTKEY_ALREADY_REGISTERED);
}
BOOL UnregisterHotKey(HANDLE hwnd, int id) { (void)hwnd; (void)id; return fail(ERROR_HOTKEY_NOT_REGISTERED); }

/* ---- shell32, shcore, dwmapi, uxtheme, dxgi ---- */

/* QUNS_ACCEPTS_NOTIFICATIONS: no full-screen or presentation state is known on this desktop. */
int32_t SHQueryUserNotificationState(int32_t *state) { *state = 5; return 0; }

int32_t SetProcessDpiAwareness(int value) { (void)value; return 0; }

int32_t DwmSetWindowAttribute(HANDLE hwnd, int attr, void *value, int size)
{
    (void)hwnd; (void)attr; (void)value; (void)size;
    return E_NOTIMPL; /* there is no desktop window manager of Windows' */
}

/* Mono draws its own scroll bars; there is no visual style to change, which leaves nothing to fail. */
int32_t SetWindowTheme(HANDLE hwnd, const WCHAR *app, const WCHAR *ids) { (void)hwnd; (void)app; (void)ids; return 0; }

/* No DXGI on Linux: no factory, so no adapter list. */
int32_t CreateDXGIFactory1(const void *riid, void **factory) { (void)riid; *factory = NULL; return E_NOTIMPL; }

/* ---- gdi32: fonts from memory and font metadata. libgdiplus (PrivateFontCollection) does the real
   font work under Mono; GDI has no fonts or device contexts here. ---- */

/* Registers the font file's faces: the count comes from the data (a collection's header, or one face). */
HANDLE AddFontMemResourceEx(const uint8_t *font, DWORD size, void *reserved, DWORD *count)
{
    (void)reserved;
    DWORD faces = 0;
    if (font && size >= 12 && !memcmp(font, "ttcf", 4)) faces = (DWORD)font[8] << 24 | font[9] << 16 | font[10] << 8 | font[11];
    else if (font && size >= 12 && (!memcmp(font, "\0\1\0\0", 4) || !memcmp(font, "OTTO", 4) || !memcmp(font, "true", 4))) faces = 1;
    if (count) *count = faces;
    if (!faces || !count) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    struct entry e = { .kind = FONTMEM };
    return put(e);
}

BOOL RemoveFontMemResourceEx(HANDLE h) { return free_handle(h, FONTMEM); }

HANDLE CreateCompatibleDC(HANDLE dc) { (void)dc; struct entry e = { .kind = DC }; return put(e); }
BOOL DeleteDC(HANDLE dc) { return free_handle(dc, DC); }

/* No GDI font by that face exists here. */
HANDLE CreateFontW(int h, int w, int esc, int orient, int weight, DWORD italic, DWORD underline, DWORD strike,
                   DWORD charset, DWORD out_precision, DWORD clip_precision, DWORD quality, DWORD pitch, const WCHAR *face)
{
    (void)h; (void)w; (void)esc; (void)orient; (void)weight; (void)italic; (void)underline; (void)strike;
    (void)charset; (void)out_precision; (void)clip_precision; (void)quality; (void)pitch; (void)face;
    return NULL;
}

/* Nothing can be selected into our device contexts (fonts from Font.ToHfont are Mono's objects). */
HANDLE SelectObject(HANDLE dc, HANDLE object) { (void)dc; (void)object; return NULL; }

/* Only objects of the stand-in could be deleted, and it makes none: Mono's are left alone. */
BOOL DeleteObject(HANDLE object) { (void)object; return 0; }

int32_t GetTextFaceW(HANDLE dc, int count, WCHAR *face)
{
    (void)dc;
    if (face && count > 0) face[0] = 0;
    return 0;
}

#define GDI_ERROR 0xFFFFFFFFu
DWORD GetFontData(HANDLE dc, DWORD table_tag, DWORD offset, void *buffer, DWORD length)
{
    (void)dc; (void)table_tag; (void)offset; (void)buffer; (void)length;
    return GDI_ERROR;
}

DWORD GetGlyphIndicesW(HANDLE dc, const WCHAR *text, int count, uint16_t *glyphs, DWORD flags)
{
    (void)dc; (void)text; (void)count; (void)glyphs; (void)flags;
    return GDI_ERROR;
}

/* ---- pdh: queries open, but Linux has none of Windows' performance objects, so no counter can be
   added (PDH_CSTATUS_NO_OBJECT) and a query never holds one. ---- */

#define PDH_INVALID_HANDLE ((int32_t)0xC0000BBC)
#define PDH_CSTATUS_NO_OBJECT ((int32_t)0xC0000BB8)
#define PDH_FILE_NOT_FOUND ((int32_t)0xC0000BD1)
#define PDH_NO_DATA ((int32_t)0x800007D5)

int32_t PdhOpenQueryW(const WCHAR *source, intptr_t user, HANDLE *query)
{
    (void)user;
    if (source && *source) return PDH_FILE_NOT_FOUND; /* no performance logs either */
    struct entry e = { .kind = QUERY };
    *query = put(e);
    return *query ? 0 : PDH_INVALID_HANDLE;
}

int32_t PdhAddEnglishCounterW(HANDLE query, const WCHAR *path, intptr_t user, HANDLE *counter)
{
    (void)path; (void)user;
    *counter = NULL;
    return is_kind(query, QUERY) ? PDH_CSTATUS_NO_OBJECT : PDH_INVALID_HANDLE;
}

int32_t PdhCollectQueryData(HANDLE query) { return is_kind(query, QUERY) ? PDH_NO_DATA : PDH_INVALID_HANDLE; }

int32_t PdhGetFormattedCounterArrayW(HANDLE counter, DWORD format, DWORD *size, DWORD *count, void *items)
{
    (void)counter; (void)format; (void)size; (void)items;
    if (count) *count = 0;
    return PDH_INVALID_HANDLE;
}

int32_t PdhCloseQuery(HANDLE query) { return free_handle(query, QUERY) ? 0 : PDH_INVALID_HANDLE; }

/* ---- wlanapi: the WLAN AutoConfig service of Windows is not running here, so no client handle opens. ---- */

#define ERROR_SERVICE_NOT_ACTIVE 1062

DWORD WlanOpenHandle(DWORD version, void *reserved, DWORD *negotiated, HANDLE *client)
{
    (void)version; (void)reserved;
    if (negotiated) *negotiated = 0;
    if (client) *client = NULL;
    return ERROR_SERVICE_NOT_ACTIVE;
}
DWORD WlanCloseHandle(HANDLE client, void *reserved) { (void)client; (void)reserved; return ERROR_INVALID_HANDLE; }
DWORD WlanEnumInterfaces(HANDLE client, void *reserved, void **list) { (void)client; (void)reserved; if (list) *list = NULL; return ERROR_INVALID_HANDLE; }
DWORD WlanQueryInterface(HANDLE client, const void *iface, int opcode, void *reserved, DWORD *size, void **data, void *type)
{
    (void)client; (void)iface; (void)opcode; (void)reserved; (void)type;
    if (size) *size = 0;
    if (data) *data = NULL;
    return ERROR_INVALID_HANDLE;
}
void WlanFreeMemory(void *memory) { (void)memory; } /* nothing is ever handed out to free */
