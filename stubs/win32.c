/*
 * STAND-IN for the Win32 host calls that this program makes and Mono on Linux lacks: the serial
 * calls of kernel32 that APISerialPort.CommAPI declares, and PostQuitMessage of user32 that
 * MelleVioForm declares. Mono's dllmap sends them here (see stubs/start).
 *
 * CreateFile("\\.\COMn") opens $WIN32_COMPORTS/COMn, a pseudo-terminal or device file that the
 * run maps COMn to (stubs/device.py links one there). A handle is the file descriptor.
 * Failures return as Win32 does, with the Win32 error code in errno, which Mono hands on as the
 * last Win32 error for DllImports declared with SetLastError.
 */
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef intptr_t HANDLE;

#define INVALID_HANDLE_VALUE ((HANDLE)-1)
#define MAXDWORD 0xFFFFFFFFu
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_GEN_FAILURE 31
#define ERROR_INVALID_PARAMETER 87

typedef struct {
	DWORD DCBlength, BaudRate, bits;
	uint16_t wReserved, XonLim, XoffLim;
	uint8_t ByteSize, Parity, StopBits;
	char XonChar, XoffChar, ErrorChar, EofChar, EvtChar;
	uint16_t wReserved1;
} DCB;

typedef struct {
	DWORD ReadIntervalTimeout, ReadTotalTimeoutMultiplier, ReadTotalTimeoutConstant;
	DWORD WriteTotalTimeoutMultiplier, WriteTotalTimeoutConstant;
} COMMTIMEOUTS;

typedef struct {
	DWORD flags, cbInQue, cbOutQue;
} COMSTAT;

#define MAX_PORTS 1024
static struct {
	int open;
	COMMTIMEOUTS timeouts;
} ports[MAX_PORTS];

static BOOL fail(int code)
{
	errno = code;
	return 0;
}

static int valid(HANDLE h)
{
	return h >= 0 && h < MAX_PORTS && ports[h].open;
}

static long now_ms(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	return ts.tv_sec * 1000L + ts.tv_nsec / 1000000L;
}

HANDLE CreateFileW(const uint16_t *name, DWORD access, DWORD share, void *security, DWORD disposition,
		   DWORD flags, void *template_file)
{
	char port[64], path[4096];
	const char *dir = getenv("WIN32_COMPORTS");
	size_t i = 0;
	int fd;

	while (name[i] && i < sizeof(port) - 1) {
		port[i] = (char)name[i];
		i++;
	}
	port[i] = 0;
	if (strncmp(port, "\\\\.\\", 4) != 0 || dir == NULL || strchr(port + 4, '/') != NULL) {
		errno = ERROR_FILE_NOT_FOUND;
		return INVALID_HANDLE_VALUE;
	}
	snprintf(path, sizeof(path), "%s/%s", dir, port + 4);
	fd = open(path, O_RDWR | O_NOCTTY);
	if (fd < 0 || fd >= MAX_PORTS) {
		int code = (fd < 0 && errno == EACCES) ? ERROR_ACCESS_DENIED : ERROR_FILE_NOT_FOUND;
		if (fd >= 0)
			close(fd);
		errno = code;
		return INVALID_HANDLE_VALUE;
	}
	memset(&ports[fd], 0, sizeof(ports[fd]));
	ports[fd].open = 1;
	errno = 0;
	return fd;
}

BOOL SetupComm(HANDLE h, DWORD in_queue, DWORD out_queue)
{
	return valid(h) ? 1 : fail(ERROR_INVALID_HANDLE);
}

BOOL SetCommMask(HANDLE h, DWORD mask)
{
	return valid(h) ? 1 : fail(ERROR_INVALID_HANDLE);
}

static speed_t speed_of(DWORD baud)
{
	static const struct { DWORD baud; speed_t speed; } speeds[] = {
		{ 110, B110 }, { 300, B300 }, { 600, B600 }, { 1200, B1200 }, { 2400, B2400 },
		{ 4800, B4800 }, { 9600, B9600 }, { 19200, B19200 }, { 38400, B38400 },
		{ 57600, B57600 }, { 115200, B115200 }, { 230400, B230400 }, { 460800, B460800 },
		{ 921600, B921600 } };
	size_t i;
	for (i = 0; i < sizeof(speeds) / sizeof(speeds[0]); i++)
		if (speeds[i].baud == baud)
			return speeds[i].speed;
	return B0;
}

BOOL SetCommState(HANDLE h, const DCB *dcb)
{
	struct termios t;
	speed_t speed;

	if (!valid(h))
		return fail(ERROR_INVALID_HANDLE);
	speed = speed_of(dcb->BaudRate);
	if (speed == B0 || dcb->ByteSize < 5 || dcb->ByteSize > 8 || dcb->Parity > 4 || dcb->StopBits > 2)
		return fail(ERROR_INVALID_PARAMETER);
	if (tcgetattr(h, &t) != 0)
		return fail(ERROR_GEN_FAILURE);
	cfmakeraw(&t);
	cfsetispeed(&t, speed);
	cfsetospeed(&t, speed);
	t.c_cflag &= ~(CSIZE | PARENB | PARODD | CMSPAR | CSTOPB);
	t.c_cflag |= CLOCAL | CREAD;
	t.c_cflag |= dcb->ByteSize == 5 ? CS5 : dcb->ByteSize == 6 ? CS6 : dcb->ByteSize == 7 ? CS7 : CS8;
	/* Win32 parity: 0 none, 1 odd, 2 even, 3 mark, 4 space. */
	if (dcb->Parity == 1)
		t.c_cflag |= PARENB | PARODD;
	else if (dcb->Parity == 2)
		t.c_cflag |= PARENB;
	else if (dcb->Parity == 3)
		t.c_cflag |= PARENB | CMSPAR | PARODD;
	else if (dcb->Parity == 4)
		t.c_cflag |= PARENB | CMSPAR;
	/* Win32 stop bits: 0 one, 1 one and a half, 2 two; Linux has one or two. */
	if (dcb->StopBits != 0)
		t.c_cflag |= CSTOPB;
	t.c_cc[VMIN] = 0;
	t.c_cc[VTIME] = 0;
	if (tcsetattr(h, TCSANOW, &t) != 0)
		return fail(ERROR_GEN_FAILURE);
	return 1;
}

BOOL SetCommTimeouts(HANDLE h, const COMMTIMEOUTS *timeouts)
{
	if (!valid(h))
		return fail(ERROR_INVALID_HANDLE);
	ports[h].timeouts = *timeouts;
	return 1;
}

/*
 * Win32 read timeouts: the total timeout is multiplier * bytes asked + constant, counted from the
 * call; the interval timeout is the longest gap between two bytes, counted once the first byte has
 * come; a zero timeout is not used; with none at all the read waits for every byte asked; an
 * interval of MAXDWORD with zero totals returns at once with what has arrived.
 */
BOOL ReadFile(HANDLE h, uint8_t *buffer, DWORD count, int *read_count, void *overlapped)
{
	COMMTIMEOUTS *to;
	long total, deadline = 0;
	DWORD got = 0;

	if (read_count)
		*read_count = 0;
	if (!valid(h))
		return fail(ERROR_INVALID_HANDLE);
	to = &ports[h].timeouts;
	total = (long)to->ReadTotalTimeoutMultiplier * count + to->ReadTotalTimeoutConstant;
	if (total > 0)
		deadline = now_ms() + total;
	while (got < count) {
		struct pollfd p = { (int)h, POLLIN, 0 };
		long wait = -1;
		ssize_t n;

		if (to->ReadIntervalTimeout == MAXDWORD && total == 0)
			wait = 0;
		else {
			if (total > 0)
				wait = deadline - now_ms();
			if (got > 0 && to->ReadIntervalTimeout > 0 && to->ReadIntervalTimeout != MAXDWORD &&
			    (wait < 0 || wait > (long)to->ReadIntervalTimeout))
				wait = to->ReadIntervalTimeout;
			if (total > 0 && wait <= 0)
				break;
		}
		if (poll(&p, 1, (int)wait) <= 0)
			break;
		if (!(p.revents & POLLIN)) {
			/* The other end has gone: nothing comes before the timeout runs out. */
			if (wait > 0)
				usleep(wait * 1000);
			break;
		}
		n = read((int)h, buffer + got, count - got);
		if (n <= 0)
			break;
		got += (DWORD)n;
	}
	if (read_count)
		*read_count = (int)got;
	return 1;
}

BOOL WriteFile(HANDLE h, const uint8_t *buffer, DWORD count, int *written, void *overlapped)
{
	DWORD done = 0;

	if (written)
		*written = 0;
	if (!valid(h))
		return fail(ERROR_INVALID_HANDLE);
	while (done < count) {
		ssize_t n = write((int)h, buffer + done, count - done);
		if (n < 0 && errno == EINTR)
			continue;
		if (n <= 0) {
			if (written)
				*written = (int)done;
			return fail(ERROR_GEN_FAILURE);
		}
		done += (DWORD)n;
	}
	if (written)
		*written = (int)done;
	return 1;
}

BOOL ClearCommError(HANDLE h, DWORD *errors, COMSTAT *stat)
{
	int in = 0, out = 0;

	if (!valid(h))
		return fail(ERROR_INVALID_HANDLE);
	if (errors)
		*errors = 0;
	if (stat) {
		ioctl((int)h, FIONREAD, &in);
		ioctl((int)h, TIOCOUTQ, &out);
		stat->flags = 0;
		stat->cbInQue = (DWORD)in;
		stat->cbOutQue = (DWORD)out;
	}
	return 1;
}

BOOL CloseHandle(HANDLE h)
{
	if (!valid(h))
		return fail(ERROR_INVALID_HANDLE);
	ports[h].open = 0;
	close((int)h);
	return 1;
}

/* The quit message ends this one-window program; its exit code is the process's. */
void PostQuitMessage(int exit_code)
{
	fflush(NULL);
	_exit(exit_code);
}
