/* Stand-in for Windows' advapi32.dll service calls (the Service Control Manager is a host these
 * machines lack), loaded by Mono as libadvapi32.so. It shares the state of stubs/bin/sc.exe: the
 * folder $CLAIMDISK_SCM_DIR, else $TMPDIR/claimdisk-scm, with NAME.service for an installed service
 * and NAME.pid for its process. OpenServiceW fails with 1060 for an unknown name; QueryServiceStatus
 * answers RUNNING while the pid lives, else STOPPED; StartServiceW and ControlService(STOP) run
 * `sc.exe start|stop NAME`. A failure's Win32 code goes back as errno, which Mono hands to
 * Marshal.GetLastWin32Error. */
#include <errno.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

extern char **environ;

#define SERVICE_WIN32_OWN_PROCESS 0x10
#define SERVICE_STOPPED 1
#define SERVICE_RUNNING 4
#define SERVICE_ACCEPT_STOP 1
#define SERVICE_CONTROL_STOP 1
#define ERROR_INVALID_SERVICE_CONTROL 1052
#define ERROR_SERVICE_DOES_NOT_EXIST 1060

typedef struct {
    uint32_t type, state, accepted, exit_code, specific_exit_code, checkpoint, wait_hint;
} ServiceStatus;

typedef struct {
    char name[256];   /* "" for the manager */
} Handle;

static void state_path(const char *name, const char *ext, char *out, size_t n)
{
    const char *dir = getenv("CLAIMDISK_SCM_DIR");
    const char *tmp = getenv("TMPDIR");
    if (dir && *dir)
        snprintf(out, n, "%s/%s%s", dir, name, ext);
    else
        snprintf(out, n, "%s/claimdisk-scm/%s%s", tmp && *tmp ? tmp : "/tmp", name, ext);
}

static int is_running(const char *name)
{
    char path[4096], stat[4096];
    long pid = 0;
    state_path(name, ".pid", path, sizeof path);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    if (fscanf(f, "%ld", &pid) != 1) pid = 0;
    fclose(f);
    if (pid <= 0) return 0;
    snprintf(path, sizeof path, "/proc/%ld/stat", pid);
    f = fopen(path, "r");
    if (!f) return 0;
    size_t len = fread(stat, 1, sizeof stat - 1, f);
    fclose(f);
    stat[len] = 0;
    const char *end = strrchr(stat, ')');   /* the state follows the command name */
    return end && end[1] == ' ' && end[2] != 'Z' && end[2] != 'X';
}

/* sc.exe's exit codes reach us as their low byte; give them back their Win32 value. */
static int win32_code(int status)
{
    static const int codes[] = { 1056, 1060, 1062, 1067, 1073 };
    for (size_t i = 0; i < sizeof codes / sizeof *codes; i++)
        if ((codes[i] & 0xFF) == status) return codes[i];
    return status;
}

static int run_sc(const char *command, const char *name)
{
    char *argv[] = { "sc.exe", (char *)command, (char *)name, NULL };
    pid_t pid;
    int status, rc = posix_spawnp(&pid, "sc.exe", NULL, NULL, argv, environ);
    if (rc != 0) return rc;                  /* ENOENT is ERROR_FILE_NOT_FOUND's 2 as well */
    while (waitpid(pid, &status, 0) < 0)
        if (errno != EINTR) return errno;
    return WIFEXITED(status) ? win32_code(WEXITSTATUS(status)) : 1067;
}

void *OpenSCManagerW(const uint16_t *machine, const uint16_t *database, uint32_t access)
{
    (void)machine; (void)database; (void)access;
    return calloc(1, sizeof(Handle));
}

void *OpenServiceW(void *scm, const uint16_t *name, uint32_t rights)
{
    (void)scm; (void)rights;
    Handle *h = calloc(1, sizeof(Handle));
    size_t i = 0;
    for (; name && name[i] && i < sizeof h->name - 1; i++)
        h->name[i] = name[i] < 128 && name[i] != '/' ? (char)name[i] : '_';
    char record[4096];
    state_path(h->name, ".service", record, sizeof record);
    if (i == 0 || access(record, F_OK) != 0) {
        free(h);
        errno = ERROR_SERVICE_DOES_NOT_EXIST;
        return NULL;
    }
    return h;
}

int QueryServiceStatus(void *service, ServiceStatus *status)
{
    Handle *h = service;
    memset(status, 0, sizeof *status);
    status->type = SERVICE_WIN32_OWN_PROCESS;
    if (is_running(h->name)) {
        status->state = SERVICE_RUNNING;
        status->accepted = SERVICE_ACCEPT_STOP;
    } else {
        status->state = SERVICE_STOPPED;
    }
    return 1;
}

int StartServiceW(void *service, uint32_t argc, void *argv)
{
    (void)argc; (void)argv;
    int rc = run_sc("start", ((Handle *)service)->name);
    if (rc != 0) { errno = rc; return 0; }
    return 1;
}

int ControlService(void *service, uint32_t control, ServiceStatus *status)
{
    if (control != SERVICE_CONTROL_STOP) { errno = ERROR_INVALID_SERVICE_CONTROL; return 0; }
    int rc = run_sc("stop", ((Handle *)service)->name);
    if (rc != 0) { errno = rc; return 0; }
    return QueryServiceStatus(service, status);
}

int CloseServiceHandle(void *handle)
{
    free(handle);
    return 1;
}
