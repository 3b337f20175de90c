/* Plain stand-in for AMD Ryzen Master's Platform.dll, written from
 * cpu-tuning-hook's calls: GetPlatform hands out a platform whose interface
 * tables hold, at the byte offsets the program reads, Init, UnInit and the
 * device manager; the manager's GetDeviceByType gives the processor device,
 * with its type, core count, parked cores and 4,096-byte parameter block.
 * The processor's values come from the file RM_STATE names, one "key value"
 * pair a line (see read_state); "type" and "processors" shape the device. */
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <stdlib.h>

typedef struct { void **table; } object;

static struct {
    double mode, cores, parked, temperature, peak_core_voltage, avg_core_voltage, soc_voltage, peak_speed;
    double ppt_limit, ppt_value, tdc_limit, tdc_value, edc_limit, edc_value, core_power, soc_power;
    double type, processors;
} state;

/* Each key of the file, and where the parameter block holds it: 'u' a 32-bit
 * unsigned, 'd' a double, 'f' a float; 0 where it is not in the block. */
static const struct { const char *key; double *value; int offset; char kind; } keys[] = {
    { "mode", &state.mode, 0x00, 'u' }, { "cores", &state.cores }, { "parked", &state.parked },
    { "temperature", &state.temperature, 0x48, 'd' }, { "peakCoreVoltage", &state.peak_core_voltage, 0x30, 'd' },
    { "avgCoreVoltage", &state.avg_core_voltage, 0x50, 'd' }, { "socVoltage", &state.soc_voltage, 0x40, 'd' },
    { "peakSpeed", &state.peak_speed, 0x60, 'd' }, { "pptLimit", &state.ppt_limit, 0x68, 'f' },
    { "pptValue", &state.ppt_value, 0x6C, 'f' }, { "tdcLimit", &state.tdc_limit, 0x70, 'f' },
    { "tdcValue", &state.tdc_value, 0x74, 'f' }, { "edcLimit", &state.edc_limit, 0x7C, 'f' },
    { "edcValue", &state.edc_value, 0x80, 'f' }, { "corePower", &state.core_power, 0xA4, 'f' },
    { "socPower", &state.soc_power, 0xA8, 'f' }, { "type", &state.type }, { "processors", &state.processors },
};

static bool read_state(void)
{
    char key[64];
    double value;
    const char *path = getenv("RM_STATE");
    FILE *file = path ? fopen(path, "r") : NULL;
    if (!file) return false;
    memset(&state, 0, sizeof state);
    state.processors = 1;
    while (fscanf(file, "%63s %lf", key, &value) == 2)
        for (size_t i = 0; i < sizeof keys / sizeof keys[0]; i++)
            if (strcmp(keys[i].key, key) == 0) *keys[i].value = value;
    fclose(file);
    return true;
}

static void *platform_table[3], *manager_table[4], *device_table[18];
static object platform = { platform_table }, manager = { manager_table }, device = { device_table };

static bool platform_init(object *self, void *vendor, bool cpu_only) { return read_state(); }
static bool platform_uninit(object *self) { return true; }
static object *platform_device_manager(object *self) { return &manager; }

static object *manager_device_by_type(object *self, int type, uint32_t index)
{
    return type == 0 && index < state.processors ? &device : NULL;
}

static int device_type(object *self) { return (int)state.type; }
static int cpu_core_count(object *self, uint32_t *value) { *value = (uint32_t)state.cores; return 0; }
static int cpu_core_park(object *self, uint32_t *value) { *value = (uint32_t)state.parked; return 0; }

static int cpu_parameters(object *self, uint8_t *block)
{
    for (size_t i = 0; i < sizeof keys / sizeof keys[0]; i++) {
        double d = *keys[i].value;
        float f = (float)d;
        uint32_t u = (uint32_t)d;
        if (keys[i].kind == 'd') memcpy(block + keys[i].offset, &d, 8);
        else if (keys[i].kind == 'f') memcpy(block + keys[i].offset, &f, 4);
        else if (keys[i].kind == 'u') memcpy(block + keys[i].offset, &u, 4);
    }
    return 0;
}

object *GetPlatform(void)
{
    platform_table[0] = (void *)platform_init;               /* 0 */
    platform_table[1] = (void *)platform_uninit;             /* 8 */
    platform_table[2] = (void *)platform_device_manager;     /* 16 */
    manager_table[3] = (void *)manager_device_by_type;       /* 24 */
    device_table[7] = (void *)device_type;                   /* 56 */
    device_table[14] = (void *)cpu_core_count;               /* 112 */
    device_table[15] = (void *)cpu_core_park;                /* 120 */
    device_table[17] = (void *)cpu_parameters;               /* 136 */
    return &platform;
}
