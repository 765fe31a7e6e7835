/* Stand-in for the kernel32 calls of Torlazo.Update.exe, which Mono on Linux does not have: a job
   object, CreateProcess with a job attribute list, WaitForSingleObject, QueryFullProcessImageName
   and CloseHandle. Built into a shared library and loaded with LD_PRELOAD, so that Mono finds these
   functions in the process itself. CreateProcess starts the executable with Mono. */
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t wchar;
typedef struct { int Size; wchar *Reserved, *Desktop, *Title; int X, Y, XSize, YSize, XChars, YChars, Fill, Flags; short Show, ReservedSize; void *ReservedPtr, *Input, *Output, *Error, *Attributes; } StartupEx;
typedef struct { void *Process, *Thread; int Pid, Tid; } ProcessInfo;
typedef struct { void *Job; } AttributeList;

enum { Unused, Job, Process };
#define Limit 64
#define First 0x7a000
/* A child lives as long as the library; a job records its children as a bit mask. */
static struct { pid_t Pid; int Exited; wchar Image[4096]; } children[Limit];
static struct { int Kind, KillOnClose, Child; uint64_t Members; } handles[Limit];
static int childCount;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;

static void *NewHandle(int kind, int child)
{
    for (int i = 0; i < Limit; i++)
        if (handles[i].Kind == Unused) {
            handles[i].Kind = kind; handles[i].KillOnClose = 0; handles[i].Child = child; handles[i].Members = 0;
            return (void *)(intptr_t)(First + i);
        }
    return NULL;
}

static int Find(void *handle, int kind)
{
    intptr_t i = (intptr_t)handle - First;
    return i >= 0 && i < Limit && handles[i].Kind == kind ? (int)i : -1;
}

/* UTF-16 to UTF-8, surrogate pairs included. */
static char *Narrow(const wchar *text)
{
    size_t length = 0;
    while (text[length]) length++;
    char *out = malloc(length * 3 + 1), *p = out;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length) c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return out;
}

/* Splits a command line by the Windows rules: backslashes are literal unless they come before a
   quote, where each pair gives one backslash and an odd one escapes the quote. The program name,
   the first argument, is skipped. */
static int Split(const char *line, char **argv, int room)
{
    int count = 0;
    if (*line == '"') { line = strchr(line + 1, '"'); line = line ? line + 1 : ""; }
    else while (*line && *line != ' ' && *line != '\t') line++;
    for (;;) {
        while (*line == ' ' || *line == '\t') line++;
        if (!*line || count == room) return count;
        char *arg = malloc(strlen(line) + 1), *out = arg;
        int quoted = 0;
        while (*line && (quoted || (*line != ' ' && *line != '\t'))) {
            size_t slashes = strspn(line, "\\");
            if (line[slashes] == '"') {
                for (size_t i = 0; i < slashes / 2; i++) *out++ = '\\';
                if (slashes % 2) *out++ = '"'; else quoted = !quoted;
                line += slashes + 1;
            } else if (slashes) {
                memcpy(out, line, slashes); out += slashes; line += slashes;
            } else *out++ = *line++;
        }
        *out = 0;
        argv[count++] = arg;
    }
}

static void *Reap(void *slot)
{
    int child = (int)(intptr_t)slot, status;
    while (waitpid(children[child].Pid, &status, 0) < 0 && errno == EINTR) {}
    pthread_mutex_lock(&lock);
    children[child].Exited = 1;
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
    return NULL;
}

void *CreateJobObject(void *security, const wchar *name)
{
    pthread_mutex_lock(&lock);
    void *job = NewHandle(Job, -1);
    pthread_mutex_unlock(&lock);
    return job;
}

/* Only the extended limits (kind 9) are kept, and of them only kill-on-close (0x2000). */
int SetInformationJobObject(void *handle, int kind, void *limits, int length)
{
    pthread_mutex_lock(&lock);
    int job = Find(handle, Job);
    if (job >= 0 && kind == 9) handles[job].KillOnClose = (*(uint32_t *)((char *)limits + 16) & 0x2000) != 0;
    pthread_mutex_unlock(&lock);
    return job >= 0 && kind == 9;
}

int InitializeProcThreadAttributeList(AttributeList *list, int count, int flags, size_t *size)
{
    if (!list || *size < sizeof(AttributeList)) { *size = sizeof(AttributeList); return 0; }
    list->Job = NULL;
    return 1;
}

/* PROC_THREAD_ATTRIBUTE_JOB_LIST (0x2000D) with one job handle. */
int UpdateProcThreadAttribute(AttributeList *list, uint32_t flags, uintptr_t attribute, void **value, size_t size, void *previous, size_t *returned)
{
    if (attribute != 0x2000D || size < sizeof(void *)) return 0;
    list->Job = *value;
    return 1;
}

void DeleteProcThreadAttributeList(AttributeList *list) {}

/* Runs "mono <application> <arguments>" in the given folder, inside the job that an extended
   startup's attribute list names. With CREATE_NO_WINDOW the child has no console to write to. */
int CreateProcess(const wchar *application, const wchar *command, void *processSecurity, void *threadSecurity, int inherit, uint32_t flags, void *environment, const wchar *directory, StartupEx *startup, ProcessInfo *info)
{
    char *argv[66] = { "mono", Narrow(application) }, *line = Narrow(command), *folder = directory ? Narrow(directory) : NULL;
    int count = Split(line, argv + 2, 63);
    void *jobHandle = (flags & 0x80000) && startup->Attributes ? ((AttributeList *)startup->Attributes)->Job : NULL;
    pthread_mutex_lock(&lock);
    int job = jobHandle ? Find(jobHandle, Job) : -1, child = childCount;
    pid_t pid = (jobHandle && job < 0) || child == Limit ? -1 : fork();
    if (pid == 0) {
        sigset_t none;
        sigemptyset(&none);
        sigprocmask(SIG_SETMASK, &none, NULL);
        if (flags & 0x08000000) { int null = open("/dev/null", O_RDWR); dup2(null, 0); dup2(null, 1); dup2(null, 2); }
        if (folder && chdir(folder) != 0) _exit(127);
        execvp("mono", argv);
        _exit(127);
    }
    if (pid > 0) {
        children[childCount++].Pid = pid;
        for (int i = 0; application[i] && i < 4095; i++) children[child].Image[i] = application[i];
        if (job >= 0) handles[job].Members |= 1ull << child;
        pthread_t reaper;
        pthread_create(&reaper, NULL, Reap, (void *)(intptr_t)child);
        pthread_detach(reaper);
        info->Process = NewHandle(Process, child);
        info->Thread = NULL;
        info->Pid = pid;
        info->Tid = 0;
    }
    pthread_mutex_unlock(&lock);
    for (int i = 1; i < count + 2; i++) free(argv[i]);
    free(line);
    free(folder);
    return pid > 0;
}

/* Answers for the processes started here: 0 once exited, 0x102 on timeout, else WAIT_FAILED. */
uint32_t WaitForSingleObject(void *handle, uint32_t milliseconds)
{
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += milliseconds / 1000;
    until.tv_nsec += milliseconds % 1000 * 1000000L;
    if (until.tv_nsec >= 1000000000L) { until.tv_sec++; until.tv_nsec -= 1000000000L; }
    pthread_mutex_lock(&lock);
    int slot = Find(handle, Process);
    uint32_t result = slot < 0 ? 0xFFFFFFFF : 0;
    while (slot >= 0 && !children[handles[slot].Child].Exited && result == 0)
        if (milliseconds != 0xFFFFFFFF ? pthread_cond_timedwait(&changed, &lock, &until) == ETIMEDOUT : pthread_cond_wait(&changed, &lock) != 0)
            result = children[handles[slot].Child].Exited ? 0 : 0x102;
    pthread_mutex_unlock(&lock);
    return result;
}

int QueryFullProcessImageName(void *handle, uint32_t flags, wchar *name, int *length)
{
    pthread_mutex_lock(&lock);
    int slot = Find(handle, Process), size = 0;
    const wchar *image = slot < 0 ? NULL : children[handles[slot].Child].Image;
    while (image && image[size]) size++;
    int ok = image && size < *length;
    if (ok) { memcpy(name, image, (size + 1) * sizeof(wchar)); *length = size; }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* Closing a job whose limits carry kill-on-close ends the processes still running in it. */
int CloseHandle(void *handle)
{
    pthread_mutex_lock(&lock);
    int slot = Find(handle, Job);
    if (slot < 0) slot = Find(handle, Process);
    if (slot >= 0 && handles[slot].Kind == Job && handles[slot].KillOnClose)
        for (int child = 0; child < childCount; child++)
            if (handles[slot].Members >> child & 1 && !children[child].Exited) kill(children[child].Pid, SIGKILL);
    if (slot >= 0) handles[slot].Kind = Unused;
    pthread_mutex_unlock(&lock);
    return slot >= 0;
}
