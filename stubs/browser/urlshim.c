/*
 * Stand-in browser, part 1: an LD_PRELOAD shim for Mono 6.8's shell execute.
 * Mono opens a URL by running it as a program path (cwd/<url>, then each PATH dir/<url>) and never
 * reaches its xdg-open fallback. For an http(s) URL inside such a path this shim makes access()
 * and stat() succeed and turns the execve() into "python3 browser.py <url>" (browser.py sits beside this .so).
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dlfcn.h>
#include <limits.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

/* The URL inside a path such as "/cwd/https://host/x?y": Mono's path joining keeps the "//". */
static const char *url_in(const char *path)
{
    const char *sep = path ? strstr(path, "://") : NULL;
    if (!sep) return NULL;
    const char *s = sep;
    while (s > path && isalpha((unsigned char)s[-1])) s--;
    if ((sep - s == 4 && !strncmp(s, "http", 4)) || (sep - s == 5 && !strncmp(s, "https", 5)))
        return s;
    return NULL;
}

int access(const char *path, int mode)
{
    static int (*real)(const char *, int);
    if (url_in(path)) return 0;
    if (!real) real = (int (*)(const char *, int))dlsym(RTLD_NEXT, "access");
    return real(path, mode);
}

/* Mono checks the program is a regular file before running it. */
int stat(const char *path, struct stat *st)
{
    static int (*real)(const char *, struct stat *);
    if (url_in(path))
    {
        memset(st, 0, sizeof *st);
        st->st_mode = S_IFREG | 0755;
        return 0;
    }
    if (!real) real = (int (*)(const char *, struct stat *))dlsym(RTLD_NEXT, "stat");
    return real(path, st);
}

int execve(const char *path, char *const argv[], char *const envp[])
{
    static int (*real)(const char *, char *const[], char *const[]);
    if (!real) real = (int (*)(const char *, char *const[], char *const[]))dlsym(RTLD_NEXT, "execve");
    const char *url = url_in(path);
    if (!url) return real(path, argv, envp);

    Dl_info info;
    char script[PATH_MAX];
    dladdr((void *)url_in, &info);
    snprintf(script, sizeof script, "%s", info.dli_fname);
    char *slash = strrchr(script, '/');
    snprintf(slash ? slash + 1 : script, sizeof script - (slash ? slash + 1 - script : 0), "browser.py");
    char *const args[] = { "python3", script, (char *)url, NULL };
    (void)argv;
    return execvpe("python3", args, envp);
}
