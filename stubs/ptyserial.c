/* Stand-in shim for tests: LD_PRELOAD library that lets Mono's SerialPort open a
   pseudo-terminal (socat pair). A pty refuses the modem-line ioctls (DTR/RTS), so for
   a tty whose real ioctl fails we answer TIOCMGET/SET/BIS/BIC like a serial adapter. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int bits = TIOCM_DTR | TIOCM_RTS;

int ioctl(int fd, unsigned long req, ...)
{
	static int (*real)(int, unsigned long, ...);
	va_list ap;
	va_start(ap, req);
	void *arg = va_arg(ap, void *);
	va_end(ap);
	if (!real)
		real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	int r = real(fd, req, arg), e = errno;
	if (r == 0 || (e != ENOTTY && e != EINVAL) || !isatty(fd))
		return errno = e, r;
	int *p = arg;
	switch (req) {
	case TIOCMGET: *p = bits | TIOCM_CTS | TIOCM_DSR | TIOCM_CD; return 0;
	case TIOCMSET: bits = *p & (TIOCM_DTR | TIOCM_RTS); return 0;
	case TIOCMBIS: bits |= *p & (TIOCM_DTR | TIOCM_RTS); return 0;
	case TIOCMBIC: bits &= ~*p; return 0;
	}
	errno = e;
	return r;
}
