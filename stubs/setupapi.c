/*
 * Stand-in for setupapi.dll, the Windows device tree. The devices come from the text file named
 * by SETUPAPI_DEVICES, read once in a process and kept in memory: one device a line, its class
 * GUID, its hardware ID and its state (running, stopped, disabled, problem, or absent for a devnode
 * of a device that is not plugged in). A line that does not read so is passed over. Each function
 * sets errno, which Mono hands on as the last error.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    uint32_t cbSize;
    uint8_t classGuid[16];
    uint32_t devInst;
    uintptr_t reserved;
} SP_DEVINFO_DATA;

typedef struct {
    uint32_t cbSize, InstallFunction, StateChange, Scope, HwProfile;
} SP_PROPCHANGE_PARAMS;

enum { RUNNING, STOPPED, DISABLED, PROBLEM, ABSENT };
static const char *states[] = { "running", "stopped", "disabled", "problem", "absent" };

static struct {
    uint8_t guid[16];
    char id[256];
    int state;
    SP_PROPCHANGE_PARAMS params;
} devs[64];
static int count;

__attribute__((constructor)) static void load(void)
{
    const char *name = getenv("SETUPAPI_DEVICES");
    FILE *f = name ? fopen(name, "r") : NULL;
    char line[512], state[16];
    uint32_t d1;
    uint16_t d2, d3;
    uint8_t *g;
    if (!f) {
        fprintf(stderr, "setupapi: no device table (SETUPAPI_DEVICES=%s)\n", name ? name : "");
        return;
    }
    while (count < 64 && fgets(line, sizeof line, f)) {
        g = devs[count].guid;
        if (sscanf(line, "%8x-%4hx-%4hx-%2hhx%2hhx-%2hhx%2hhx%2hhx%2hhx%2hhx%2hhx %255s %15s", &d1, &d2,
                &d3, &g[8], &g[9], &g[10], &g[11], &g[12], &g[13], &g[14], &g[15], devs[count].id, state) != 13)
            continue;
        memcpy(g, &d1, 4);
        memcpy(g + 4, &d2, 2);
        memcpy(g + 6, &d3, 2);
        for (devs[count].state = 0; devs[count].state < 5; devs[count].state++)
            if (strcmp(state, states[devs[count].state]) == 0)
                break;
        if (devs[count].state < 5)
            count++;
    }
    fclose(f);
}

/* A device-info set holds its size and the table index of each device; with DIGCF_PRESENT (2) it
 * leaves out the absent ones. */
void *SetupDiGetClassDevsW(const uint8_t *ClassGuid, const uint16_t *Enumerator, void *parent, uint32_t flags)
{
    int *set = malloc((count + 1) * sizeof *set), i;
    set[0] = 0;
    for (i = 0; i < count; i++)
        if (!(flags & 2) || devs[i].state != ABSENT)
            set[++set[0]] = i;
    errno = 0;
    return set;
}

int SetupDiEnumDeviceInfo(void *deviceInfoSet, uint32_t memberIndex, SP_DEVINFO_DATA *deviceInfoData)
{
    int *set = deviceInfoSet;
    if (memberIndex >= (uint32_t)set[0]) {
        errno = 259; /* ERROR_NO_MORE_ITEMS */
        return 0;
    }
    deviceInfoData->cbSize = sizeof *deviceInfoData;
    memcpy(deviceInfoData->classGuid, devs[set[memberIndex + 1]].guid, 16);
    deviceInfoData->devInst = set[memberIndex + 1] + 1;
    deviceInfoData->reserved = 0;
    errno = 0;
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *handle)
{
    free(handle);
    errno = 0;
    return 1;
}

/* Only property 1, SPDRP_HARDWAREID: the ID as a REG_MULTI_SZ of one string. */
int SetupDiGetDeviceRegistryPropertyW(void *DeviceInfoSet, SP_DEVINFO_DATA *DeviceInfoData, uint32_t Property,
    uint32_t *PropertyRegDataType, uint16_t *PropertyBuffer, uint32_t PropertyBufferSize, uint32_t *RequiredSize)
{
    const char *id = devs[DeviceInfoData->devInst - 1].id;
    uint32_t n = strlen(id), i;
    if (Property != 1) {
        errno = 13; /* ERROR_INVALID_DATA */
        return 0;
    }
    *RequiredSize = (n + 2) * 2;
    if (PropertyBufferSize < *RequiredSize) {
        errno = 122; /* ERROR_INSUFFICIENT_BUFFER */
        return 0;
    }
    for (i = 0; i < n; i++)
        PropertyBuffer[i] = (unsigned char)id[i];
    PropertyBuffer[n] = PropertyBuffer[n + 1] = 0;
    *PropertyRegDataType = 7; /* REG_MULTI_SZ */
    errno = 0;
    return 1;
}

int CM_Get_DevNode_Status(int32_t *pulStatus, int32_t *pulProblemNumber, uint32_t dnDevInst, int32_t ulFlags)
{
    int state = devs[dnDevInst - 1].state;
    if (state == ABSENT)
        return 13; /* CR_NO_SUCH_DEVINST */
    *pulStatus = state == RUNNING ? 0x8 : state == STOPPED ? 0 : 0x400; /* DN_STARTED, DN_HAS_PROBLEM */
    *pulProblemNumber = state == DISABLED ? 22 : state == PROBLEM ? 10 : 0;
    errno = 0;
    return 0; /* CR_SUCCESS */
}

int SetupDiSetClassInstallParams(void *deviceInfoSet, SP_DEVINFO_DATA *deviceInfoData,
    SP_PROPCHANGE_PARAMS *classInstallParams, uint32_t ClassInstallParamsSize)
{
    devs[deviceInfoData->devInst - 1].params = *classInstallParams;
    errno = 0;
    return 1;
}

/* StateChange 1 enables the device, 2 disables it; an absent one stays absent. */
int SetupDiChangeState(void *deviceInfoSet, SP_DEVINFO_DATA *deviceInfoData)
{
    int i = deviceInfoData->devInst - 1;
    if (devs[i].state != ABSENT) {
        if (devs[i].params.StateChange == 1)
            devs[i].state = RUNNING;
        else if (devs[i].params.StateChange == 2)
            devs[i].state = DISABLED;
    }
    fprintf(stderr, "setupapi: %s %s\n", devs[i].id, states[devs[i].state]);
    errno = 0;
    return 1;
}
