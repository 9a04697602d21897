/*
 * Stand-in for rapi.dll, the Windows CE Remote API: the device is the folder of this machine named
 * by the environment variable RAPI_DEVICE_ROOT (no variable or no folder: no device connected).
 * Device paths take backslashes or slashes; each name is matched case-insensitively, as Windows CE
 * does. The device's open windows are the lines of the file "windows.txt" at the device root, in
 * z-order. Built into librapi.so by the build; the callers declare the functions as rapi.dll.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fnmatch.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

#define MAX_HANDLES 64
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_NOT_READY 21

typedef struct
{
    uint32_t attributes;
    uint32_t times[6];
    uint32_t size_high, size_low, oid;
    uint16_t name[260];
} CE_FIND_DATA;

typedef struct
{
    DIR *dir;
    char folder[4096];
    char pattern[1024];
} FIND_STATE;

static FILE *files[MAX_HANDLES];
static FIND_STATE *finds[MAX_HANDLES];
static int last_error;

/* The device root, or NULL when no device is connected. */
static const char *device_root(void)
{
    const char *root = getenv("RAPI_DEVICE_ROOT");
    struct stat st;
    if (root == NULL || stat(root, &st) != 0 || !S_ISDIR(st.st_mode))
        return NULL;
    return root;
}

static void to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in && n + 4 < size; in++)
    {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (c < 0x80)
            out[n++] = (char)c;
        else if (c < 0x800)
        {
            out[n++] = (char)(0xC0 | (c >> 6));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            out[n++] = (char)(0xE0 | (c >> 12));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            out[n++] = (char)(0xF0 | (c >> 18));
            out[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

static void to_utf16(const char *in, uint16_t *out, size_t size)
{
    const unsigned char *s = (const unsigned char *)in;
    size_t n = 0;
    while (*s && n + 2 < size)
    {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        while (more-- && (*s & 0xC0) == 0x80)
            c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000)
        {
            c -= 0x10000;
            out[n++] = (uint16_t)(0xD800 + (c >> 10));
            c = 0xDC00 + (c & 0x3FF);
        }
        out[n++] = (uint16_t)c;
    }
    out[n] = 0;
}

/*
 * Maps a device path onto the device folder. Each existing name is taken with the case it has on
 * disk; a name that does not exist (a file or folder about to be made) is kept as given.
 * With keep_last set, the last name is left out and returned through last.
 */
static int map_path(const uint16_t *device_path, char *out, size_t size, char *last, size_t last_size)
{
    const char *root = device_root();
    char path[4096];
    char *name, *save = NULL;
    if (root == NULL)
    {
        last_error = ERROR_NOT_READY;
        return 0;
    }
    to_utf8(device_path, path, sizeof path);
    for (char *p = path; *p; p++)
        if (*p == '\\')
            *p = '/';
    if (last != NULL)
    {
        char *slash = strrchr(path, '/');
        snprintf(last, last_size, "%s", slash ? slash + 1 : path);
        if (slash)
            *slash = 0;
        else
            path[0] = 0;
    }
    snprintf(out, size, "%s", root);
    for (name = strtok_r(path, "/", &save); name != NULL; name = strtok_r(NULL, "/", &save))
    {
        DIR *dir = opendir(out);
        struct dirent *entry;
        const char *match = name;
        while (dir != NULL && (entry = readdir(dir)) != NULL)
        {
            if (strcasecmp(entry->d_name, name) == 0)
            {
                match = entry->d_name;
                break;
            }
        }
        size_t len = strlen(out);
        snprintf(out + len, size - len, "/%s", match);
        if (dir != NULL)
            closedir(dir);
    }
    return 1;
}

static int new_handle(void **table, void *value)
{
    for (int i = 1; i < MAX_HANDLES; i++)
    {
        if (table[i] == NULL)
        {
            table[i] = value;
            return i;
        }
    }
    return 0;
}

int CeRapiInit(void)
{
    return device_root() != NULL ? 0 : (int)0x80004005;
}

int CeRapiUninit(void)
{
    return 0;
}

int CeRapiGetError(void)
{
    return last_error;
}

int CeFindNextFile(int handle, CE_FIND_DATA *data)
{
    FIND_STATE *state = handle > 0 && handle < MAX_HANDLES ? finds[handle] : NULL;
    struct dirent *entry;
    if (state == NULL)
        return 0;
    while ((entry = readdir(state->dir)) != NULL)
    {
        char full[8192];
        struct stat st;
        if (strcmp(entry->d_name, ".") == 0 || strcmp(entry->d_name, "..") == 0
            || fnmatch(state->pattern, entry->d_name, FNM_CASEFOLD) != 0)
            continue;
        snprintf(full, sizeof full, "%s/%s", state->folder, entry->d_name);
        if (stat(full, &st) != 0)
            continue;
        memset(data, 0, sizeof *data);
        data->attributes = S_ISDIR(st.st_mode) ? 0x10 : 0x80;
        data->size_high = (uint32_t)((uint64_t)st.st_size >> 32);
        data->size_low = (uint32_t)st.st_size;
        to_utf16(entry->d_name, data->name, 260);
        return 1;
    }
    last_error = ERROR_FILE_NOT_FOUND;
    return 0;
}

int CeFindClose(int handle)
{
    FIND_STATE *state = handle > 0 && handle < MAX_HANDLES ? finds[handle] : NULL;
    if (state == NULL)
        return 0;
    closedir(state->dir);
    free(state);
    finds[handle] = NULL;
    return 1;
}

/* The last name of the path may hold the wildcards * and ?. Returns -1 when nothing matches. */
int CeFindFirstFile(const uint16_t *file_name, CE_FIND_DATA *data)
{
    FIND_STATE *state = calloc(1, sizeof *state);
    int handle;
    if (!map_path(file_name, state->folder, sizeof state->folder, state->pattern, sizeof state->pattern)
        || (state->dir = opendir(state->folder)) == NULL)
    {
        if (state->dir == NULL && device_root() != NULL)
            last_error = ERROR_FILE_NOT_FOUND;
        free(state);
        return -1;
    }
    handle = new_handle((void **)finds, state);
    if (handle == 0 || !CeFindNextFile(handle, data))
    {
        if (handle != 0)
            CeFindClose(handle);
        else
            closedir(state->dir), free(state);
        return -1;
    }
    return handle;
}

/*
 * Opens a device file; creation 3 opens an existing one, any other value creates or truncates.
 * Returns -1 (INVALID_HANDLE_VALUE) when the file cannot be opened.
 */
int CeCreateFile(const uint16_t *file_name, uint32_t access, int share, int security, int creation,
                 int flags, int template_file)
{
    char path[4096];
    FILE *file;
    int handle;
    if (!map_path(file_name, path, sizeof path, NULL, 0))
        return -1;
    file = fopen(path, creation == 3 ? ((access & 0x40000000) ? "r+b" : "rb") : "w+b");
    if (file == NULL)
    {
        last_error = errno == ENOENT ? ERROR_FILE_NOT_FOUND : errno;
        return -1;
    }
    handle = new_handle((void **)files, file);
    if (handle == 0)
    {
        fclose(file);
        return -1;
    }
    return handle;
}

int CeReadFile(int handle, void *buffer, int count, int *read, int overlapped)
{
    FILE *file = handle > 0 && handle < MAX_HANDLES ? files[handle] : NULL;
    *read = 0;
    if (file == NULL)
        return 0;
    *read = (int)fread(buffer, 1, (size_t)count, file);
    return !ferror(file);
}

int CeWriteFile(int handle, const void *buffer, int count, int *written, int overlapped)
{
    FILE *file = handle > 0 && handle < MAX_HANDLES ? files[handle] : NULL;
    *written = 0;
    if (file == NULL)
        return 0;
    *written = (int)fwrite(buffer, 1, (size_t)count, file);
    return *written == count;
}

int CeCloseHandle(int handle)
{
    FILE *file = handle > 0 && handle < MAX_HANDLES ? files[handle] : NULL;
    if (file == NULL)
        return 0;
    files[handle] = NULL;
    return fclose(file) == 0;
}

int CeCreateDirectory(const uint16_t *path_name, int security)
{
    char path[4096];
    if (!map_path(path_name, path, sizeof path, NULL, 0))
        return 0;
    if (mkdir(path, 0777) != 0)
    {
        last_error = errno;
        return 0;
    }
    return 1;
}

/* Reads the title of window number index (1 for the first line of windows.txt) into title. */
static int window_title(intptr_t index, char *title, size_t size)
{
    const char *root = device_root();
    char path[4096];
    FILE *list;
    intptr_t line = 0;
    if (root == NULL || index <= 0)
        return 0;
    snprintf(path, sizeof path, "%s/windows.txt", root);
    if ((list = fopen(path, "r")) == NULL)
        return 0;
    while (fgets(title, (int)size, list) != NULL)
    {
        if (++line == index)
        {
            title[strcspn(title, "\r\n")] = 0;
            fclose(list);
            return 1;
        }
    }
    fclose(list);
    return 0;
}

/* Window handles are line numbers: GW_CHILD (5) of the desktop is the first, GW_HWNDNEXT (2) the next. */
intptr_t CeGetWindow(intptr_t window, unsigned int command)
{
    char title[1024];
    intptr_t next = command == 5 && window == 0 ? 1 : command == 2 && window > 0 ? window + 1 : 0;
    return window_title(next, title, sizeof title) ? next : 0;
}

int CeGetWindowText(intptr_t window, uint16_t *text, int max_count)
{
    char title[1024];
    if (max_count <= 0 || !window_title(window, title, sizeof title))
        return 0;
    to_utf16(title, text, (size_t)max_count);
    int n = 0;
    while (text[n])
        n++;
    return n;
}
