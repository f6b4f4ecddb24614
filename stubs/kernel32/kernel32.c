/* Stands in for the Win32 serial-port calls of kernel32.dll that GCIRL (LanraVo/GCIRL.cs)
 * calls. Handles are POSIX file descriptors; CreateFile opens the port name ("COM<n>") as a path,
 * so a file or a pty of that name in the working folder plays the port. */
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <termios.h>
#include <unistd.h>

#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define MAX_HANDLES 1024

typedef struct { int ReadIntervalTimeout, ReadTotalTimeoutMultiplier, ReadTotalTimeoutConstant,
                 WriteTotalTimeoutMultiplier, WriteTotalTimeoutConstant; } COMMTIMEOUTS;
typedef struct { int DCBlength, BaudRate; unsigned flags; unsigned short wReserved, XonLim, XoffLim;
                 unsigned char ByteSize, Parity, StopBits; } DCB; /* leading members, as GCIRL lays them out */

static COMMTIMEOUTS timeouts[MAX_HANDLES];
static const struct { speed_t code; int baud; } rates[] = { { B1200, 1200 }, { B2400, 2400 },
    { B4800, 4800 }, { B9600, 9600 }, { B19200, 19200 }, { B38400, 38400 }, { B57600, 57600 }, { B115200, 115200 } };

static int valid(int h) { return h >= 0 && h < MAX_HANDLES; }

int CreateFile(const char *name, unsigned access, int share, int security, int disposition, int flags, int tmpl)
{
    int mode = (access & GENERIC_READ) && (access & GENERIC_WRITE) ? O_RDWR : (access & GENERIC_WRITE) ? O_WRONLY : O_RDONLY;
    int fd = open(name, mode | O_NOCTTY | O_CLOEXEC);
    if (fd < 0) return -1;
    /* share mode 0 asks for the port alone */
    if (!valid(fd) || (share == 0 && flock(fd, LOCK_EX | LOCK_NB) != 0)) { close(fd); return -1; }
    memset(&timeouts[fd], 0, sizeof timeouts[fd]);
    return fd;
}

/* A read waits for data at most ReadTotalTimeoutConstant + multiplier * count ms (all zero: until data
 * comes), then reads what is there; a timeout is success with 0 bytes read. */
int ReadFile(int h, unsigned char *buffer, int count, int *read_count, void *overlapped)
{
    *read_count = 0;
    if (!valid(h)) return 0;
    COMMTIMEOUTS *t = &timeouts[h];
    int wait = t->ReadTotalTimeoutConstant + t->ReadTotalTimeoutMultiplier * count;
    if (wait == 0 && t->ReadIntervalTimeout == 0) wait = -1;
    struct pollfd p = { h, POLLIN, 0 };
    int ready;
    while ((ready = poll(&p, 1, wait)) < 0 && errno == EINTR) ; /* a signal to the runtime is no error */
    if (ready < 0) return 0;
    if (ready == 0) return 1;
    ssize_t n;
    while ((n = read(h, buffer, (size_t)count)) < 0 && errno == EINTR) ;
    if (n < 0) return 0;
    *read_count = (int)n;
    return 1;
}

int WriteFile(int h, const unsigned char *buffer, int count, int *written, void *overlapped)
{
    *written = 0;
    ssize_t n = write(h, buffer, (size_t)count);
    if (n < 0) return 0;
    *written = (int)n;
    return 1;
}

int CloseHandle(int h) { return close(h) == 0; }

/* Flags 0x0004 (PURGE_TXCLEAR) and 0x0008 (PURGE_RXCLEAR) drop queued output and input of a tty. */
int PurgeComm(int h, int flags)
{
    int queue = (flags & 0x0008) && (flags & 0x0004) ? TCIOFLUSH : (flags & 0x0008) ? TCIFLUSH : TCOFLUSH;
    if ((flags & 0x000C) && isatty(h)) tcflush(h, queue);
    return 1;
}

int GetCommTimeouts(int h, COMMTIMEOUTS *t)
{
    if (!valid(h)) return 0;
    *t = timeouts[h];
    return 1;
}

int SetCommTimeouts(int h, const COMMTIMEOUTS *t)
{
    if (!valid(h)) return 0;
    timeouts[h] = *t;
    return 1;
}

/* The baud rate of a tty, 8 data bits; a plain file has no line settings to report. */
int GetCommState(int h, DCB *dcb)
{
    struct termios tio;
    dcb->DCBlength = 28;
    if (isatty(h) && tcgetattr(h, &tio) == 0)
    {
        for (unsigned i = 0; i < sizeof rates / sizeof rates[0]; i++)
            if (cfgetispeed(&tio) == rates[i].code) dcb->BaudRate = rates[i].baud;
        dcb->ByteSize = 8;
    }
    return 1;
}

/* Sets a tty raw at the DCB's baud rate and data bits, parity (0 none, 1 odd, 2 even) and stop bits
 * (0 one, 2 two); a plain file has no line settings to set. */
int SetCommState(int h, const DCB *dcb)
{
    struct termios tio;
    if (!isatty(h)) return 1;
    if (tcgetattr(h, &tio) != 0) return 0;
    cfmakeraw(&tio);
    tio.c_cflag &= ~(CSIZE | PARENB | PARODD | CSTOPB);
    tio.c_cflag |= (dcb->ByteSize == 7 ? CS7 : CS8) | (dcb->Parity ? PARENB : 0) | (dcb->Parity == 1 ? PARODD : 0)
        | (dcb->StopBits == 2 ? CSTOPB : 0);
    for (unsigned i = 0; i < sizeof rates / sizeof rates[0]; i++)
        if (dcb->BaudRate == rates[i].baud)
            return cfsetispeed(&tio, rates[i].code) == 0 && cfsetospeed(&tio, rates[i].code) == 0 && tcsetattr(h, TCSANOW, &tio) == 0;
    return 0;
}

/* Reads "baud=" and "data=" from a device-control string such as "COM1:baud=9600 data=8". */
int BuildCommDCB(const char *def, DCB *dcb)
{
    const char *p;
    if ((p = strstr(def, "baud="))) dcb->BaudRate = atoi(p + 5);
    if ((p = strstr(def, "data="))) dcb->ByteSize = (unsigned char)atoi(p + 5);
    return 1;
}
