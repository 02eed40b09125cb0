/* Stand-in for NVML, the NVIDIA management library (a driver, not rebuilt), for the four calls that
 * ManagedNvml imports. One GPU, whose BAR1 total and used sizes in bytes the environment variables
 * NVML_BAR1_TOTAL and NVML_BAR1_USED give (0 when unset); free is their difference. */
#include <stdint.h>
#include <stdlib.h>

enum { NVML_SUCCESS = 0, NVML_ERROR_UNINITIALIZED = 1, NVML_ERROR_INVALID_ARGUMENT = 2 };

typedef struct { uint64_t bar1Total, bar1Free, bar1Used; } nvmlBAR1Memory_t;

static int initialized;
static int device;

static uint64_t setting(const char *name)
{
    const char *value = getenv(name);
    return value ? strtoull(value, NULL, 0) : 0;
}

int nvmlInit_v2(void) { initialized = 1; return NVML_SUCCESS; }

int nvmlShutdown(void)
{
    if (!initialized)
        return NVML_ERROR_UNINITIALIZED;
    initialized = 0;
    return NVML_SUCCESS;
}

int nvmlDeviceGetHandleByIndex_v2(unsigned int index, void **handle)
{
    if (!initialized)
        return NVML_ERROR_UNINITIALIZED;
    if (index >= 1 || !handle)
        return NVML_ERROR_INVALID_ARGUMENT;
    *handle = &device;
    return NVML_SUCCESS;
}

int nvmlDeviceGetBAR1MemoryInfo(void *handle, nvmlBAR1Memory_t *memory)
{
    if (!initialized)
        return NVML_ERROR_UNINITIALIZED;
    if (handle != &device || !memory)
        return NVML_ERROR_INVALID_ARGUMENT;
    memory->bar1Total = setting("NVML_BAR1_TOTAL");
    memory->bar1Used = setting("NVML_BAR1_USED");
    memory->bar1Free = memory->bar1Total - memory->bar1Used;
    return NVML_SUCCESS;
}
