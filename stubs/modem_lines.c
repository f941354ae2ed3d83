/*
 * LD_PRELOAD stand-in for the modem lines of a pseudo-terminal; not part of ECRService.
 *
 * Mono's SerialPort.Open asks the port for its modem lines (TIOCMGET and friends). A pty used as
 * the serial line here (socat) has none and answers ENOTTY, so Open fails. Where the real ioctl
 * fails that way for TIOCMGET, TIOCMSET, TIOCMBIS or TIOCMBIC, this reports success (TIOCMGET:
 * no lines set); every other call is passed through unchanged.
 *
 * Build: gcc -shared -fPIC -o stubs/modem_lines.so stubs/modem_lines.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
