/*
 * Stand-in for the modem lines of a serial port, for pseudo-terminals (LD_PRELOAD shim).
 * A pty has no RTS/DTR lines: TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC fail there with ENOTTY, so
 * System.IO.Ports throws when BravetoMnstbpControl.Open sets RtsEnable. This wrapper calls the
 * real ioctl and, only when such a modem-line request fails with ENOTTY, reports success
 * (TIOCMGET gives 0). Built and preloaded by stubs/run.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);

    if (!real_ioctl)
    {
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    }
    int ret = real_ioctl(fd, request, arg);
    if (ret == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
        {
            *(int *)arg = 0;
        }
        return 0;
    }
    return ret;
}
