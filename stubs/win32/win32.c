/* Plain stand-in for the Windows functions that cpu-tuning-hook P/Invokes
 * from kernel32, advapi32, wintrust and ucrtbase, so it runs under Mono on
 * Linux. Mapped in by stubs/mono.config. Not Windows: only what the program
 * declares, doing the least that lets its code run. */
#include <stdint.h>

typedef void *HANDLE;

/* Mono's console handles are 0, 1 and 2: its own table of the standard
 * handles (STD_INPUT -10, STD_OUTPUT -11, STD_ERROR -12), which SetStdHandle
 * and _dup2 change without touching the real descriptors. */
static HANDLE std_handles[3] = { (HANDLE)0, (HANDLE)1, (HANDLE)2 };

HANDLE GetCurrentProcess(void) { return (HANDLE)(intptr_t)-1; }

HANDLE GetStdHandle(int kind)
{
    if (kind > -10 || kind < -12) return (HANDLE)(intptr_t)-1;
    return std_handles[-10 - kind];
}

int SetStdHandle(int kind, HANDLE handle)
{
    if (kind > -10 || kind < -12) return 0;
    std_handles[-10 - kind] = handle;
    return 1;
}

int DuplicateHandle(HANDLE source_process, HANDLE source, HANDLE target_process, HANDLE *target,
                    uint32_t access, int inherit, uint32_t options)
{
    *target = source;
    return 1;
}

int _dup2(int source, int target)
{
    if (source < 0 || source > 2 || target < 0 || target > 2) return -1;
    std_handles[target] = std_handles[source];
    return 0;
}
