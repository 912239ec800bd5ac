/* Stand-in for BtMiniSdk.dll, the Bluetooth SDK over a Windows CE device's radio: the DLBT_* entry
   points that DLBT.cs and Bluetooth.BTUtility import. The devices in range are the lines of
   CE_ROOT/devices, an address in hex, a space and a name (an address alone: a device whose name never
   comes back). A virtual port is the file CE_ROOT/<type><index>: while it exists. */
#include <stdint.h>
#include <string.h>
#include <unistd.h>
#include "ce_root.h"

#define NO_ERROR 0
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_NOT_FOUND 1168
#define MAX_DEVICES 64
#define MAX_PORTS 8

struct device { uint64_t address; char name[248]; };

static struct device devices[MAX_DEVICES];
static uint16_t name_buffer[248];
static unsigned lookup_next;
static char ports[MAX_PORTS][PATH_MAX];

static unsigned read_devices(void)
{
    char path[PATH_MAX], line[300];
    unsigned count = 0;
    ce_path(path, "devices");
    FILE *file = fopen(path, "r");
    if (!file)
        return 0;
    while (count < MAX_DEVICES && fgets(line, sizeof line, file)) {
        char *end;
        line[strcspn(line, "\r\n")] = 0;
        devices[count].address = strtoull(line, &end, 16);
        if (end == line)
            continue;
        snprintf(devices[count].name, sizeof devices[count].name, "%s", *end ? end + 1 : "");
        count++;
    }
    fclose(file);
    return count;
}

/* The name as a UTF-16 string, in a buffer that stays until the next call. */
static uint16_t *to_utf16(const char *name)
{
    const unsigned char *s = (const unsigned char *)name;
    unsigned n = 0;
    while (*s && n < 247) {
        if (*s < 0x80)
            name_buffer[n++] = *s++;
        else if (*s < 0xE0 && s[1])
            name_buffer[n++] = (s[0] & 0x1F) << 6 | (s[1] & 0x3F), s += 2;
        else if (*s < 0xF0 && s[1] && s[2])
            name_buffer[n++] = (s[0] & 0x0F) << 12 | (s[1] & 0x3F) << 6 | (s[2] & 0x3F), s += 3;
        else
            break;
    }
    name_buffer[n] = 0;
    return name_buffer;
}

static struct device *find_device(uint64_t address)
{
    unsigned count = read_devices();
    for (unsigned i = 0; i < count; i++)
        if (devices[i].address == address)
            return &devices[i];
    return NULL;
}

int DLBT_PerformInquiry(uint8_t length, uint32_t *discovered)
{
    *discovered = read_devices();
    return NO_ERROR;
}

int DLBT_GetBTAddress(uint32_t index, uint64_t *address)
{
    if (index >= read_devices())
        return ERROR_NOT_FOUND;
    *address = devices[index].address;
    return NO_ERROR;
}

int DLBT_RemoteNameQuery(uint16_t **name, uint64_t *address)
{
    struct device *device = find_device(*address);
    *name = NULL;
    if (!device || !device->name[0])
        return ERROR_NOT_FOUND;
    *name = to_utf16(device->name);
    return NO_ERROR;
}

int DLBT_LookupDeviceBegin(void)
{
    lookup_next = 0;
    return NO_ERROR;
}

int DLBT_LookupDeviceNext(uint16_t **name, uint64_t *address)
{
    unsigned count = read_devices();
    while (lookup_next < count && !devices[lookup_next].name[0])
        lookup_next++;
    if (lookup_next >= count) {
        *name = NULL;
        *address = 0;
        return ERROR_NO_MORE_ITEMS;
    }
    *address = devices[lookup_next].address;
    *name = to_utf16(devices[lookup_next++].name);
    return NO_ERROR;
}

int DLBT_LookupDeviceEnd(void)
{
    lookup_next = 0;
    return NO_ERROR;
}

/* The handle is the port's slot plus one, so 0 stays the null handle. */
intptr_t DLBT_CreateVirtualPort(const char *type, uint32_t index, uint64_t *address)
{
    char name[64];
    if (!find_device(*address))
        return 0;
    for (int slot = 0; slot < MAX_PORTS; slot++) {
        if (ports[slot][0])
            continue;
        snprintf(name, sizeof name, "%s%u:", type, index);
        ce_path(ports[slot], name);
        FILE *file = fopen(ports[slot], "w");
        if (!file) {
            ports[slot][0] = 0;
            return 0;
        }
        fclose(file);
        return slot + 1;
    }
    return 0;
}

int DLBT_RemoveVirtualPort(intptr_t handle)
{
    if (handle < 1 || handle > MAX_PORTS || !ports[handle - 1][0])
        return 0;
    unlink(ports[handle - 1]);
    ports[handle - 1][0] = 0;
    return 1;
}
