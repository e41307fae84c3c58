/*
 * LD_PRELOAD shim, not part of the product: Mono's SerialPort.Open() sets the
 * DTR and RTS lines, which a pseudo-terminal (the instrument stand-in's serial
 * side) refuses with ENOTTY where a USB CDC port accepts them.  This ioctl
 * turns that refusal into success, reporting no modem lines set.
 */

#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
  static int (*real_ioctl)(int, unsigned long, void *);
  va_list args;
  void *arg;
  int result;

  va_start(args, request);
  arg = va_arg(args, void *);
  va_end(args);
  if (real_ioctl == 0)
    real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

  result = real_ioctl(fd, request, arg);
  if (result == -1 && errno == ENOTTY &&
      (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
    if (request == TIOCMGET)
      *(int *)arg = 0;
    result = 0;
    }
  return result;
}
