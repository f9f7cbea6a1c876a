/*
 * Stand-in for the native uart32 library that src/IO/Uart32.cs binds to, which is not on
 * these machines. Written from the calls in that file; it drives POSIX devices: the
 * environment variable UART32_DEVICE is a path pattern with one %d for the port number
 * (e.g. /dev/ttyS%d, or a folder of plain files or pseudo-terminal links standing in for
 * serial devices). Unset or empty, no port is installed.
 */
#include <fcntl.h>
#include <poll.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

#define PORT_MAX 32

typedef void (*StdOutFunc_t)(const char *line);

typedef struct
{
    int fd;
    int verbose;
    StdOutFunc_t func;
} Port_t;

/* A handle is its port number plus one, so 0 is never a handle; fd 0 marks a closed slot. */
static Port_t ports[PORT_MAX];

static Port_t *port_of(int handle)
{
    if (handle < 1 || handle > PORT_MAX || ports[handle - 1].fd <= 0)
        return NULL;
    return &ports[handle - 1];
}

static int port_path(int n, char *path, size_t size)
{
    const char *pattern = getenv("UART32_DEVICE");
    if (pattern == NULL || *pattern == 0 || n < 0 || n >= PORT_MAX)
        return 0;
    snprintf(path, size, pattern, n);
    return 1;
}

static void report(Port_t *p, const char *format, ...)
{
    char line[128];
    va_list args;
    int n;
    if (p->verbose == 0)
        return;
    n = snprintf(line, sizeof line, "uart32 port %d: ", (int)(p - ports));
    va_start(args, format);
    vsnprintf(line + n, sizeof line - n, format, args);
    va_end(args);
    if (p->func != NULL)
        p->func(line);
    else
    {
        printf("%s\n", line);
        fflush(stdout);
    }
}

static int send_bytes(int handle, const void *buf, int len)
{
    Port_t *p = port_of(handle);
    int done = 0;
    ssize_t r;
    if (p == NULL)
        return -1;
    while (done < len && (r = write(p->fd, (const char *)buf + done, len - done)) > 0)
        done += r;
    report(p, "sent %d bytes", done);
    return done;
}

/* Reads up to len bytes, waiting up to time_msec for each; stops after the delimiter when
 * delimiter is not negative. */
static int recv_bytes(int handle, uint8_t *buf, int len, int64_t time_msec, int delimiter)
{
    Port_t *p = port_of(handle);
    int done = 0;
    if (p == NULL)
        return -1;
    while (done < len)
    {
        struct pollfd pfd = { p->fd, POLLIN, 0 };
        if (poll(&pfd, 1, time_msec > INT32_MAX ? INT32_MAX : (int)time_msec) <= 0
            || read(p->fd, buf + done, 1) != 1)
            break;
        if (buf[done++] == delimiter)
            break;
    }
    report(p, "received %d bytes", done);
    return done;
}

static uint32_t from_low_first(const uint8_t *b, int n)
{
    uint32_t value = 0;
    while (n-- > 0)
        value = (value << 8) | b[n];
    return value;
}

int Uart32PortIsInstalled(int n)
{
    char path[4096];
    return port_path(n, path, sizeof path) && access(path, F_OK) == 0;
}

int Uart32PortIsAvailable(int n)
{
    return Uart32PortIsInstalled(n) && ports[n].fd <= 0;
}

int Uart32PortTotal(void)
{
    int total = 0;
    for (int n = 0; n < PORT_MAX; n++)
        total += Uart32PortIsInstalled(n);
    return total;
}

int Uart32PortIndex(int i)
{
    for (int n = 0; n < PORT_MAX; n++)
        if (Uart32PortIsInstalled(n) && i-- == 0)
            return n;
    return -1;
}

int Uart32PortProbe(int n)
{
    char path[4096];
    int fd;
    if (!port_path(n, path, sizeof path) || access(path, F_OK) != 0)
        return -1;
    if (ports[n].fd > 0 || (fd = open(path, O_RDWR | O_NOCTTY)) < 0)
        return 0;
    close(fd);
    return 1;
}

int Uart32PortScan(uint32_t *installed, uint32_t *inuse)
{
    int total = 0;
    *installed = 0;
    *inuse = 0;
    for (int n = 0; n < PORT_MAX; n++)
    {
        if (Uart32PortIsInstalled(n))
        {
            *installed |= 1u << n;
            total++;
        }
        if (ports[n].fd > 0)
            *inuse |= 1u << n;
    }
    return total;
}

int Uart32Close(int handle)
{
    Port_t *p = port_of(handle);
    if (p == NULL)
        return -1;
    report(p, "closed");
    close(p->fd);
    p->fd = 0;
    return 0;
}

void Uart32Init(void)
{
    for (int h = 1; h <= PORT_MAX; h++)
        Uart32Close(h);
}

int Uart32Open(int *handle, int nPort, int nBaud, StdOutFunc_t func, int verbose)
{
    char path[4096];
    struct termios tio;
    int fd;
    for (int n = 0; nPort < 0 && n < PORT_MAX; n++)
        if (Uart32PortIsAvailable(n))
            nPort = n;
    if (!Uart32PortIsAvailable(nPort) || !port_path(nPort, path, sizeof path))
        return -1;
    fd = open(path, O_RDWR | O_NOCTTY);
    if (fd <= 0)
        return -2;
    if (isatty(fd))
    {
        tcgetattr(fd, &tio);
        cfmakeraw(&tio);
        /* glibc and the BSDs take the rate itself, and refuse one they don't know. */
        if (cfsetspeed(&tio, nBaud) != 0 || tcsetattr(fd, TCSANOW, &tio) != 0)
        {
            close(fd);
            return -3;
        }
    }
    ports[nPort] = (Port_t){ fd, verbose, func };
    *handle = nPort + 1;
    report(&ports[nPort], "opened at %d baud", nBaud);
    return nPort;
}

int Uart32GetPort(intptr_t handle)
{
    return port_of((int)handle) ? (int)handle - 1 : -1;
}

int Uart32GetVerbose(int handle)
{
    Port_t *p = port_of(handle);
    return p ? p->verbose : -1;
}

int Uart32SetVerbose(int handle, int verbose)
{
    Port_t *p = port_of(handle);
    int before;
    if (p == NULL)
        return -1;
    before = p->verbose;
    p->verbose = verbose;
    return before;
}

int Uart32Send1(int handle, uint8_t value)
{
    return send_bytes(handle, &value, 1);
}

int Uart32Send2(intptr_t handle, uint16_t value)
{
    uint8_t b[2] = { value & 0xFF, value >> 8 };
    return send_bytes((int)handle, b, 2);
}

int Uart32Send4(int handle, uint32_t value)
{
    uint8_t b[4] = { value & 0xFF, (value >> 8) & 0xFF, (value >> 16) & 0xFF, value >> 24 };
    return send_bytes(handle, b, 4);
}

int Uart32SendN(int handle, const uint8_t *byte_buf, int byte_len)
{
    return send_bytes(handle, byte_buf, byte_len);
}

int Uart32SendStr(int handle, const char *msgstr, int msglen)
{
    return send_bytes(handle, msgstr, msglen);
}

int Uart32Recv1(int handle, uint8_t *value, int time_msec)
{
    return recv_bytes(handle, value, 1, time_msec, -1);
}

int Uart32Recv2(int handle, uint16_t *value, int time_msec)
{
    uint8_t b[2];
    int r = recv_bytes(handle, b, 2, time_msec, -1);
    *value = (uint16_t)from_low_first(b, r > 0 ? r : 0);
    return r;
}

int Uart32Recv4(int handle, uint32_t *value, int time_msec)
{
    uint8_t b[4];
    int r = recv_bytes(handle, b, 4, time_msec, -1);
    *value = from_low_first(b, r > 0 ? r : 0);
    return r;
}

int Uart32RecvStr(int handle, char **msgstr, int msglen, uint8_t delimiter, int64_t time_msec)
{
    int r = recv_bytes(handle, (uint8_t *)*msgstr, msglen - 1, time_msec, delimiter);
    if (r >= 0)
        (*msgstr)[r > 0 && (uint8_t)(*msgstr)[r - 1] == delimiter ? r - 1 : r] = 0;
    return r;
}

int Uart32RecvN(int handle, uint8_t *byte_buf, int byte_len, int64_t time_msec)
{
    return recv_bytes(handle, byte_buf, byte_len, time_msec, -1);
}

int Uart32RecvWait(int handle)
{
    Port_t *p = port_of(handle);
    int waiting = 0;
    if (p == NULL || ioctl(p->fd, FIONREAD, &waiting) != 0)
        return -1;
    return waiting;
}
