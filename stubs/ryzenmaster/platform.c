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

static const struct { const char *key; double *value; } keys[] = {
    { "mode", &state.mode }, { "cores", &state.cores }, { "parked", &state.parked },
    { "temperature", &state.temperature }, { "peakCoreVoltage", &state.peak_core_voltage },
    { "avgCoreVoltage", &state.avg_core_voltage }, { "socVoltage", &state.soc_voltage },
    { "peakSpeed", &state.peak_speed }, { "pptLimit", &state.ppt_limit }, { "pptValue", &state.ppt_value },
    { "tdcLimit", &state.tdc_limit }, { "tdcValue", &state.tdc_value }, { "edcLimit", &state.edc_limit },
    { "edcValue", &state.edc_value }, { "corePower", &state.core_power }, { "socPower", &state.soc_power },
    { "type", &state.type }, { "processors", &state.processors },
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

static void put_double(uint8_t *block, int offset, double value) { memcpy(block + offset, &value, 8); }
static void put_float(uint8_t *block, int offset, double value) { float f = (float)value; memcpy(block + offset, &f, 4); }

static int cpu_parameters(object *self, uint8_t *block)
{
    uint32_t mode = (uint32_t)state.mode;
    memcpy(block, &mode, 4);
    put_double(block, 0x30, state.peak_core_voltage);
    put_double(block, 0x40, state.soc_voltage);
    put_double(block, 0x48, state.temperature);
    put_double(block, 0x50, state.avg_core_voltage);
    put_double(block, 0x60, state.peak_speed);
    put_float(block, 0x68, state.ppt_limit);
    put_float(block, 0x6C, state.ppt_value);
    put_float(block, 0x70, state.tdc_limit);
    put_float(block, 0x74, state.tdc_value);
    put_float(block, 0x7C, state.edc_limit);
    put_float(block, 0x80, state.edc_value);
    put_float(block, 0xA4, state.core_power);
    put_float(block, 0xA8, state.soc_power);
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
