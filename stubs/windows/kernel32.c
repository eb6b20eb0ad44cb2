/*
 * Stand-in for the four kernel32.dll functions the component imports (built as libkernel32.so; RtBaseDm.dll.config
 * maps kernel32.dll to it). It describes the only machine the subsystem runs on: x64 Windows 10, with the calling
 * thread's real id and the processor features this machine reports (none where it is not x86). Not shipped.
 */
#if defined(__x86_64__) || defined(__i386__)
#include <cpuid.h>
#endif
#include <stdint.h>
#include <string.h>
#include <sys/syscall.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct {
    uint32_t dwOSVersionInfoSize, dwMajorVersion, dwMinorVersion, dwBuildNumber, dwPlatformId;
    uint16_t szCSDVersion[128];
    uint16_t wServicePackMajor, wServicePackMinor, wSuiteMask;
    uint8_t wProductType, wReserved;
} OSVERSIONINFOEXW;

typedef struct {
    uint16_t wProcessorArchitecture, wReserved;
    uint32_t dwPageSize;
    void *lpMinimumApplicationAddress, *lpMaximumApplicationAddress;
    uintptr_t dwActiveProcessorMask;
    uint32_t dwNumberOfProcessors, dwProcessorType, dwAllocationGranularity;
    uint16_t wProcessorLevel, wProcessorRevision;
} SYSTEM_INFO;

EXPORT uint32_t GetCurrentThreadId(void)
{
    return (uint32_t)syscall(SYS_gettid);
}

EXPORT int GetVersionExW(OSVERSIONINFOEXW *info)
{
    uint32_t size = info->dwOSVersionInfoSize;
    memset(info, 0, sizeof *info);
    info->dwOSVersionInfoSize = size;
    info->dwMajorVersion = 10;
    info->dwMinorVersion = 0;
    info->dwBuildNumber = 19045;
    info->dwPlatformId = 2;    /* VER_PLATFORM_WIN32_NT */
    info->wSuiteMask = 0x100;  /* VER_SUITE_SINGLEUSERTS */
    info->wProductType = 1;    /* VER_NT_WORKSTATION */
    return 1;
}

/* PF_MMX_INSTRUCTIONS_AVAILABLE 3, PF_XMMI 6, PF_3DNOW 7, PF_XMMI64 10, PF_XSAVE_ENABLED 17 */
EXPORT int IsProcessorFeaturePresent(uint32_t feature)
{
#if defined(__x86_64__) || defined(__i386__)
    unsigned a = 0, b = 0, c = 0, d = 0;
    switch (feature) {
    case 3: return __get_cpuid(1, &a, &b, &c, &d) && (d & bit_MMX);
    case 6: return __get_cpuid(1, &a, &b, &c, &d) && (d & bit_SSE);
    case 10: return __get_cpuid(1, &a, &b, &c, &d) && (d & bit_SSE2);
    case 7: return __get_cpuid(0x80000001, &a, &b, &c, &d) && (d & bit_3DNOW);
    case 17: return __get_cpuid(1, &a, &b, &c, &d) && (c & bit_OSXSAVE);
    default: return 0;
    }
#else
    (void)feature;
    return 0;
#endif
}

EXPORT void GetNativeSystemInfo(SYSTEM_INFO *info)
{
    memset(info, 0, sizeof *info);
    info->wProcessorArchitecture = 9; /* PROCESSOR_ARCHITECTURE_AMD64 */
    info->dwPageSize = 4096;
    info->lpMinimumApplicationAddress = (void *)0x10000;
    info->lpMaximumApplicationAddress = (void *)0x7FFFFFFEFFFF;
    info->dwNumberOfProcessors = (uint32_t)sysconf(_SC_NPROCESSORS_ONLN);
    info->dwActiveProcessorMask = info->dwNumberOfProcessors >= 64 ? ~(uintptr_t)0 : ((uintptr_t)1 << info->dwNumberOfProcessors) - 1;
    info->dwProcessorType = 8664;
    info->dwAllocationGranularity = 0x10000;
}
