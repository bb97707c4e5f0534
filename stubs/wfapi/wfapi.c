/* Stand-in for the terminal server's virtual channel API (wfapi.dll): the nine functions that
 * MFWCtxServerChannel's UnsafeNativeMethods declares. The client end is a folder:
 * $WFAPI_CLIENT_DIR, else wfapi-client in the current directory.
 *   <channel>/              a channel the client offers
 *   <channel>/client-data   what Query returns
 *   <channel>/to-server/    the client's messages, one file each, read in name order
 *   <channel>/to-client     what Write sends, appended
 *   logged-off              the ids of the sessions that WFLogoffSession logged off
 * Failures set the Win32 error code in errno, which .NET reads back as the last Win32 error. */
#include <dirent.h>
#include <errno.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define WAIT_TIMEOUT 258
#define MAX_HANDLES 64
#define MAX_SESSIONS 64

typedef struct { int used; int session; char dir[PATH_MAX]; } channel;

static channel handles[MAX_HANDLES];
static int logged_off[MAX_SESSIONS];
static int logged_off_count;

static const char *client_dir(void)
{
    const char *dir = getenv("WFAPI_CLIENT_DIR");
    return dir ? dir : "wfapi-client";
}

/* the channel behind a handle that is open, else NULL */
static channel *open_handle(void *handle)
{
    channel *c = handle;
    return c >= handles && c < handles + MAX_HANDLES && c->used ? c : NULL;
}

/* the channel behind a handle that is open on a session still logged on, else NULL */
static channel *valid(void *handle)
{
    channel *c = open_handle(handle);
    if (!c)
        return NULL;
    for (int i = 0; i < logged_off_count; i++)
        if (logged_off[i] == c->session)
            return NULL;
    return c;
}

static int fail(int error)
{
    errno = error;
    return 0;
}

/* puts the path of a file in the channel's folder in path; fails (error 6) on an invalid handle */
static int channel_path(void *handle, const char *file, char *path)
{
    channel *c = valid(handle);
    if (!c)
        return fail(ERROR_INVALID_HANDLE);
    snprintf(path, PATH_MAX * 2, "%s/%s", c->dir, file);
    return 1;
}

/* opens a file in the channel's folder; NULL with error 6 on an invalid handle, 2 when it can't be opened */
static FILE *channel_file(void *handle, const char *file, const char *mode)
{
    char path[PATH_MAX * 2];
    if (!channel_path(handle, file, path))
        return NULL;
    FILE *f = fopen(path, mode);
    if (!f)
        errno = ERROR_FILE_NOT_FOUND;
    return f;
}

static int not_hidden(const struct dirent *entry)
{
    return entry->d_name[0] != '.';
}

/* puts the path of the first message in the folder dir, in name order, in path */
static int first_message(const char *dir, char *path)
{
    struct dirent **names;
    int count = scandir(dir, &names, not_hidden, alphasort);
    if (count > 0)
        snprintf(path, PATH_MAX * 2, "%s/%s", dir, names[0]->d_name);
    for (int i = 0; i < count; i++)
        free(names[i]);
    if (count >= 0)
        free(names);
    return count > 0;
}

void *WFVirtualChannelOpen(void *server, int sessionId, const char *name)
{
    char path[PATH_MAX];
    snprintf(path, sizeof path, "%s/%s", client_dir(), name);
    for (int i = 0; i < MAX_HANDLES; i++) {
        if (handles[i].used)
            continue;
        if (!realpath(path, handles[i].dir)) {
            errno = ERROR_FILE_NOT_FOUND;
            return NULL;
        }
        handles[i].used = 1;
        handles[i].session = sessionId;
        return &handles[i];
    }
    errno = ERROR_INVALID_HANDLE;
    return NULL;
}

int WFVirtualChannelClose(void *handle)
{
    channel *c = open_handle(handle);
    if (!c)
        return fail(ERROR_INVALID_HANDLE);
    c->used = 0;
    return 1;
}

int WFVirtualChannelRead(void *handle, int timeout, char *buffer, int size, int *bytesRead)
{
    char dir[PATH_MAX * 2], path[PATH_MAX * 2];
    if (!channel_path(handle, "to-server", dir))
        return 0;
    for (int waited = 0; !first_message(dir, path); waited += 20) {
        if (waited >= timeout)
            return fail(WAIT_TIMEOUT);
        nanosleep(&(struct timespec){0, 20 * 1000000}, NULL);
    }
    FILE *f = fopen(path, "rb");
    if (!f)
        return fail(ERROR_FILE_NOT_FOUND);
    *bytesRead = (int)fread(buffer, 1, size, f);
    fclose(f);
    unlink(path);
    return 1;
}

int WFVirtualChannelWrite(void *handle, const char *buffer, int length, int *bytesWritten)
{
    FILE *f = channel_file(handle, "to-client", "ab");
    if (!f)
        return 0;
    *bytesWritten = (int)fwrite(buffer, 1, length, f);
    fclose(f);
    return 1;
}

int WFVirtualChannelQuery(void *handle, int queryType, void **buffer, int *bytesReturned)
{
    FILE *f = channel_file(handle, "client-data", "rb");
    if (!f)
        return 0;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    rewind(f);
    char *data = malloc(size);
    *bytesReturned = (int)fread(data, 1, size, f);
    fclose(f);
    *buffer = data;
    return 1;
}

/* releases what Query returned */
void WFFreeMemory(void *memory)
{
    free(memory);
}

int WFVirtualChannelPurgeInput(void *handle)
{
    char dir[PATH_MAX * 2], path[PATH_MAX * 2];
    if (!channel_path(handle, "to-server", dir))
        return 0;
    while (first_message(dir, path) && unlink(path) == 0)
        ;
    return 1;
}

int WFVirtualChannelPurgeOutput(void *handle)
{
    char path[PATH_MAX * 2];
    if (!channel_path(handle, "to-client", path))
        return 0;
    FILE *f = fopen(path, "wb");
    if (f)
        fclose(f);
    return 1;
}

/* server: NULL, the current server, is the only server here */
int WFLogoffSession(void *server, int sessionId, int wait)
{
    if (server)
        return fail(ERROR_INVALID_HANDLE);
    if (logged_off_count < MAX_SESSIONS)
        logged_off[logged_off_count++] = sessionId;
    char path[PATH_MAX];
    snprintf(path, sizeof path, "%s/logged-off", client_dir());
    FILE *f = fopen(path, "a");
    if (f) {
        fprintf(f, "%d\n", sessionId);
        fclose(f);
    }
    return 1;
}
