/* Stand-in fix for the pseudo-terminal that plays the dongle's serial port.
 *
 * Mono's System.IO.Ports.SerialPort sets and reads the modem lines (DTR, RTS) when it opens a
 * port. A pseudo-terminal has no modem lines, so on current kernels those ioctls fail with
 * ENOTTY and Open throws. Loaded with LD_PRELOAD, this library answers only the modem-line
 * ioctls with success and hands every other ioctl on to the C library.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *argp;

    va_start(args, request);
    argp = va_arg(args, void *);
    va_end(args);

    if (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)
    {
        if (request == TIOCMGET && argp != 0)
            *(int *)argp = 0;
        return 0;
    }
    if (real_ioctl == 0)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    return real_ioctl(fd, request, argp);
}
