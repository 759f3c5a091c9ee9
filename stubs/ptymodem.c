/* Stand-in for a serial port's modem lines on a pseudo-terminal, not a driver: loaded through
 * LD_PRELOAD into the process that uses CyviLixReader. A pty has no modem lines and drops even
 * parity, so for a file descriptor on /dev/pts/ it answers TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC
 * from a kept set of modem-line bits and turns tcsetattr's EINVAL into success. Everything else
 * goes on to libc. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

static int m_nModemBits = 0;

static int IsPty(int nFd)
{
    char *sName = ttyname(nFd);
    return (sName != NULL) && (strncmp(sName, "/dev/pts/", 9) == 0);
}

int ioctl(int nFd, unsigned long nRequest, ...)
{
    static int (*NextIoctl)(int, unsigned long, ...) = NULL;
    va_list tArgs;
    va_start(tArgs, nRequest);
    int *pBits = va_arg(tArgs, int *);
    va_end(tArgs);

    if (((nRequest == TIOCMGET) || (nRequest == TIOCMSET) || (nRequest == TIOCMBIS) || (nRequest == TIOCMBIC))
        && IsPty(nFd))
    {
        if (nRequest == TIOCMGET)
            *pBits = m_nModemBits;
        else if (nRequest == TIOCMSET)
            m_nModemBits = *pBits;
        else if (nRequest == TIOCMBIS)
            m_nModemBits |= *pBits;
        else
            m_nModemBits &= ~*pBits;
        return 0;
    }
    if (NextIoctl == NULL)
        NextIoctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    return NextIoctl(nFd, nRequest, pBits);
}

int tcsetattr(int nFd, int nActions, const struct termios *pTerm)
{
    static int (*NextTcsetattr)(int, int, const struct termios *) = NULL;
    if (NextTcsetattr == NULL)
        NextTcsetattr = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");

    int nResult = NextTcsetattr(nFd, nActions, pTerm);
    if ((nResult == -1) && (errno == EINVAL) && IsPty(nFd))
        return 0;
    return nResult;
}
