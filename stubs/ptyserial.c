/*
 * Substituto (stub) das linhas de modem de uma porta serial sobre um pseudo-terminal, para rodar sob o Mono no Linux.
 * Carregado com LD_PRELOAD: o Linux (5.13 em diante) responde ENOTTY a TIOCMGET/TIOCMSET num pty, e o
 * SerialPort.Open() do Mono falha. Este ioctl responde a essas duas chamadas num pty com um estado das
 * linhas guardado, como faria uma porta serial, e repassa todas as outras ao ioctl verdadeiro.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

static int linhas = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;  /* estado das linhas de modem */

/* Verifica se o descritor é o lado escravo de um pseudo-terminal (/dev/pts/N: major 136 a 143) */
static int eh_pty(int fd)
{
    struct stat st;
    return fstat(fd, &st) == 0 && S_ISCHR(st.st_mode) && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*ioctl_real)(int, unsigned long, void *);
    va_list ap;
    void *arg;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);

    if ((request == TIOCMGET || request == TIOCMSET) && arg != 0 && eh_pty(fd))
    {
        if (request == TIOCMGET)
            *(int *)arg = linhas;
        else
            linhas = *(int *)arg;
        return 0;
    }
    if (ioctl_real == 0)
        ioctl_real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    return ioctl_real(fd, request, arg);
}
