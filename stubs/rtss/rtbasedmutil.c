/*
 * Stand-in for the real-time subsystem and its debugger utility library RtBaseDmUtil.dll (built as
 * libRtBaseDmUtil.so). It simulates the subsystem's processes in memory: PE images mapped at their ImageBase,
 * threads with an x64 CONTEXT each, one outstanding debug event per process, and the target actions (Stub*)
 * through which tests make a process do what a real target would. Status codes, event numbers and layouts match
 * NativeMethods and RtxConfigData. Not shipped; it runs the component where the subsystem does not exist.
 */
#if defined(__x86_64__) || defined(__i386__)
#include <cpuid.h>
#endif
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))

/* Status codes */
#define UTIL_SUCCESS 0
#define ERROR_INVALID_FUNCTION 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_PARTIAL_COPY 299
#define ERROR_NOACCESS 998
#define RTX_STATUS_EXCESSIVE 1460 /* RtxStatusCodes.Excessive: the wait's time limit elapsed */

/* NativeMethods.BDM_ENGINE_EVENT */
enum {
    BDM_EVENT_NONE = 0,
    BDM_EVENT_LOAD_DLL = 3,
    BDM_EVENT_UNLOAD_DLL = 4,
    BDM_EVENT_CREATE_THREAD = 5,
    BDM_EVENT_EXIT_THREAD = 6,
    BDM_EVENT_EXIT_PROCESS = 7,
    BDM_EVENT_BREAKPOINT_HIT = 8,
    BDM_EVENT_DSTEP_COMPLETE = 9,
    BDM_EVENT_DEBUG_STRING = 10,
    BDM_EVENT_DEBUG_MONITOR_EXCEPTION = 11
};

#define DBG_CONTINUE 0x00010002u
#define DEBUGGER_VERSION 6 /* the version of the stand-in engine */

/* CreateDebuggedProcess options */
#define OPTION_PRIORITY 0x2
#define OPTION_AFFINITY 0x4

/* x64 CONTEXT */
#define CONTEXT_SIZE 1232
#define CONTEXT_EFLAGS 0x44
#define CONTEXT_RSP 0x98
#define CONTEXT_RIP 0xF8
#define TRAP_FLAG 0x100
#define AVX_SIZE (16 * 32)

#define MAX_PROCESSES 256
#define MAX_THREADS 32
#define MAX_REGIONS 16
#define MAX_EVENTS 64
#define SCRATCH_BASE 0x7FFE0000ull
#define SCRATCH_SIZE 0x10000u
#define STACK_TOP 0x7FF00000ull

typedef struct {
    uint32_t bdmEvent;
    uint32_t processId;
    uint32_t threadId;
    uint32_t continueStatus;
    uintptr_t hProcess;
    uintptr_t hThread;
    uint64_t address;
    uint64_t address2;
    uint32_t u32Array[3];
} UTIL_DEBUG_EVENT;

typedef struct {
    uint32_t ProcessId;
    uint32_t IsExitHandler;
} DBG_RTX_ENUM_PROCESSES_RETURN;

typedef struct {
    uint64_t base;
    uint64_t size;
    uint8_t *data;
} region_t;

typedef struct {
    int used;
    uint32_t id;
    uintptr_t handle;
    uint8_t context[CONTEXT_SIZE];
    uint8_t avx[AVX_SIZE];
    uint32_t suspendCount;
    int32_t priority;
    uint64_t affinity;
} thread_t;

typedef struct {
    int used;
    int exited;
    int debugged;
    int exitHandler;
    int startPending; /* the outstanding event is the process start */
    uint32_t pid;
    int32_t key;
    uintptr_t handle;
    uint64_t imageBase;
    uint64_t entry;
    uint32_t options;
    uint64_t virCacheMax;
    uint64_t priTimeMax;
    uint32_t scratchUsed;
    region_t regions[MAX_REGIONS];
    thread_t threads[MAX_THREADS];
    UTIL_DEBUG_EVENT queue[MAX_EVENTS];
    int queueHead, queueCount;
    int outstanding;
} process_t;

static process_t g_processes[MAX_PROCESSES];
static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t g_eventQueued = PTHREAD_COND_INITIALIZER;
static uint32_t g_nextPid = 100, g_nextTid = 1000;
static int32_t g_nextKey = 1;
static uintptr_t g_nextHandle = 0x40;

/* ---- helpers (called with g_lock held) ---- */

static uint64_t ctx_get(thread_t *t, int offset) { uint64_t v = 0; memcpy(&v, t->context + offset, offset == CONTEXT_EFLAGS ? 4 : 8); return v; }
static void ctx_set(thread_t *t, int offset, uint64_t v) { memcpy(t->context + offset, &v, offset == CONTEXT_EFLAGS ? 4 : 8); }

static process_t *process_by_key(int32_t key)
{
    for (int i = 0; i < MAX_PROCESSES; i++)
        if (g_processes[i].used && g_processes[i].debugged && g_processes[i].key == key)
            return &g_processes[i];
    return NULL;
}

static process_t *process_by_handle(int32_t key, uintptr_t hProcess)
{
    process_t *p = process_by_key(key);
    return (p && p->handle == hProcess && !p->exited) ? p : NULL;
}

static process_t *process_by_pid(uint32_t pid)
{
    for (int i = 0; i < MAX_PROCESSES; i++)
        if (g_processes[i].used && !g_processes[i].exited && g_processes[i].pid == pid)
            return &g_processes[i];
    return NULL;
}

static thread_t *thread_by_handle(int32_t key, uintptr_t hThread)
{
    process_t *p = process_by_key(key);
    if (!p) return NULL;
    for (int i = 0; i < MAX_THREADS; i++)
        if (p->threads[i].used && p->threads[i].handle == hThread)
            return &p->threads[i];
    return NULL;
}

static thread_t *thread_by_id(process_t *p, uint32_t tid)
{
    for (int i = 0; i < MAX_THREADS; i++)
        if (p->threads[i].used && p->threads[i].id == tid)
            return &p->threads[i];
    return NULL;
}

static thread_t *new_thread(process_t *p, uint64_t rip, int32_t priority, uint64_t affinity)
{
    for (int i = 0; i < MAX_THREADS; i++) {
        thread_t *t = &p->threads[i];
        if (t->used) continue;
        memset(t, 0, sizeof *t);
        t->used = 1;
        t->id = g_nextTid; g_nextTid += 4;
        t->handle = g_nextHandle; g_nextHandle += 4;
        t->priority = priority;
        t->affinity = affinity;
        ctx_set(t, CONTEXT_RIP, rip);
        ctx_set(t, CONTEXT_RSP, STACK_TOP - 0x1000 * i);
        ctx_set(t, CONTEXT_EFLAGS, 0x202);
        for (int r = 0; r < 16; r++) /* each YMM register holds its own number in every byte */
            memset(t->avx + r * 32, r, 32);
        return t;
    }
    return NULL;
}

static region_t *region_at(process_t *p, uint64_t address)
{
    for (int i = 0; i < MAX_REGIONS; i++) {
        region_t *r = &p->regions[i];
        if (r->data && address >= r->base && address < r->base + r->size)
            return r;
    }
    return NULL;
}

static region_t *map_region(process_t *p, uint64_t base, uint64_t size)
{
    for (int i = 0; i < MAX_REGIONS; i++) {
        region_t *r = &p->regions[i];
        if (r->data) continue;
        r->data = calloc(1, size);
        r->base = base;
        r->size = size;
        return r;
    }
    return NULL;
}

/* Bytes that can be read or written from address on, at most length. */
static uint32_t accessible(process_t *p, uint64_t address, uint32_t length, uint8_t **where)
{
    region_t *r = region_at(p, address);
    if (!r) return 0;
    *where = r->data + (address - r->base);
    uint64_t left = r->base + r->size - address;
    return left < length ? (uint32_t)left : length;
}

static void queue_event(process_t *p, uint32_t bdmEvent, thread_t *t, uint64_t address, uint64_t address2,
                        uint32_t a0, uint32_t a1, uint32_t a2)
{
    if (!p->debugged || p->queueCount == MAX_EVENTS) return;
    UTIL_DEBUG_EVENT *e = &p->queue[(p->queueHead + p->queueCount++) % MAX_EVENTS];
    memset(e, 0, sizeof *e);
    e->bdmEvent = bdmEvent;
    e->processId = p->pid;
    e->threadId = t->id;
    e->continueStatus = DBG_CONTINUE;
    e->hProcess = p->handle;
    e->hThread = t->handle;
    e->address = address;
    e->address2 = address2;
    e->u32Array[0] = a0;
    e->u32Array[1] = a1;
    e->u32Array[2] = a2;
    pthread_cond_broadcast(&g_eventQueued);
}

/* The process-start event a create or an attach hands back, outstanding until continued. */
static void start_session(process_t *p, UTIL_DEBUG_EVENT *ev)
{
    thread_t *main = &p->threads[0];
    p->key = g_nextKey++;
    p->debugged = 1;
    p->queueHead = p->queueCount = 0;
    p->outstanding = 1;
    p->startPending = 1;
    memset(ev, 0, sizeof *ev);
    ev->processId = p->pid;
    ev->threadId = main->id;
    ev->continueStatus = DBG_CONTINUE;
    ev->hProcess = p->handle;
    ev->hThread = main->handle;
    ev->address = p->imageBase;
    ev->u32Array[0] = (uint32_t)p->key;
}

static uint8_t *read_file(const char *path, long *size)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    *size = ftell(f);
    fseek(f, 0, SEEK_SET);
    uint8_t *buf = malloc(*size > 0 ? *size : 1);
    if (fread(buf, 1, *size, f) != (size_t)*size) { free(buf); buf = NULL; }
    fclose(f);
    return buf;
}

#define RD16(b, o) ((uint32_t)(b)[o] | (uint32_t)(b)[(o) + 1] << 8)
#define RD32(b, o) (RD16(b, o) | RD16(b, (o) + 2) << 16)

/* Maps a PE image: headers, each section at its RVA, zero fill to SizeOfImage. 0 or an error code. */
static uint32_t map_image(process_t *p, const char *path, uint64_t base, uint64_t *mappedBase, uint64_t *entry)
{
    long size = 0;
    uint8_t *file = read_file(path, &size);
    if (!file) return ERROR_FILE_NOT_FOUND;
    uint32_t status = ERROR_INVALID_PARAMETER;
    if (size < 0x40) goto done;
    uint32_t nt = RD32(file, 0x3C);
    if ((long)nt + 24 + 64 > size) goto done;
    uint32_t sections = RD16(file, nt + 6), optSize = RD16(file, nt + 20), opt = nt + 24;
    uint32_t magic = RD16(file, opt);
    uint64_t imageBase = magic == 0x20B ? ((uint64_t)RD32(file, opt + 28) << 32 | RD32(file, opt + 24)) : RD32(file, opt + 28);
    uint32_t sizeOfImage = RD32(file, opt + 56), sizeOfHeaders = RD32(file, opt + 60);
    if (base == 0) base = imageBase;
    region_t *r = map_region(p, base, sizeOfImage);
    if (!r) goto done;
    memcpy(r->data, file, sizeOfHeaders < size ? sizeOfHeaders : size);
    for (uint32_t s = 0; s < sections; s++) {
        uint32_t h = opt + optSize + s * 40;
        if ((long)h + 40 > size) break;
        uint32_t rva = RD32(file, h + 12), raw = RD32(file, h + 16), ptr = RD32(file, h + 20);
        if (rva >= sizeOfImage || (long)ptr >= size) continue;
        if (raw > sizeOfImage - rva) raw = sizeOfImage - rva;
        if ((long)(ptr + raw) > size) raw = size - ptr;
        memcpy(r->data + rva, file + ptr, raw);
    }
    *mappedBase = base;
    *entry = base + RD32(file, opt + 16);
    status = UTIL_SUCCESS;
done:
    free(file);
    return status;
}

/* Places bytes in the process's scratch memory and returns their address. */
static uint64_t scratch_put(process_t *p, const void *bytes, uint32_t length)
{
    if (!region_at(p, SCRATCH_BASE)) map_region(p, SCRATCH_BASE, SCRATCH_SIZE);
    if (p->scratchUsed + length > SCRATCH_SIZE) p->scratchUsed = 0;
    uint64_t address = SCRATCH_BASE + p->scratchUsed;
    memcpy(region_at(p, SCRATCH_BASE)->data + p->scratchUsed, bytes, length);
    p->scratchUsed = (p->scratchUsed + length + 7) & ~7u;
    return address;
}

/* ---- RtBaseDmUtil.dll ---- */

EXPORT uint32_t UtilInit(uint8_t startSubsystem) { return UTIL_SUCCESS; }

EXPORT uint32_t UtilPlatformDetach(void) { return UTIL_SUCCESS; }

EXPORT uint32_t UtilCheckDebuggerVersion(uint32_t current, uint32_t minimum, uint32_t *componentVersion)
{
    *componentVersion = DEBUGGER_VERSION;
    return UTIL_SUCCESS;
}

EXPORT uint32_t UtilCreateDebuggedProcess(const char *appName, const char *cmdLine, uint32_t creationFlags, uint32_t consolePid,
                                          uint64_t affinity, uint32_t priority, uint32_t options, uint64_t virCacheMax,
                                          uint64_t priTimeMax, UTIL_DEBUG_EVENT *ev)
{
    char path[4096] = "";
    if (appName) {
        snprintf(path, sizeof path, "%s", appName);
    } else if (cmdLine) { /* "file" args */
        const char *s = cmdLine + (cmdLine[0] == '"');
        size_t n = strcspn(s, cmdLine[0] == '"' ? "\"" : " ");
        snprintf(path, sizeof path, "%.*s", (int)n, s);
    }
    if (((options & OPTION_PRIORITY) && priority > 127) || ((options & OPTION_AFFINITY) && affinity == 0))
        return ERROR_INVALID_PARAMETER;

    pthread_mutex_lock(&g_lock);
    uint32_t status = ERROR_INVALID_PARAMETER;
    process_t *p = NULL;
    for (int i = 0; i < MAX_PROCESSES && !p; i++)
        if (!g_processes[i].used || g_processes[i].exited) p = &g_processes[i];
    if (p) {
        for (int i = 0; i < MAX_REGIONS; i++) free(p->regions[i].data);
        memset(p, 0, sizeof *p);
        status = map_image(p, path, 0, &p->imageBase, &p->entry);
    }
    if (status == UTIL_SUCCESS) {
        p->used = 1;
        p->pid = g_nextPid; g_nextPid += 4;
        p->handle = g_nextHandle; g_nextHandle += 4;
        p->options = options;
        p->virCacheMax = virCacheMax;
        p->priTimeMax = priTimeMax;
        new_thread(p, p->entry, (options & OPTION_PRIORITY) ? (int32_t)priority : 0, (options & OPTION_AFFINITY) ? affinity : 1);
        start_session(p, ev);
    }
    pthread_mutex_unlock(&g_lock);
    return status;
}

EXPORT uint32_t UtilDebugActiveProcess(uint32_t processId, UTIL_DEBUG_EVENT *ev)
{
    pthread_mutex_lock(&g_lock);
    process_t *p = process_by_pid(processId);
    uint32_t status = (p && !p->debugged) ? UTIL_SUCCESS : ERROR_INVALID_PARAMETER;
    if (status == UTIL_SUCCESS) start_session(p, ev);
    pthread_mutex_unlock(&g_lock);
    return status;
}

/* The process goes on running undebugged; its pending events are dropped. */
EXPORT uint32_t UtilDebugActiveProcessStop(int32_t key, uint32_t processId)
{
    pthread_mutex_lock(&g_lock);
    process_t *p = process_by_key(key);
    uint32_t status = (p && p->pid == processId) ? UTIL_SUCCESS : ERROR_INVALID_PARAMETER;
    if (status == UTIL_SUCCESS) {
        p->debugged = 0;
        p->queueCount = 0;
        p->outstanding = 0;
        p->startPending = 0;
    }
    pthread_mutex_unlock(&g_lock);
    return status;
}

EXPORT uint32_t UtilWaitForDebugEvent(int32_t key, uint32_t milliseconds, UTIL_DEBUG_EVENT *ev)
{
    struct timespec deadline;
    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_sec += milliseconds / 1000;
    deadline.tv_nsec += (long)(milliseconds % 1000) * 1000000;
    if (deadline.tv_nsec >= 1000000000) { deadline.tv_sec++; deadline.tv_nsec -= 1000000000; }

    pthread_mutex_lock(&g_lock);
    process_t *p;
    while (!(p = process_by_key(key)) || p->outstanding || p->queueCount == 0) {
        if (pthread_cond_timedwait(&g_eventQueued, &g_lock, &deadline) == ETIMEDOUT) {
            pthread_mutex_unlock(&g_lock);
            return RTX_STATUS_EXCESSIVE;
        }
    }
    *ev = p->queue[p->queueHead];
    p->queueHead = (p->queueHead + 1) % MAX_EVENTS;
    p->queueCount--;
    p->outstanding = 1;
    pthread_mutex_unlock(&g_lock);
    return UTIL_SUCCESS;
}

/* Continuing the process-start event brings the process to its loader breakpoint. */
EXPORT uint32_t UtilContinueDebugEvent(int32_t key, uint32_t processId, uint32_t threadId, uint32_t continueStatus)
{
    pthread_mutex_lock(&g_lock);
    process_t *p = process_by_key(key);
    uint32_t status = (p && p->pid == processId && p->outstanding) ? UTIL_SUCCESS : ERROR_INVALID_FUNCTION;
    if (status == UTIL_SUCCESS) {
        p->outstanding = 0;
        if (p->startPending) {
            p->startPending = 0;
            queue_event(p, BDM_EVENT_BREAKPOINT_HIT, &p->threads[0], p->entry, 0, 0, 0, 0);
        }
        pthread_cond_broadcast(&g_eventQueued);
    }
    pthread_mutex_unlock(&g_lock);
    return status;
}

EXPORT uint32_t UtilReadMemory(int32_t key, uintptr_t hProcess, uint64_t address, uint32_t length, uint8_t *buffer, uint32_t *bytesRead)
{
    pthread_mutex_lock(&g_lock);
    process_t *p = process_by_handle(key, hProcess);
    uint8_t *where = NULL;
    uint32_t n = p ? accessible(p, address, length, &where) : 0;
    if (n) memcpy(buffer, where, n);
    *bytesRead = n;
    pthread_mutex_unlock(&g_lock);
    if (!p) return ERROR_INVALID_HANDLE;
    return n == length ? UTIL_SUCCESS : n ? ERROR_PARTIAL_COPY : ERROR_NOACCESS;
}

EXPORT uint32_t UtilReadMemoryPointer(int32_t key, uintptr_t hProcess, uint64_t address, uint64_t *pointer)
{
    uint32_t bytesRead = 0;
    uint32_t status = UtilReadMemory(key, hProcess, address, sizeof *pointer, (uint8_t *)pointer, &bytesRead);
    return status == UTIL_SUCCESS ? UTIL_SUCCESS : ERROR_NOACCESS;
}

EXPORT uint32_t UtilWriteMemory(int32_t key, uintptr_t hProcess, uint64_t address, uint32_t length, const uint8_t *data)
{
    pthread_mutex_lock(&g_lock);
    process_t *p = process_by_handle(key, hProcess);
    uint8_t *where = NULL;
    uint32_t status = !p ? ERROR_INVALID_HANDLE : accessible(p, address, length, &where) == length ? UTIL_SUCCESS : ERROR_NOACCESS;
    if (status == UTIL_SUCCESS) memcpy(where, data, length);
    pthread_mutex_unlock(&g_lock);
    return status;
}

EXPORT uint32_t UtilRestoreOriginalInstruction(int32_t key, uintptr_t hProcess, uint64_t address, uint8_t instruction)
{
    return UtilWriteMemory(key, hProcess, address, 1, &instruction);
}

EXPORT uint32_t UtilEnableInstructionBreakpoint(int32_t key, uintptr_t hProcess, uint64_t address)
{
    return UtilRestoreOriginalInstruction(key, hProcess, address, 0xCC);
}

/* Thread operations: the handle's thread or ERROR_INVALID_HANDLE. */
#define WITH_THREAD(key, hThread, body) \
    pthread_mutex_lock(&g_lock); \
    thread_t *t = thread_by_handle(key, hThread); \
    if (t) { body; } \
    pthread_mutex_unlock(&g_lock); \
    return t ? UTIL_SUCCESS : ERROR_INVALID_HANDLE;

EXPORT uint32_t UtilEnableSingleStep(int32_t key, uintptr_t hThread)
{
    WITH_THREAD(key, hThread, ctx_set(t, CONTEXT_EFLAGS, ctx_get(t, CONTEXT_EFLAGS) | TRAP_FLAG))
}

EXPORT uint32_t UtilClearSingleStep(int32_t key, uintptr_t hThread)
{
    WITH_THREAD(key, hThread, ctx_set(t, CONTEXT_EFLAGS, ctx_get(t, CONTEXT_EFLAGS) & ~TRAP_FLAG))
}

/* Back onto the INT3; with refocus the thread single-steps the original instruction. */
EXPORT uint32_t UtilRewindRip(int32_t key, uintptr_t hThread, uint8_t refocus)
{
    WITH_THREAD(key, hThread,
        ctx_set(t, CONTEXT_RIP, ctx_get(t, CONTEXT_RIP) - 1);
        if (refocus) ctx_set(t, CONTEXT_EFLAGS, ctx_get(t, CONTEXT_EFLAGS) | TRAP_FLAG))
}

/* Past the INT3 again. */
EXPORT uint32_t UtilResetRip(int32_t key, uintptr_t hProcess, uintptr_t hThread, uint8_t refocus)
{
    WITH_THREAD(key, hThread,
        ctx_set(t, CONTEXT_RIP, ctx_get(t, CONTEXT_RIP) + 1);
        if (refocus) ctx_set(t, CONTEXT_EFLAGS, ctx_get(t, CONTEXT_EFLAGS) | TRAP_FLAG))
}

EXPORT uint32_t UtilGetContext(int32_t key, uintptr_t hThread, int32_t contextFlags, uint8_t *context, uint32_t length)
{
    WITH_THREAD(key, hThread, memcpy(context, t->context, length < CONTEXT_SIZE ? length : CONTEXT_SIZE))
}

EXPORT uint32_t UtilSetContext(int32_t key, uintptr_t hThread, const uint8_t *context, uint32_t length)
{
    WITH_THREAD(key, hThread, memcpy(t->context, context, length < CONTEXT_SIZE ? length : CONTEXT_SIZE))
}

EXPORT uint32_t UtilGetAvxRegisters(int32_t key, uintptr_t hThread, uint8_t *buffer, uint32_t length)
{
    WITH_THREAD(key, hThread, memcpy(buffer, t->avx, length < AVX_SIZE ? length : AVX_SIZE))
}

EXPORT uint32_t UtilGetVolatileProperties(int32_t key, uintptr_t hProcess, uintptr_t hThread, int32_t *priority, uint64_t *affinity)
{
    WITH_THREAD(key, hThread, *priority = t->priority; *affinity = t->affinity)
}

EXPORT uint32_t UtilSuspend(int32_t key, uintptr_t hThread, uint32_t *previousCount)
{
    WITH_THREAD(key, hThread, *previousCount = t->suspendCount++)
}

EXPORT uint32_t UtilResume(int32_t key, uintptr_t hThread, uint32_t *previousCount)
{
    WITH_THREAD(key, hThread, *previousCount = t->suspendCount; if (t->suspendCount) t->suspendCount--)
}

EXPORT uint32_t UtilGetRtssCpuFeatures(uint32_t *features)
{
    *features = 0;
#if defined(__x86_64__) || defined(__i386__)
    unsigned a, b, c, d;
    if (__get_cpuid(1, &a, &b, &c, &d) && (c & bit_AVX)) *features |= 0x1;
    if (__get_cpuid_count(7, 0, &a, &b, &c, &d) && (b & bit_AVX2)) *features |= 0x2;
#endif
    return UTIL_SUCCESS;
}

/* The target ends: EXIT_PROCESS with the exit code is its last event. */
EXPORT uint32_t UtilTerminateProcess(int32_t key, uintptr_t hProcess, uint32_t exitCode)
{
    pthread_mutex_lock(&g_lock);
    process_t *p = process_by_handle(key, hProcess);
    if (p) {
        queue_event(p, BDM_EVENT_EXIT_PROCESS, &p->threads[0], 0, 0, exitCode, 0, 0);
        p->exited = 1;
    }
    pthread_mutex_unlock(&g_lock);
    return p ? UTIL_SUCCESS : ERROR_INVALID_HANDLE;
}

EXPORT uint32_t UtilEnumProcess(DBG_RTX_ENUM_PROCESSES_RETURN *buffer, int32_t length, int32_t *bytesWritten)
{
    int n = 0;
    pthread_mutex_lock(&g_lock);
    for (int i = 0; i < MAX_PROCESSES; i++) {
        process_t *p = &g_processes[i];
        if (!p->used || p->exited || (int)((n + 1) * sizeof *buffer) > length) continue;
        buffer[n].ProcessId = p->pid;
        buffer[n].IsExitHandler = (uint32_t)p->exitHandler;
        n++;
    }
    pthread_mutex_unlock(&g_lock);
    *bytesWritten = n * (int32_t)sizeof *buffer;
    return UTIL_SUCCESS;
}

EXPORT uint32_t UtilCloseHandle(int32_t key, uintptr_t handle) { return UTIL_SUCCESS; }

/* ---- target actions, for tests: each makes the target do what queues the event a real one would ---- */

#define WITH_TARGET(pid, tid, body) \
    uint32_t status = ERROR_INVALID_PARAMETER; \
    pthread_mutex_lock(&g_lock); \
    process_t *p = process_by_pid(pid); \
    thread_t *t = p ? thread_by_id(p, tid ? tid : p->threads[0].id) : NULL; \
    if (t) { status = UTIL_SUCCESS; body; } \
    pthread_mutex_unlock(&g_lock); \
    return status;

/* The launch options the subsystem received. */
EXPORT uint32_t StubGetLaunchOptions(uint32_t pid, uint32_t *options, uint64_t *virCacheMax, uint64_t *priTimeMax)
{
    WITH_TARGET(pid, 0, *options = p->options; *virCacheMax = p->virCacheMax; *priTimeMax = p->priTimeMax)
}

/* Returns the new thread's id, 0 on failure. */
EXPORT uint32_t StubCreateThread(uint32_t pid, uint64_t startAddress, int32_t priority)
{
    uint32_t tid = 0;
    pthread_mutex_lock(&g_lock);
    process_t *p = process_by_pid(pid);
    thread_t *t = p ? new_thread(p, startAddress, priority, p->threads[0].affinity) : NULL;
    if (t) {
        tid = t->id;
        queue_event(p, BDM_EVENT_CREATE_THREAD, t, 0, startAddress, 0, 0, 0);
    }
    pthread_mutex_unlock(&g_lock);
    return tid;
}

EXPORT uint32_t StubExitThread(uint32_t pid, uint32_t tid, uint32_t exitCode)
{
    WITH_TARGET(pid, tid, queue_event(p, BDM_EVENT_EXIT_THREAD, t, 0, 0, exitCode, 0, 0); t->used = 0)
}

/* Maps a DLL (at base, or its ImageBase when 0) and places its name and a pointer to it in target memory. */
EXPORT uint32_t StubLoadDll(uint32_t pid, const char *path, uint64_t base, uint8_t unicode)
{
    uint64_t mapped = 0, entry = 0;
    WITH_TARGET(pid, 0,
        status = map_image(p, path, base, &mapped, &entry);
        if (status == UTIL_SUCCESS) {
            size_t n = strlen(path) + 1;
            uint16_t wide[4096];
            for (size_t i = 0; i < n && i < 4096; i++) wide[i] = (uint8_t)path[i];
            uint64_t name = unicode ? scratch_put(p, wide, (uint32_t)(n * 2)) : scratch_put(p, path, (uint32_t)n);
            uint64_t pointer = scratch_put(p, &name, sizeof name);
            queue_event(p, BDM_EVENT_LOAD_DLL, t, mapped, pointer, 0, 0, unicode);
        })
}

EXPORT uint32_t StubUnloadDll(uint32_t pid, uint64_t base)
{
    WITH_TARGET(pid, 0,
        region_t *r = region_at(p, base);
        if (!r || r->base != base) { status = ERROR_INVALID_PARAMETER; }
        else {
            free(r->data);
            r->data = NULL;
            queue_event(p, BDM_EVENT_UNLOAD_DLL, t, base, 0, 0, 0, 0);
        })
}

/* The thread runs into the INT3 at address: BREAKPOINT_HIT with Rip past it. Only where an INT3 is. */
EXPORT uint32_t StubExecuteInt3(uint32_t pid, uint32_t tid, uint64_t address)
{
    WITH_TARGET(pid, tid,
        uint8_t *where = NULL;
        if (!accessible(p, address, 1, &where) || *where != 0xCC) { status = ERROR_INVALID_PARAMETER; }
        else {
            ctx_set(t, CONTEXT_RIP, address + 1);
            queue_event(p, BDM_EVENT_BREAKPOINT_HIT, t, address, 0, 0, 0, 0);
        })
}

/* The thread executes one instruction and stops at nextRip: DSTEP_COMPLETE, only with the trap flag set. */
EXPORT uint32_t StubFinishStep(uint32_t pid, uint32_t tid, uint64_t nextRip)
{
    WITH_TARGET(pid, tid,
        if (!(ctx_get(t, CONTEXT_EFLAGS) & TRAP_FLAG)) { status = ERROR_INVALID_PARAMETER; }
        else {
            ctx_set(t, CONTEXT_EFLAGS, ctx_get(t, CONTEXT_EFLAGS) & ~TRAP_FLAG);
            ctx_set(t, CONTEXT_RIP, nextRip);
            queue_event(p, BDM_EVENT_DSTEP_COMPLETE, t, nextRip, 0, 0, 0, 0);
        })
}

EXPORT uint32_t StubDebugString(uint32_t pid, uint32_t tid, const char *text, uint8_t wide)
{
    WITH_TARGET(pid, tid,
        size_t n = strlen(text) + 1;
        uint16_t w[4096];
        for (size_t i = 0; i < n && i < 4096; i++) w[i] = (uint8_t)text[i];
        uint64_t address = wide ? scratch_put(p, w, (uint32_t)(n * 2)) : scratch_put(p, text, (uint32_t)n);
        queue_event(p, BDM_EVENT_DEBUG_STRING, t, address, 0, wide, (uint32_t)n, 0))
}

EXPORT uint32_t StubRaiseException(uint32_t pid, uint32_t tid, uint32_t code, uint32_t flags, uint64_t address)
{
    WITH_TARGET(pid, tid, queue_event(p, BDM_EVENT_DEBUG_MONITOR_EXCEPTION, t, address, 0, code, flags, 0))
}

EXPORT uint32_t StubExitProcess(uint32_t pid, uint32_t exitCode)
{
    WITH_TARGET(pid, 0, queue_event(p, BDM_EVENT_EXIT_PROCESS, t, 0, 0, exitCode, 0, 0); p->exited = 1)
}

EXPORT uint32_t StubSetPriority(uint32_t pid, uint32_t tid, int32_t priority)
{
    WITH_TARGET(pid, tid, t->priority = priority)
}

EXPORT uint32_t StubEnterExitHandler(uint32_t pid)
{
    WITH_TARGET(pid, 0, p->exitHandler = 1)
}
