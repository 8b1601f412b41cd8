/* Stand-in for the modem-control lines of a serial port, because a pseudo-terminal (the board
 * stand-in board.py) has none: Linux >= 5.13 answers TIOCMGET on a pty with ENOTTY, and Mono 6.8's
 * SerialPort.Open() only tolerates EINVAL, so it throws "Inappropriate ioctl for device".
 * LD_PRELOAD this library: it wraps ioctl() and, only when the real call fails with ENOTTY/EINVAL
 * on a terminal, emulates TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC with per-descriptor bits that start
 * at DTR|RTS|CTS|DSR|CD.
 *   gcc -shared -fPIC -O2 -o libptymodem.so ptymodem.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

#define START (TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD)
static int lines[256]; /* bits XOR START, so an unused slot reads as START */

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int r = real(fd, request, arg);
    int saved = errno;
    if (r != -1 || (saved != ENOTTY && saved != EINVAL) || !arg ||
        (request != TIOCMGET && request != TIOCMSET && request != TIOCMBIS && request != TIOCMBIC) ||
        !isatty(fd)) {
        errno = saved;
        return r;
    }
    int *slot = &lines[fd >= 0 && fd < 256 ? fd : 0], v = *(int *)arg, bits = *slot ^ START;
    if (request == TIOCMGET) *(int *)arg = bits;
    else *slot = (request == TIOCMSET ? v : request == TIOCMBIS ? bits | v : bits & ~v) ^ START;
    errno = saved;
    return 0;
}
