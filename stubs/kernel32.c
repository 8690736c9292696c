/* Stand-in for kernel32.dll, which is Windows' own: AllocConsole and GetTickCount64, the kernel32
   functions the program calls. A terminal program here already has its console, so AllocConsole
   reports success; GetTickCount64 gives the milliseconds since boot. */
#include <time.h>
int AllocConsole(void) { return 1; }
unsigned long long GetTickCount64(void)
{
    struct timespec t;
    clock_gettime(CLOCK_BOOTTIME, &t);
    return t.tv_sec * 1000ULL + t.tv_nsec / 1000000;
}
