/* Stand-in for coredll.dll, Windows CE's system library: the file, cursor, registry and keyboard
   calls that ComApi, Cursor, Registry and WinUser import. Files are opened under CE_ROOT; a registry
   key is the folder CE_ROOT/registry/HKEY_LOCAL_MACHINE/... and a value a file in it holding the
   value's bytes; keyboard input is appended as UTF-8 to CE_ROOT/keyboard. */
#define _GNU_SOURCE
#include <dirent.h>
#include <fcntl.h>
#include <ftw.h>
#include <stdint.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include "ce_root.h"

#define OPEN_EXISTING 3
#define INVALID_HANDLE_VALUE (-1)
#define HKEY_LOCAL_MACHINE ((intptr_t)(int32_t)0x80000002)
#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define REG_CREATED_NEW_KEY 1
#define REG_OPENED_EXISTING_KEY 2
#define MAX_HANDLES 64

/* File and key handles are slot numbers from 1, so 0 is never one of them. */
static int files[MAX_HANDLES];
static char keys[MAX_HANDLES][PATH_MAX];
static int cursor;

/* Files */

intptr_t CreateFile(const char *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *template_file)
{
    char path[PATH_MAX];
    ce_path(path, name);
    for (int slot = 0; slot < MAX_HANDLES; slot++) {
        if (files[slot])
            continue;
        int fd = open(path, disposition == OPEN_EXISTING ? O_RDWR : O_RDWR | O_CREAT, 0644);
        if (fd < 0)
            return INVALID_HANDLE_VALUE;
        files[slot] = fd + 1;
        return slot + 1;
    }
    return INVALID_HANDLE_VALUE;
}

static int file_of(intptr_t handle)
{
    return handle >= 1 && handle <= MAX_HANDLES ? files[handle - 1] - 1 : -1;
}

int WriteFile(intptr_t handle, const void *buffer, int count, int *written, void *overlapped)
{
    int fd = file_of(handle);
    ssize_t n = fd < 0 ? -1 : write(fd, buffer, count);
    *written = n < 0 ? 0 : (int)n;
    return n >= 0;
}

int ReadFile(intptr_t handle, void *buffer, int count, int *read_count, void *overlapped)
{
    int fd = file_of(handle);
    ssize_t n = fd < 0 ? -1 : read(fd, buffer, count);
    *read_count = n < 0 ? 0 : (int)n;
    return n >= 0;
}

int CloseHandle(intptr_t handle)
{
    int fd = file_of(handle);
    if (fd < 0)
        return 0;
    close(fd);
    files[handle - 1] = 0;
    return 1;
}

/* Cursor: a cursor's handle is its id. */

int LoadCursor(int instance, int id)
{
    return id;
}

int SetCursor(int handle)
{
    int previous = cursor;
    cursor = handle;
    return previous;
}

int SetCursorPos(int x, int y)
{
    return 1;
}

/* Registry */

static const char *key_path(intptr_t key)
{
    static char root[PATH_MAX];
    if (key == HKEY_LOCAL_MACHINE) {
        ce_path(root, "registry/HKEY_LOCAL_MACHINE");
        return root;
    }
    return key >= 1 && key <= MAX_HANDLES && keys[key - 1][0] ? keys[key - 1] : NULL;
}

/* parent/sub_key, with each '\' of the sub-key a folder level. */
static int sub_key_path(char *out, intptr_t parent, const char *sub_key)
{
    const char *base = key_path(parent);
    if (!base)
        return 0;
    snprintf(out, PATH_MAX, "%s/%s", base, sub_key);
    for (char *c = out + strlen(base); *c; c++)
        if (*c == '\\')
            *c = '/';
    return 1;
}

int RegCreateKeyEx(intptr_t parent, const char *sub_key, uint32_t reserved, const char *key_class, uint32_t options, uint32_t sam, void *security, intptr_t *result, uint32_t *disposition)
{
    char path[PATH_MAX];
    struct stat status;
    *result = 0;
    if (!sub_key_path(path, parent, sub_key))
        return ERROR_INVALID_HANDLE;
    *disposition = stat(path, &status) == 0 ? REG_OPENED_EXISTING_KEY : REG_CREATED_NEW_KEY;
    for (char *c = path + 1; ; c++) {
        if (*c == '/' || !*c) {
            char end = *c;
            *c = 0;
            mkdir(path, 0755);
            *c = end;
            if (!end)
                break;
        }
    }
    for (int slot = 0; slot < MAX_HANDLES; slot++) {
        if (keys[slot][0])
            continue;
        strcpy(keys[slot], path);
        *result = slot + 1;
        return ERROR_SUCCESS;
    }
    return ERROR_INVALID_HANDLE;
}

int RegSetValueEx(intptr_t key, const char *name, uint32_t reserved, uint32_t type, const void *data, uint32_t size)
{
    char path[PATH_MAX];
    if (!sub_key_path(path, key, name))
        return ERROR_INVALID_HANDLE;
    FILE *file = fopen(path, "wb");
    if (!file)
        return ERROR_FILE_NOT_FOUND;
    fwrite(data, 1, size, file);
    fclose(file);
    return ERROR_SUCCESS;
}

int RegCloseKey(intptr_t key)
{
    if (key < 1 || key > MAX_HANDLES || !keys[key - 1][0])
        return ERROR_INVALID_HANDLE;
    keys[key - 1][0] = 0;
    return ERROR_SUCCESS;
}

static int is_sub_key(const struct dirent *entry)
{
    return entry->d_name[0] != '.' && entry->d_type == DT_DIR;
}

/* The sub-keys in name order, one index at a time. */
int RegEnumKeyEx(intptr_t key, uint32_t index, char *name, uint32_t *name_length, void *reserved, void *key_class, void *class_length, void *last_write)
{
    const char *path = key_path(key);
    struct dirent **entries;
    if (!path)
        return ERROR_INVALID_HANDLE;
    int count = scandir(path, &entries, is_sub_key, alphasort);
    int result = index < (uint32_t)(count < 0 ? 0 : count) ? ERROR_SUCCESS : ERROR_NO_MORE_ITEMS;
    if (result == ERROR_SUCCESS) {
        if (strlen(entries[index]->d_name) >= *name_length)
            result = ERROR_MORE_DATA;
        else
            *name_length = (uint32_t)strlen(strcpy(name, entries[index]->d_name));
    }
    for (int i = 0; i < count; i++)
        free(entries[i]);
    if (count >= 0)
        free(entries);
    return result;
}

static int remove_entry(const char *path, const struct stat *status, int flag, struct FTW *walk)
{
    return remove(path);
}

int RegDeleteKey(intptr_t key, const char *sub_key)
{
    char path[PATH_MAX];
    if (!sub_key_path(path, key, sub_key))
        return ERROR_INVALID_HANDLE;
    return nftw(path, remove_entry, 16, FTW_DEPTH | FTW_PHYS) == 0 ? ERROR_SUCCESS : ERROR_FILE_NOT_FOUND;
}

/* Keyboard: the characters posted are what a reader of CE_ROOT/keyboard sees typed. */

int PostKeybdMessage(intptr_t window, uint32_t virtual_key, uint32_t key_state, uint32_t count, const uint32_t *shift_states, const uint32_t *characters)
{
    char path[PATH_MAX];
    ce_path(path, "keyboard");
    FILE *file = fopen(path, "ab");
    if (!file)
        return 0;
    for (uint32_t i = 0; i < count; i++) {
        uint32_t c = characters[i];
        if (c < 0x80)
            fputc(c, file);
        else if (c < 0x800)
            fprintf(file, "%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else
            fprintf(file, "%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
    fclose(file);
    return 1;
}
