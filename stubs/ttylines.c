/* Stand-in for a serial port's modem lines (DTR/RTS) on pseudo-terminals.
 *
 * A pty has no modem lines, so Mono's SerialPort.Open fails on it with "Inappropriate ioctl for
 * device". Preloaded (LD_PRELOAD), this library answers TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC from a
 * per-descriptor state wherever the real ioctl fails with ENOTTY or EINVAL, and appends each DTR/RTS
 * change, with a millisecond timestamp and the port's path, to the file named by TTYLINES_LOG.
 *
 * Build: gcc -shared -fPIC -O2 -o ttylines.so ttylines.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/time.h>
#include <termios.h>
#include <unistd.h>

#define MAXFD 4096
static int lines[MAXFD];
static char *names[MAXFD];

static void remember(int fd, const char *path)
{
    if (fd < 0 || fd >= MAXFD || path == NULL) return;
    free(names[fd]);
    names[fd] = strdup(path);
    lines[fd] = 0;
}

/* Records the path of a device the program opens, so the line log can name the port. */
static int opened(int fd, const char *path)
{
    if (fd >= 0 && strncmp(path, "/dev/", 5) == 0) remember(fd, path);
    return fd;
}

int open(const char *path, int flags, ...)
{
    static int (*real)(const char *, int, ...);
    if (!real) real = (int (*)(const char *, int, ...))dlsym(RTLD_NEXT, "open");
    va_list ap; va_start(ap, flags); mode_t mode = va_arg(ap, int); va_end(ap);
    return opened(real(path, flags, mode), path);
}

int open64(const char *path, int flags, ...)
{
    static int (*real)(const char *, int, ...);
    if (!real) real = (int (*)(const char *, int, ...))dlsym(RTLD_NEXT, "open64");
    va_list ap; va_start(ap, flags); mode_t mode = va_arg(ap, int); va_end(ap);
    return opened(real(path, flags, mode), path);
}

static void log_change(int fd, int before, int after)
{
    const char *file = getenv("TTYLINES_LOG");
    if (!file || ((before ^ after) & (TIOCM_DTR | TIOCM_RTS)) == 0) return;
    char path[256] = "?";
    if (fd < MAXFD && names[fd]) snprintf(path, sizeof path, "%s", names[fd]);
    else {
        char link[64]; snprintf(link, sizeof link, "/proc/self/fd/%d", fd);
        ssize_t n = readlink(link, path, sizeof path - 1);
        path[n > 0 ? n : 1] = 0;
    }
    struct timeval tv; gettimeofday(&tv, NULL);
    FILE *f = fopen(file, "a");
    if (!f) return;
    fprintf(f, "%lld %s DTR=%d RTS=%d\n", (long long)tv.tv_sec * 1000 + tv.tv_usec / 1000, path,
            (after & TIOCM_DTR) ? 1 : 0, (after & TIOCM_RTS) ? 1 : 0);
    fclose(f);
}

int ioctl(int fd, unsigned long req, ...)
{
    static int (*real)(int, unsigned long, ...);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    va_list ap; va_start(ap, req); void *arg = va_arg(ap, void *); va_end(ap);
    int r = real(fd, req, arg);
    if (r != -1 || (errno != ENOTTY && errno != EINVAL) || fd < 0 || fd >= MAXFD) return r;
    if (req != TIOCMGET && req != TIOCMSET && req != TIOCMBIS && req != TIOCMBIC) return r;
    int *bits = (int *)arg, before = lines[fd];
    switch (req) {
    case TIOCMGET: *bits = lines[fd]; return 0;
    case TIOCMSET: lines[fd] = *bits; break;
    case TIOCMBIS: lines[fd] |= *bits; break;
    case TIOCMBIC: lines[fd] &= ~*bits; break;
    }
    log_change(fd, before, lines[fd]);
    errno = 0;
    return 0;
}
