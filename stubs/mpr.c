/*
 * Stand-in for Windows' mpr.dll, built into stubs/libmpr.so (gcc -shared -fPIC). It exports the
 * two functions that Win32Net declares. WNetAddConnection2W checks the user name and password
 * against the host for real, by listing its shares with smbclient (Debian's); on success it
 * records the session as smbclient's authentication file $LAN_SESSIONS/HOST, which stubs/net and
 * stubs/explorer.exe use. WNetCancelConnection2W drops that record. The password only ever
 * travels in that file (mode 600), never on a command line.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/wait.h>
#include <uchar.h>

#define ERROR_BAD_NETPATH 53
#define ERROR_LOGON_FAILURE 1326
#define ERROR_NOT_CONNECTED 2250

typedef struct {
    int dwScope, dwType, dwDisplayType, dwUsage;
    const char16_t *lpLocalName, *lpRemoteName, *lpComment, *lpProvider;
} NETRESOURCEW;

/* UTF-16 (as CharSet.Unicode passes strings) to UTF-8; NULL gives "". */
static void utf8(const char16_t *s, char *out, size_t size)
{
    size_t n = 0;
    for (; s && *s && n + 5 < size; s++) {
        unsigned long c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

/* The session record of the host named in \\HOST or \\HOST\SHARE; 0 when there is no host. */
static int record_path(const char16_t *remote, char *host, char *path, size_t size)
{
    char unc[1024];
    utf8(remote, unc, sizeof unc);
    const char *start = unc;
    while (*start == '\\') start++;
    size_t len = strcspn(start, "\\");
    if (len == 0 || len > 255) return 0;
    memcpy(host, start, len);
    host[len] = 0;
    const char *dir = getenv("LAN_SESSIONS");
    snprintf(path, size, "%s/%s", dir ? dir : "/tmp", host);
    return 1;
}

int WNetAddConnection2W(NETRESOURCEW *resource, const char16_t *password, const char16_t *user, int flags)
{
    char host[256], path[4096], tmp[4200], name[1024], secret[1024], out[4096] = "";
    (void)flags;
    if (!resource || !record_path(resource->lpRemoteName, host, path, sizeof path)) return ERROR_BAD_NETPATH;
    utf8(user, name, sizeof name);
    utf8(password, secret, sizeof secret);
    snprintf(tmp, sizeof tmp, "%s.XXXXXX", path);
    int fd = mkstemp(tmp);
    if (fd < 0) return ERROR_BAD_NETPATH;
    FILE *file = fdopen(fd, "w");
    fprintf(file, "username = %s\npassword = %s\n", name, secret);
    fclose(file);

    int pipefd[2];
    if (pipe(pipefd) != 0) { unlink(tmp); return ERROR_BAD_NETPATH; }
    pid_t pid = fork();
    if (pid == 0) {
        char target[300];
        snprintf(target, sizeof target, "//%s", host);
        dup2(pipefd[1], 1);
        dup2(pipefd[1], 2);
        close(pipefd[0]);
        execlp("smbclient", "smbclient", "-L", target, "-A", tmp, "-g", (char *)NULL);
        _exit(127);
    }
    close(pipefd[1]);
    char chunk[512];
    size_t used = 0;
    ssize_t got;
    while ((got = read(pipefd[0], chunk, sizeof chunk)) > 0) {
        size_t keep = (size_t)got < sizeof out - 1 - used ? (size_t)got : sizeof out - 1 - used;
        memcpy(out + used, chunk, keep);
        used += keep;
    }
    out[used] = 0;
    close(pipefd[0]);
    int status = 0;
    int ok = pid > 0 && waitpid(pid, &status, 0) == pid && WIFEXITED(status) && WEXITSTATUS(status) == 0;

    if (ok && getenv("LAN_SESSIONS") && rename(tmp, path) == 0) return 0;
    unlink(tmp);
    if (ok) return 0;
    if (strstr(out, "LOGON_FAILURE") || strstr(out, "ACCESS_DENIED")) return ERROR_LOGON_FAILURE;
    return ERROR_BAD_NETPATH;
}

int WNetCancelConnection2W(const char16_t *name, int flags, int force)
{
    char host[256], path[4096];
    (void)flags; (void)force;
    if (!record_path(name, host, path, sizeof path)) return ERROR_NOT_CONNECTED;
    return unlink(path) == 0 ? 0 : ERROR_NOT_CONNECTED;
}
