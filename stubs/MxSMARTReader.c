/* Stand-in for the SMART reader library MxSMARTReader64 (a device): the disks and their SMART
 * attributes are read from the text file named by the environment variable MXSMARTREADER_DEVICES,
 * one disk a line: index|model|serial|firmware|id:value:worst:raw id:value:worst:raw ...
 * The strings are taken as ASCII. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* The layout of MxSMARTReaderModule.NativeSmartInfo. */
typedef struct {
    uint8_t id;
    uint8_t value;
    uint8_t worst;
    uint64_t rawValue;
} NativeSmartInfo;

typedef struct {
    int present;
    int index;
    char model[128];
    char serial[128];
    char firmware[128];
} Device;

typedef struct {
    Device *devices[256];
} Instance;

/* Reads the next line of the file that has at least four fields and an index from 0 to 255,
 * split at '|' in place, and gives that index, or -1 at the end of the file. */
static int readDevice(FILE *file, char *line, int size, char **fields) {
    while (fgets(line, size, file)) {
        int count = 0;
        line[strcspn(line, "\r\n")] = '\0';
        for (char *field = line; field && count < 5; count++) {
            fields[count] = field;
            if ((field = strchr(field, '|'))) *field++ = '\0';
        }
        if (count == 4) fields[4] = "";
        int index = count >= 4 ? atoi(fields[0]) : -1;
        if (index >= 0 && index <= 255) return index;
    }
    return -1;
}

static FILE *openDevices(void) {
    const char *name = getenv("MXSMARTREADER_DEVICES");
    return name ? fopen(name, "r") : NULL;
}

void *CreateMxSMARTReaderInstance(void) {
    return calloc(1, sizeof(Instance));
}

void DestroyMxSMARTReaderInstance(Instance *instance) {
    for (int i = 0; i < 256; i++) free(instance->devices[i]);
    free(instance);
}

/* Reads the disks of the file; a disk that was read before keeps its device. */
void CheckForSmartDevicesInstance(Instance *instance) {
    char line[4096], *fields[5];
    int index;
    for (int i = 0; i < 256; i++) {
        if (instance->devices[i]) instance->devices[i]->present = 0;
    }
    FILE *file = openDevices();
    if (!file) return;
    while ((index = readDevice(file, line, sizeof line, fields)) >= 0) {
        Device *device = instance->devices[index] ? instance->devices[index] : calloc(1, sizeof(Device));
        instance->devices[index] = device;
        device->present = 1;
        device->index = index;
        snprintf(device->model, sizeof device->model, "%s", fields[1]);
        snprintf(device->serial, sizeof device->serial, "%s", fields[2]);
        snprintf(device->firmware, sizeof device->firmware, "%s", fields[3]);
    }
    fclose(file);
}

Device *GetSmartDeviceInstance(Instance *instance, uint8_t index) {
    Device *device = instance->devices[index];
    return device && device->present ? device : NULL;
}

/* Gives the length in UTF-16 characters; with a buffer, writes at most size of them and gives
 * how many it wrote. */
static int32_t copyString(const char *text, uint16_t *buffer, int32_t size) {
    int32_t length = (int32_t)strlen(text);
    if (!buffer) return length;
    if (length > size) length = size;
    for (int32_t i = 0; i < length; i++) buffer[i] = (unsigned char)text[i];
    return length;
}

int32_t GetModelNumberOfDevice(Device *device, uint16_t *buffer, int32_t size) {
    return copyString(device->model, buffer, size);
}

int32_t GetSerialNumberOfDevice(Device *device, uint16_t *buffer, int32_t size) {
    return copyString(device->serial, buffer, size);
}

int32_t GetFirmwareRevOfDevice(Device *device, uint16_t *buffer, int32_t size) {
    return copyString(device->firmware, buffer, size);
}

/* Reads the disk's line afresh, writes at most size attributes and gives how many it has. */
int32_t ReadSmartValuesOfDevice(Device *device, NativeSmartInfo *values, int32_t size) {
    char line[4096], *fields[5], *rest;
    int32_t count = 0;
    int index;
    FILE *file = openDevices();
    if (!file) return 0;
    while ((index = readDevice(file, line, sizeof line, fields)) >= 0) {
        if (index != device->index) continue;
        for (char *item = strtok_r(fields[4], " ", &rest); item; item = strtok_r(NULL, " ", &rest)) {
            unsigned id, value, worst;
            unsigned long long raw;
            if (sscanf(item, "%u:%u:%u:%llu", &id, &value, &worst, &raw) != 4) continue;
            if (values && count < size) values[count] = (NativeSmartInfo){ id, value, worst, raw };
            count++;
        }
        break;
    }
    fclose(file);
    return count;
}
