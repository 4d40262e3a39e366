/* Stand-in for Windows' setupapi.dll, the device setup API: only the four functions that BTFix
 * calls, over a device list read from the text file named by the environment variable
 * SETUPAPI_DEVICES, one device a line: its class GUID in braces, then a space and its hardware
 * ids separated by ';' (a line with the GUID alone is a device without hardware ids).
 * Built with gcc as libsetupapi.so beside BTFix.exe, where Mono finds it for setupapi.dll.
 * Mono hands errno to Marshal.GetLastWin32Error, so errno carries the Windows error codes. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_DATA 13
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define SPDRP_HARDWAREID 1
#define REG_MULTI_SZ 7
#define INVALID_HANDLE_VALUE ((void *)-1)

/* Laid out as .NET's Guid */
typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;

typedef struct {
    uint32_t cbSize;
    GUID classGuid;
    uint32_t devInst;
    void *reserved;
} SP_DEVINFO_DATA;

typedef struct { GUID classGuid; char *ids; } device; /* ids: ';'-separated, NULL for none */
typedef struct { size_t count; device *devices; } device_set;

static int bad_handle(const device_set *set)
{
    return set == NULL || set == INVALID_HANDLE_VALUE;
}

int SetupDiDestroyDeviceInfoList(device_set *set)
{
    if (bad_handle(set)) { errno = ERROR_INVALID_HANDLE; return 0; }
    for (size_t i = 0; i < set->count; i++) free(set->devices[i].ids);
    free(set->devices);
    free(set);
    errno = 0;
    return 1;
}

/* Reads the whole device list, as BTFix asks with DIGCF_ALLCLASSES. */
void *SetupDiGetClassDevsW(const GUID *classGuid, const uint16_t *enumerator, void *parent, uint32_t flags)
{
    const char *path = getenv("SETUPAPI_DEVICES");
    FILE *file = path ? fopen(path, "r") : NULL;
    if (file == NULL) { errno = ERROR_FILE_NOT_FOUND; return INVALID_HANDLE_VALUE; }
    device_set *set = calloc(1, sizeof *set);
    char *line = NULL;
    size_t capacity = 0;
    int bad = 0;
    while (getline(&line, &capacity, file) >= 0) {
        line[strcspn(line, "\r\n")] = '\0';
        if (line[0] == '\0') continue;
        device d = { 0 };
        GUID *g = &d.classGuid;
        int end = 0;
        if (sscanf(line, "{%8x-%4hx-%4hx-%2hhx%2hhx-%2hhx%2hhx%2hhx%2hhx%2hhx%2hhx}%n", &g->data1, &g->data2,
                   &g->data3, &g->data4[0], &g->data4[1], &g->data4[2], &g->data4[3], &g->data4[4],
                   &g->data4[5], &g->data4[6], &g->data4[7], &end) != 11
            || end == 0 || (line[end] != '\0' && line[end] != ' ')) {
            bad = 1;
            break;
        }
        if (line[end] != '\0' && line[end + 1] != '\0') d.ids = strdup(line + end + 1);
        set->devices = realloc(set->devices, (set->count + 1) * sizeof *set->devices);
        set->devices[set->count++] = d;
    }
    free(line);
    fclose(file);
    if (bad) {
        SetupDiDestroyDeviceInfoList(set);
        errno = ERROR_INVALID_DATA;
        return INVALID_HANDLE_VALUE;
    }
    errno = 0;
    return set;
}

int SetupDiEnumDeviceInfo(device_set *set, uint32_t memberIndex, SP_DEVINFO_DATA *data)
{
    if (bad_handle(set)) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (memberIndex >= set->count) { errno = ERROR_NO_MORE_ITEMS; return 0; }
    data->cbSize = sizeof *data;
    data->classGuid = set->devices[memberIndex].classGuid;
    data->devInst = memberIndex + 1;
    data->reserved = NULL;
    errno = 0;
    return 1;
}

/* Only SPDRP_HARDWAREID: the ids as a UTF-16LE multi-string, each id ended by a null character and
 * the list by an empty string. Hardware ids are ASCII, so each byte is one character. */
int SetupDiGetDeviceRegistryPropertyW(device_set *set, const SP_DEVINFO_DATA *data, uint32_t property,
    uint32_t *propertyRegDataType, uint8_t *propertyBuffer, uint32_t propertyBufferSize, uint32_t *requiredSize)
{
    if (bad_handle(set)) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (data->devInst == 0 || data->devInst > set->count) { errno = ERROR_INVALID_PARAMETER; return 0; }
    const char *ids = set->devices[data->devInst - 1].ids;
    if (property != SPDRP_HARDWAREID || ids == NULL) { errno = ERROR_INVALID_DATA; return 0; }
    size_t length = strlen(ids);
    uint32_t size = (uint32_t)(length + 2) * 2;
    *propertyRegDataType = REG_MULTI_SZ;
    if (requiredSize) *requiredSize = size;
    if (size > propertyBufferSize) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    memset(propertyBuffer, 0, size);
    for (size_t i = 0; i < length; i++)
        if (ids[i] != ';') propertyBuffer[2 * i] = (uint8_t)ids[i];
    errno = 0;
    return 1;
}
