/* Stand-in for the Windows logon and process calls that RunAs imports from
 * advapi32.dll and Kernel32.dll, for running it where there is no Windows.
 * The logon checks the user and password against the "user:password" lines of
 * the file named by RUNAS_ACCOUNTS, then runs the command line with /bin/sh.
 * Like a process on a new console, the command reads and writes nothing of the
 * caller's unless STARTF_USESTDHANDLES hands it the standard handles; a handle
 * here is a file descriptor plus one, so that NULL stays no handle. */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { void *process, *thread; int processId, threadId; } ProcessInformation;
typedef struct {
    uint32_t cb; void *reserved, *desktop, *title;
    uint32_t x, y, xSize, ySize, xCountChars, yCountChars, fillAttribute, flags;
    uint16_t showWindow, reserved2; void *reserved3;
    void *stdInput, *stdOutput, *stdError;
} StartupInfo;

#define ERROR_LOGON_FAILURE 1326
#define ERROR_INVALID_HANDLE 6
#define STARTF_USESTDHANDLES 0x100

/* UTF-16 from .NET to a new UTF-8 string */
static char *utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

/* In the new process, make fd the given handle, or leave it with none */
static void use_handle(void *handle, int fd)
{
    intptr_t descriptor = (intptr_t)handle - 1;
    if (descriptor < 0 || dup2(descriptor, fd) < 0)
        close(fd);
}

static int account_matches(const char *user, const char *password)
{
    const char *path = getenv("RUNAS_ACCOUNTS");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[1024];
    size_t length = strlen(user);
    int found = 0;
    while (file && !found && fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        found = strncmp(line, user, length) == 0 && line[length] == ':' && strcmp(line + length + 1, password) == 0;
    }
    if (file) fclose(file);
    return found;
}

int CreateProcessWithLogonW(const uint16_t *userName, const uint16_t *domain, const uint16_t *password,
                            uint32_t logonFlags, const uint16_t *applicationName, const uint16_t *commandLine,
                            uint32_t creationFlags, void *environment, const uint16_t *currentDirectory,
                            StartupInfo *startupInfo, ProcessInformation *processInformation)
{
    char *user = utf8(userName), *secret = utf8(password);
    int ok = account_matches(user, secret);
    free(secret);
    if (!ok) {
        free(user);
        errno = ERROR_LOGON_FAILURE;
        return 0;
    }
    char *dom = utf8(domain), *command = utf8(commandLine), *directory = utf8(currentDirectory);
    pid_t pid = fork();
    if (pid == 0) {
        if (startupInfo->flags & STARTF_USESTDHANDLES) {
            use_handle(startupInfo->stdInput, 0);
            use_handle(startupInfo->stdOutput, 1);
            use_handle(startupInfo->stdError, 2);
        } else {
            int none = open("/dev/null", O_RDWR);
            dup2(none, 0); dup2(none, 1); dup2(none, 2);
        }
        if (chdir(directory) == 0 && setenv("USERNAME", user, 1) == 0 && setenv("USERDOMAIN", dom, 1) == 0)
            execl("/bin/sh", "sh", "-c", command, (char *)NULL);
        _exit(127);
    }
    free(user); free(dom); free(command); free(directory);
    if (pid < 0) return 0;
    processInformation->process = processInformation->thread = (void *)(intptr_t)pid;
    processInformation->processId = processInformation->threadId = pid;
    return 1;
}

void *GetStdHandle(void *which)
{
    switch ((intptr_t)which) {
        case -11: return (void *)(intptr_t)(1 + 1);
        case -12: return (void *)(intptr_t)(2 + 1);
    }
    errno = ERROR_INVALID_HANDLE;
    return (void *)(intptr_t)-1;
}

int CloseHandle(void *handle)
{
    return 1;
}
