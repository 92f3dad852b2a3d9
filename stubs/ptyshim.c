/* Stand-in for a real serial port's modem-control lines (LD_PRELOAD library for Linux).
 * Mono's System.IO.Ports sets DTR/RTS when it opens a port; on a pseudo-terminal those ioctls fail
 * with ENOTTY ("Inappropriate ioctl for device") and SerialPort.Open throws. Loaded with
 * LD_PRELOAD, this library lets the modem-control ioctls succeed on such a device (no lines set),
 * so a program can open the slave side of a pty as its serial port. Other ioctls are unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    void *arg;
    int rc;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    rc = real_ioctl(fd, request, arg);
    if (rc == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return rc;
}
