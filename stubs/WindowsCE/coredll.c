/* Stand-in for the Windows CE system library coredll.dll: the functions the adapter calls.
   Built into libcoredll.so, which Mono loads for "coredll.dll". */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <sys/file.h>

#define ERROR_ALREADY_EXISTS 183

typedef struct
{
    int16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} SYSTEMTIME;

/* A named mutex is a lock on /tmp/<name>.lock, held while the handle is open: while another
   holds it, the handle comes back with ERROR_ALREADY_EXISTS as the last error. */
intptr_t CreateMutex(void *attributes, int initialOwner, const char *name)
{
    char path[4096];
    snprintf(path, sizeof path, "/tmp/%s.lock", name);
    int fd = open(path, O_RDWR | O_CREAT, 0666);
    if (fd < 0)
        return 0;
    errno = flock(fd, LOCK_EX | LOCK_NB) == 0 ? 0 : ERROR_ALREADY_EXISTS;
    return fd;
}

int ReleaseMutex(intptr_t mutex)
{
    return flock((int)mutex, LOCK_UN) == 0;
}

/* Prints the UTC time asked for instead of changing this machine's clock. */
int SetSystemTime(const SYSTEMTIME *time)
{
    printf("SetSystemTime: %04d-%02d-%02d %02d:%02d:%02d.%03d UTC\n", time->wYear, time->wMonth,
        time->wDay, time->wHour, time->wMinute, time->wSecond, time->wMilliseconds);
    fflush(stdout);
    return 1;
}
