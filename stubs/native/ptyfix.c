/*
 * Preloaded (LD_PRELOAD) under the program and the tests so that Mono's serial port opens the
 * pseudo-terminals that stand in for the GPS receiver. Mono sets the modem lines (DTR, RTS) when
 * it opens a port and fails when the device has none, as a pseudo-terminal has not. Here a
 * device without modem lines answers as a serial line whose lines are set as asked: reading them
 * gives a connected device (DSR, CTS, CD), setting them succeeds.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, arg);
    if (result == -1 && errno == ENOTTY) {
        if (request == TIOCMGET) {
            *(int *)arg = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;
            return 0;
        }
        if (request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)
            return 0;
    }
    return result;
}
