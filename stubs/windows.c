/* Stand-in for the Windows DLLs that the service calls, built under each one's name: the logged-on user is the
 * one that runs the process; the execution state is the number in $TMPDIR/ExecutionState. */
#include <errno.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

extern char **environ;

typedef struct { void *hProcess, *hThread; uint32_t dwProcessId, dwThreadId; } PROCESS_INFORMATION;

static char *narrow(const uint16_t *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n + 1);
    for (size_t i = 0; i <= n; i++) s[i] = w[i] == '\\' ? '/' : (char)w[i];
    return s;
}

int SetServiceStatus(void *handle, void *status) { return 1; }
uint32_t WTSGetActiveConsoleSessionId(void) { return 1; }
int WTSQueryUserToken(uint32_t session, void **token) { *token = (void *)(intptr_t)(getuid() + 1); return 1; }
int CloseHandle(void *handle) { return 1; }
int CreateEnvironmentBlock(char ***block, void *token, int inherit) { *block = environ; return 1; }
int DestroyEnvironmentBlock(char **block) { return 1; }

uint32_t CallNtPowerInformation(int level, void *in, uint32_t inLength, uint32_t *out, uint32_t outLength)
{
    char path[4096];
    snprintf(path, sizeof path, "%s/ExecutionState", getenv("TMPDIR") ? getenv("TMPDIR") : "/tmp");
    FILE *f = level == 16 ? fopen(path, "r") : NULL;
    int read = f && fscanf(f, "%i", out) == 1;
    if (f) fclose(f);
    return read ? 0 : 0xC0000001;
}

int SHGetFolderPathW(void *owner, int folder, void *token, uint32_t flags, uint16_t *path)
{
    char local[4096];
    if ((folder & 0xff) != 0x1c) return 0x80070057;
    snprintf(local, sizeof local, "%s/.local/share", getenv("HOME"));
    for (char *c = local; (*path++ = (unsigned char)*c); c++);
    return 0;
}

int CreateProcessAsUserW(void *token, const uint16_t *application, const uint16_t *commandLine, void *processAttributes, void *threadAttributes,
    int inheritHandles, uint32_t flags, char **environment, const uint16_t *directory, void *startupInfo, PROCESS_INFORMATION *info)
{
    char *argv[] = { narrow(application), commandLine && *commandLine ? narrow(commandLine) : NULL, NULL };
    pid_t pid;
    int error = posix_spawn(&pid, argv[0], NULL, NULL, argv, environment);
    free(argv[0]);
    free(argv[1]);
    if (error) { errno = error; return 0; }
    info->hProcess = info->hThread = (void *)(intptr_t)pid;
    info->dwProcessId = info->dwThreadId = pid;
    return 1;
}
