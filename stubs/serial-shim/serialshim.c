/*
 * Stand-in for the modem-control lines of a real serial port. Mono's SerialPort sets DTR and RTS
 * through the TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC ioctls, which a pseudo-terminal refuses
 * ("Inappropriate ioctl for device"), so SerialPort.Open fails on a socat pty. Loaded with
 * LD_PRELOAD, this answers those ioctls from a per-descriptor line state when the real call fails,
 * and logs each DTR/RTS change with the port's path (to $SERIAL_SHIM_LOG, else to stderr).
 * Build: gcc -shared -fPIC -o libserialshim.so serialshim.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/ioctl.h>
#include <sys/time.h>
#include <unistd.h>

static int lines[4096];

static void report(int fd, int before, int after)
{
    if (((before ^ after) & (TIOCM_DTR | TIOCM_RTS)) == 0)
        return;

    char link[64], path[256] = "?";
    snprintf(link, sizeof link, "/proc/self/fd/%d", fd);
    ssize_t length = readlink(link, path, sizeof path - 1);
    if (length > 0)
        path[length] = 0;

    struct timeval now;
    gettimeofday(&now, NULL);
    const char *log = getenv("SERIAL_SHIM_LOG");
    FILE *out = log ? fopen(log, "a") : stderr;
    if (!out)
        return;
    fprintf(out, "%ld.%03ld %s DTR=%d RTS=%d\n", (long)now.tv_sec, (long)(now.tv_usec / 1000), path,
            (after & TIOCM_DTR) != 0, (after & TIOCM_RTS) != 0);
    if (log)
        fclose(out);
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list arguments;
    va_start(arguments, request);
    int *value = va_arg(arguments, int *);
    va_end(arguments);

    if (!real)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int result = real(fd, request, value);
    if (result == 0 || fd < 0 || fd >= 4096 || (errno != ENOTTY && errno != EINVAL))
        return result;

    int before = lines[fd];
    switch (request)
    {
    case TIOCMGET: *value = lines[fd]; return 0;
    case TIOCMSET: lines[fd] = *value; break;
    case TIOCMBIS: lines[fd] |= *value; break;
    case TIOCMBIC: lines[fd] &= ~*value; break;
    default: return result;
    }
    report(fd, before, lines[fd]);
    return 0;
}
