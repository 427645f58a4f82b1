/*
 * Stand-in for the Windows API (kernel32, advapi32 and the other DLLs MemGuard and MemGuardLauncher
 * import), for running both programs under Mono on Linux. It is not part of the product: App.config
 * maps the Windows DLL names to this library off Windows, and each entry point answers from Linux
 * (/proc, kill...) or as a desktop with no other windows would. Win32 error codes go out through
 * errno, which Mono keeps as the last error of a SetLastError import.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef void *HANDLE;

#define CURRENT_PROCESS ((HANDLE)(intptr_t)-1)
#define ERROR_INVALID_HANDLE 6
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_PARAMETER 87
#define WAIT_FAILED 0xFFFFFFFFu

/* Handles of our own: a small table guarded by a mutex, since calls come from several threads. */
enum kind { FREE, TOKEN };
struct entry { enum kind kind; };
#define MAX_HANDLES 1024
static struct entry table[MAX_HANDLES];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static HANDLE put(enum kind kind)
{
    HANDLE h = NULL;
    pthread_mutex_lock(&lock);
    for (int i = 1; i < MAX_HANDLES; i++)
        if (table[i].kind == FREE) { table[i].kind = kind; h = (HANDLE)(intptr_t)(i * 4 + 0x10000); break; }
    pthread_mutex_unlock(&lock);
    return h;
}

static struct entry *get(HANDLE h)
{
    intptr_t v = (intptr_t)h - 0x10000;
    if (v <= 0 || v % 4 || v / 4 >= MAX_HANDLES || table[v / 4].kind == FREE) return NULL;
    return &table[v / 4];
}

static BOOL fail(int code) { errno = code; return 0; }
static BOOL ok(void) { errno = 0; return 1; }

/* ---- kernel32 ---- */

HANDLE GetCurrentProcess(void) { return CURRENT_PROCESS; }

BOOL CloseHandle(HANDLE h)
{
    if (h == CURRENT_PROCESS) return ok();
    pthread_mutex_lock(&lock);
    struct entry *e = get(h);
    if (e) e->kind = FREE;
    pthread_mutex_unlock(&lock);
    return e ? ok() : fail(ERROR_INVALID_HANDLE);
}

/* Handles the stand-in did not make (such as Mono's own Process.Handle) cannot be waited on or ended. */
DWORD WaitForSingleObject(HANDLE h, DWORD ms)
{
    (void)h; (void)ms;
    errno = ERROR_INVALID_HANDLE;
    return WAIT_FAILED;
}

BOOL TerminateProcess(HANDLE h, DWORD code)
{
    (void)h; (void)code;
    return fail(ERROR_INVALID_HANDLE);
}

/* ---- advapi32: the token of an ordinary interactive user (TokenElevationTypeDefault, not SYSTEM) ---- */

BOOL OpenProcessToken(HANDLE process, DWORD access, HANDLE *token)
{
    (void)access;
    if (process != CURRENT_PROCESS) return fail(ERROR_INVALID_HANDLE);
    *token = put(TOKEN);
    return *token ? ok() : fail(8);
}

BOOL GetTokenInformation(HANDLE token, int cls, void *info, DWORD length, DWORD *returned)
{
    pthread_mutex_lock(&lock);
    struct entry *e = get(token);
    int isToken = e && e->kind == TOKEN;
    pthread_mutex_unlock(&lock);
    if (!isToken) return fail(ERROR_INVALID_HANDLE);
    if (cls == 18) { /* TokenElevationType */
        *returned = 4;
        if (length < 4) return fail(ERROR_INSUFFICIENT_BUFFER);
        *(int32_t *)info = 1;
        return ok();
    }
    if (cls == 1) { /* TokenUser: SID_AND_ATTRIBUTES, then the SID S-1-5-21-0-0-0-<1000 + uid> */
        DWORD need = 2 * sizeof(void *) + 8 + 5 * 4;
        *returned = need;
        if (length < need) return fail(ERROR_INSUFFICIENT_BUFFER);
        uint8_t *sid = (uint8_t *)info + 2 * sizeof(void *);
        uint32_t sub[5] = { 21, 0, 0, 0, 1000 + (uint32_t)getuid() };
        memset(info, 0, need);
        sid[0] = 1; sid[1] = 5; sid[7] = 5;
        memcpy(sid + 8, sub, sizeof sub);
        *(void **)info = sid;
        return ok();
    }
    return fail(ERROR_INVALID_PARAMETER);
}
