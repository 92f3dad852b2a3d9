/*
 * Stand-in for the kernel32.dll serial-port calls of Win32SerialPort (010) on Linux under Mono.
 * Mono maps kernel32.dll to this library (Maestro.CashRegister.PointProtocol.dll.config), so
 * Communication.cs stays Win32 as written. A handle is a file descriptor of a tty, never 0-2
 * (Communication.cs treats handle 0 as closed). ReadFile keeps the Win32 timeout rules: the
 * interval timeout counts after the first byte, the total timeout is multiplier * count + constant.
 * WriteFile keeps the total write timeout the same way: when it runs out, the call succeeds with
 * fewer bytes written.
 * Built by the target BuildKernel32Stub in 010's project: gcc -shared -fPIC -o libkernel32.so.
 */
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

typedef struct {
    uint32_t DCBlength, BaudRate, Flags;
    uint16_t wReserved, XonLim, XoffLim;
    uint8_t ByteSize, Parity, StopBits, XonChar, XoffChar, ErrorChar, EofChar, EvtChar;
    uint16_t wReserved1;
} DCB;

typedef struct {
    uint32_t ReadIntervalTimeout, ReadTotalTimeoutMultiplier, ReadTotalTimeoutConstant,
             WriteTotalTimeoutMultiplier, WriteTotalTimeoutConstant;
} COMMTIMEOUTS;

#define MAX_FD 1024
static COMMTIMEOUTS timeouts[MAX_FD];

static int valid(intptr_t h) { return h > 2 && h < MAX_FD; }

static long long now_ms(void) {
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000LL + ts.tv_nsec / 1000000;
}

intptr_t CreateFile(const char *name, uint32_t access, uint32_t share, void *security,
                    uint32_t disposition, uint32_t flags, void *templ) {
    if (strncmp(name, "\\\\.\\", 4) == 0)
        name += 4;
    int fd = open(name, O_RDWR | O_NOCTTY | O_CLOEXEC | O_NONBLOCK);
    if (fd < 0)
        return -1;
    if (fd <= 2) {
        int moved = fcntl(fd, F_DUPFD_CLOEXEC, 3);
        close(fd);
        fd = moved;
    }
    if (!valid(fd)) {
        if (fd >= 0) close(fd);
        errno = EMFILE;
        return -1;
    }
    memset(&timeouts[fd], 0, sizeof(COMMTIMEOUTS));
    return fd;
}

int BuildCommDCBAndTimeouts(const char *def, DCB *dcb, COMMTIMEOUTS *tout) {
    unsigned baud, data;
    char parity, stop[4];
    if (sscanf(def, "baud=%u parity=%c data=%u stop=%3s", &baud, &parity, &data, stop) != 4) {
        errno = EINVAL;
        return 0;
    }
    const char *parities = "noems";
    const char *p = strchr(parities, parity);
    if (p == NULL || parity == 0 || data < 5 || data > 8) {
        errno = EINVAL;
        return 0;
    }
    if (strcmp(stop, "1") == 0) dcb->StopBits = 0;
    else if (strcmp(stop, "1.5") == 0) dcb->StopBits = 1;
    else if (strcmp(stop, "2") == 0) dcb->StopBits = 2;
    else { errno = EINVAL; return 0; }
    dcb->DCBlength = sizeof(DCB);
    dcb->BaudRate = baud;
    dcb->Parity = (uint8_t)(p - parities);
    dcb->ByteSize = (uint8_t)data;
    return 1;
}

static speed_t speed_of(uint32_t baud) {
    static const struct { uint32_t baud; speed_t speed; } speeds[] = {
        {110, B110}, {300, B300}, {1200, B1200}, {2400, B2400}, {4800, B4800}, {9600, B9600},
        {19200, B19200}, {38400, B38400}, {57600, B57600}, {115200, B115200}, {230400, B230400},
        {460800, B460800}, {921600, B921600}};
    for (unsigned i = 0; i < sizeof(speeds) / sizeof(speeds[0]); i++)
        if (speeds[i].baud == baud) return speeds[i].speed;
    return B0;
}

int SetCommState(intptr_t h, DCB *dcb) {
    struct termios t;
    speed_t speed = speed_of(dcb->BaudRate);
    if (!valid(h) || speed == B0) { errno = EINVAL; return 0; }
    if (tcgetattr((int)h, &t) != 0) return 0;
    cfmakeraw(&t);
    cfsetispeed(&t, speed);
    cfsetospeed(&t, speed);
    static const tcflag_t sizes[] = {CS5, CS6, CS7, CS8};
    t.c_cflag = (t.c_cflag & ~(CSIZE | CSTOPB | PARENB | PARODD | CMSPAR)) | sizes[dcb->ByteSize - 5] | CLOCAL | CREAD;
    if (dcb->StopBits != 0) t.c_cflag |= CSTOPB;
    switch (dcb->Parity) {
    case 1: t.c_cflag |= PARENB | PARODD; break;
    case 2: t.c_cflag |= PARENB; break;
    case 3: t.c_cflag |= PARENB | PARODD | CMSPAR; break;
    case 4: t.c_cflag |= PARENB | CMSPAR; break;
    }
    t.c_cc[VMIN] = 0;
    t.c_cc[VTIME] = 0;
    return tcsetattr((int)h, TCSANOW, &t) == 0;
}

int SetCommTimeouts(intptr_t h, COMMTIMEOUTS *tout) {
    if (!valid(h)) { errno = EBADF; return 0; }
    timeouts[h] = *tout;
    return 1;
}

int ReadFile(intptr_t h, uint8_t *buffer, uint32_t count, uint32_t *read_count, void *overlapped) {
    *read_count = 0;
    if (!valid(h)) { errno = EBADF; return 0; }
    COMMTIMEOUTS *t = &timeouts[h];
    long long total = (long long)t->ReadTotalTimeoutMultiplier * count + t->ReadTotalTimeoutConstant;
    long long deadline = total > 0 ? now_ms() + total : -1;
    uint32_t got = 0;
    while (got < count) {
        long long wait = deadline < 0 ? -1 : deadline - now_ms();
        if (deadline >= 0 && wait <= 0)
            break;
        if (got > 0 && t->ReadIntervalTimeout > 0 && (wait < 0 || wait > t->ReadIntervalTimeout))
            wait = t->ReadIntervalTimeout;
        struct pollfd pfd = {(int)h, POLLIN, 0};
        int r = poll(&pfd, 1, (int)wait);
        if (r < 0 && errno == EINTR)
            continue;
        if (r < 0)
            return 0;
        if (r == 0)
            break;
        ssize_t n = read((int)h, buffer + got, count - got);
        if (n < 0 && (errno == EAGAIN || errno == EINTR))
            continue;
        if (n <= 0) {
            if (n == 0) errno = EIO;
            *read_count = got;
            return 0;
        }
        got += (uint32_t)n;
    }
    *read_count = got;
    return 1;
}

int WriteFile(intptr_t h, const uint8_t *buffer, uint32_t count, uint32_t *written, void *overlapped) {
    *written = 0;
    if (!valid(h)) { errno = EBADF; return 0; }
    COMMTIMEOUTS *t = &timeouts[h];
    long long total = (long long)t->WriteTotalTimeoutMultiplier * count + t->WriteTotalTimeoutConstant;
    long long deadline = total > 0 ? now_ms() + total : -1;
    while (*written < count) {
        long long wait = deadline < 0 ? -1 : deadline - now_ms();
        if (deadline >= 0 && wait <= 0)
            return 1;
        struct pollfd pfd = {(int)h, POLLOUT, 0};
        int r = poll(&pfd, 1, (int)wait);
        if (r < 0 && errno == EINTR)
            continue;
        if (r < 0)
            return 0;
        if (r == 0)
            return 1;
        ssize_t n = write((int)h, buffer + *written, count - *written);
        if (n < 0 && (errno == EAGAIN || errno == EINTR))
            continue;
        if (n < 0)
            return 0;
        *written += (uint32_t)n;
    }
    tcdrain((int)h);
    return 1;
}

int CancelIo(intptr_t h) { return valid(h); }

int CloseHandle(intptr_t h) {
    if (!valid(h)) { errno = EBADF; return 0; }
    return close((int)h) == 0;
}
