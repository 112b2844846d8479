/*
 * STAND-IN for the Print Ticket service in Windows' prntvpt.dll, the members PrintSchema calls
 * (PTOpenProvider, PTGetPrintCapabilities, PTReleaseMemory, PTCloseProvider); Mono loads it as
 * libprntvpt.so beside the bridge and the app. The PrintCapabilities XML is the driver's, so it is
 * asked of the print engine stand-in, which keeps one document a printer with its data:
 * PTOpenProvider runs the engine (RALDAVIO_PRINT_ENGINE, else RaldaVio.PrintEngine.exe beside this
 * library, with mono) with {"action":"get_capabilities","printer":NAME,"out":FILE} and keeps what it
 * wrote; an unknown printer leaves the file empty and gives a failed HRESULT.
 * PTGetPrintCapabilities writes the document into the caller's IStream through its vtable.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

#define S_OK 0
#define E_INVALIDARG ((int32_t)0x80070057)
#define E_PRINTER_NOT_FOUND ((int32_t)0x80070709)

extern char **environ;

typedef struct { char *xml; size_t size; } Provider;

/* The caller's stream: only Write, the fifth member of an IStream vtable, is used. */
typedef struct Stream { int32_t (**vtable)(struct Stream *, const void *, uint32_t, uint32_t *); } Stream;

/* The engine beside this library, unless RALDAVIO_PRINT_ENGINE names another. */
static char *EnginePath(void)
{
    const char *setting = getenv("RALDAVIO_PRINT_ENGINE");
    if (setting && *setting) return strdup(setting);
    Dl_info info;
    if (!dladdr((void *)EnginePath, &info) || !info.dli_fname) return NULL;
    const char *slash = strrchr(info.dli_fname, '/');
    size_t folder = slash ? (size_t)(slash - info.dli_fname + 1) : 0;
    char *path = malloc(folder + sizeof "RaldaVio.PrintEngine.exe");
    if (!path) return NULL;
    memcpy(path, info.dli_fname, folder);
    strcpy(path + folder, "RaldaVio.PrintEngine.exe");
    return path;
}

/* Writes the engine's request to its standard input and waits for it to end. */
static int RunEngine(const char *request)
{
    char *engine = EnginePath();
    int pipes[2];
    if (!engine || pipe2(pipes, O_CLOEXEC) != 0) { free(engine); return -1; }
    posix_spawn_file_actions_t actions;
    posix_spawn_file_actions_init(&actions);
    posix_spawn_file_actions_adddup2(&actions, pipes[0], 0);
    posix_spawn_file_actions_addopen(&actions, 1, "/dev/null", O_WRONLY, 0);
    char *arguments[] = { "mono", engine, NULL };
    pid_t child;
    int started = posix_spawnp(&child, "mono", &actions, NULL, arguments, environ);
    posix_spawn_file_actions_destroy(&actions);
    free(engine);
    close(pipes[0]);
    if (started != 0) { close(pipes[1]); return -1; }
    size_t length = strlen(request), done = 0;
    while (done < length)
    {
        ssize_t wrote = write(pipes[1], request + done, length - done);
        if (wrote <= 0) break;
        done += (size_t)wrote;
    }
    close(pipes[1]);
    /* Mono may reap the child itself; then it has ended all the same. */
    while (waitpid(child, NULL, 0) < 0 && errno == EINTR) { }
    return 0;
}

/* What the engine wrote into the file, as an open provider; an empty file is an unknown printer. */
static int32_t ReadDocument(const char *file, Provider **provider)
{
    struct stat info;
    if (stat(file, &info) != 0 || info.st_size <= 0) return E_PRINTER_NOT_FOUND;
    FILE *stream = fopen(file, "rb");
    Provider *opened = malloc(sizeof *opened);
    char *xml = malloc((size_t)info.st_size);
    if (stream && opened && xml && fread(xml, 1, (size_t)info.st_size, stream) == (size_t)info.st_size)
    {
        fclose(stream);
        opened->xml = xml;
        opened->size = (size_t)info.st_size;
        *provider = opened;
        return S_OK;
    }
    if (stream) fclose(stream);
    free(opened);
    free(xml);
    return E_PRINTER_NOT_FOUND;
}

int32_t PTOpenProvider(const uint16_t *printer, uint32_t version, Provider **provider)
{
    *provider = NULL;
    if (!printer) return E_INVALIDARG;
    const char *folder = getenv("TMPDIR");
    char file[4096];
    snprintf(file, sizeof file, "%s/prntvpt-XXXXXX", folder && *folder ? folder : "/tmp");
    int descriptor = mkstemp(file);
    if (descriptor < 0) return E_PRINTER_NOT_FOUND;
    close(descriptor);

    /* The name goes as \uXXXX escapes of its UTF-16 units, the file's path with " and \ escaped. */
    size_t units = 0;
    while (printer[units]) units++;
    char *request = malloc(units * 6 + strlen(file) * 2 + 80);
    if (!request)
    {
        unlink(file);
        return E_PRINTER_NOT_FOUND;
    }
    char *end = request + sprintf(request, "{\"action\":\"get_capabilities\",\"printer\":\"");
    for (size_t i = 0; i < units; i++) end += sprintf(end, "\\u%04x", printer[i]);
    end += sprintf(end, "\",\"out\":\"");
    for (const char *c = file; *c; c++)
    {
        if (*c == '"' || *c == '\\') *end++ = '\\';
        *end++ = *c;
    }
    strcpy(end, "\"}");

    int32_t result = RunEngine(request) == 0 ? ReadDocument(file, provider) : E_PRINTER_NOT_FOUND;
    free(request);
    unlink(file);
    return result;
}

int32_t PTGetPrintCapabilities(Provider *provider, void *print_ticket, Stream *capabilities, uint16_t **error_message)
{
    if (error_message) *error_message = NULL;
    if (!provider || !capabilities) return E_INVALIDARG;
    return capabilities->vtable[4](capabilities, provider->xml, (uint32_t)provider->size, NULL);
}

int32_t PTReleaseMemory(void *buffer)
{
    free(buffer);
    return S_OK;
}

int32_t PTCloseProvider(Provider *provider)
{
    if (provider) free(provider->xml);
    free(provider);
    return S_OK;
}
