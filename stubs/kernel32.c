/* Stand-in for the two kernel32.dll functions that ThreadUtility calls, for machines without
 * Windows. Both answer for the calling thread: its CPU times from getrusage(RUSAGE_THREAD) and its
 * OS thread id from gettid(). Built by stubs/kernel32.targets into the output folder. */
#define _GNU_SOURCE
#include <stdint.h>
#include <sys/resource.h>
#include <unistd.h>

typedef struct
{
    uint32_t low;
    uint32_t high;
} FILETIME;

static void to_filetime(struct timeval tv, FILETIME *ft)
{
    /* FILETIME counts 100-nanosecond ticks. */
    uint64_t ticks = (uint64_t)tv.tv_sec * 10000000u + (uint64_t)tv.tv_usec * 10u;
    ft->low = (uint32_t)ticks;
    ft->high = (uint32_t)(ticks >> 32);
}

int GetThreadTimes(void *thread, FILETIME *creation, FILETIME *exit, FILETIME *kernel, FILETIME *user)
{
    struct rusage usage;
    /* Only the pseudo-handle -2, the calling thread, can be answered here. */
    if (thread != (void *)(intptr_t)-2 || getrusage(RUSAGE_THREAD, &usage) != 0)
    {
        return 0;
    }
    creation->low = creation->high = 0;
    exit->low = exit->high = 0;
    to_filetime(usage.ru_stime, kernel);
    to_filetime(usage.ru_utime, user);
    return 1;
}

int GetCurrentThreadId(void)
{
    return (int)gettid();
}
