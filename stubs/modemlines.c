/*
 * Stand-in for a serial port's modem lines (RTS, DTR, CTS...) on a pseudo-terminal, which has
 * none. Mono's SerialPort.Open sets RTS through the modem-control ioctls, which a
 * pseudo-terminal refuses with ENOTTY. Loaded with LD_PRELOAD, this lets TIOCMGET, TIOCMSET,
 * TIOCMBIS and TIOCMBIC succeed where the real call fails with ENOTTY (TIOCMGET then reports
 * no line set), and leaves every other call as it is.
 * Build: gcc -shared -fPIC -o stubs/modemlines.so stubs/modemlines.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (real_ioctl == NULL)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
