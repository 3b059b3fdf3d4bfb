/* Stand-in for Windows' kernel32.dll on Linux: only InitializeCriticalSection, the one
   call Module.cs makes. The section is set up as a pthread mutex; a 32-bit glibc
   pthread_mutex_t is 24 bytes, the size of an x86 _RTL_CRITICAL_SECTION. */
#include <pthread.h>

#if defined(__i386__)
#define WINAPI __attribute__((stdcall))
#else
#define WINAPI
#endif

void WINAPI InitializeCriticalSection(pthread_mutex_t *section)
{
    pthread_mutexattr_t attr;
    pthread_mutexattr_init(&attr);
    pthread_mutexattr_settype(&attr, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(section, &attr);
    pthread_mutexattr_destroy(&attr);
}
