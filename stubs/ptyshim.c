/*
 * ptyshim.c - LD_PRELOAD helper, a stand-in for the modem-control lines of a real serial port
 * (RS-232 DTR/RTS/CTS/DSR/DCD). It is not a serial driver.
 *
 * Mono's SerialPort.Open always sets DTR, and SerialPort.DtrEnable/RtsEnable read and change the
 * modem lines. On a pseudo-terminal those ioctls (TIOCMGET, TIOCMSET, TIOCMBIS, TIOCMBIC) fail
 * with ENOTTY, so Open throws "Inappropriate ioctl for device". This library wraps ioctl():
 * every call goes to the real ioctl first; only when one of those four fails with ENOTTY does it
 * answer with success instead, keeping the DTR/RTS bits per file descriptor and reporting
 * CTS, DSR and DCD as on. Everything else is passed through unchanged.
 *
 * Use: LD_PRELOAD=/path/to/libptyshim.so mono prog.exe
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>

#define MAXFD 1024

static int lines[MAXFD];        /* DTR/RTS bits set by the program, per fd */

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int r, *bits, keep, saved = errno;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    if (!real_ioctl) {
        errno = ENOSYS;
        return -1;
    }

    r = real_ioctl(fd, request, arg);
    if (r != -1 || errno != ENOTTY || fd < 0 || fd >= MAXFD)
        return r;

    bits = (int *)arg;
    keep = TIOCM_DTR | TIOCM_RTS;
    switch (request) {
    case TIOCMGET:
        if (!bits)
            return r;
        *bits = lines[fd] | TIOCM_CTS | TIOCM_DSR | TIOCM_CAR;
        break;
    case TIOCMSET:
        if (!bits)
            return r;
        lines[fd] = *bits & keep;
        break;
    case TIOCMBIS:
        if (!bits)
            return r;
        lines[fd] |= *bits & keep;
        break;
    case TIOCMBIC:
        if (!bits)
            return r;
        lines[fd] &= ~(*bits & keep);
        break;
    default:
        return r;           /* errno is still ENOTTY */
    }
    errno = saved;
    return 0;
}
