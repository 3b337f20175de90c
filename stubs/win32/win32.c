/* Plain stand-in for the Windows functions that cpu-tuning-hook P/Invokes
 * from kernel32, advapi32, wintrust and ucrtbase, so it runs under Mono on
 * Linux. Mapped in by stubs/mono.config. Not Windows: only what the program
 * declares, doing the least that lets its code run. */
#include <dlfcn.h>
#include <errno.h>
#include <stddef.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <unistd.h>

typedef void *HANDLE;

/* Mono's console handles are 0, 1 and 2: its own table of the standard
 * handles (STD_INPUT -10, STD_OUTPUT -11, STD_ERROR -12), which SetStdHandle
 * and _dup2 change without touching the real descriptors. */
static HANDLE std_handles[3] = { (HANDLE)0, (HANDLE)1, (HANDLE)2 };

HANDLE GetCurrentProcess(void) { return (HANDLE)(intptr_t)-1; }

HANDLE GetStdHandle(int kind)
{
    if (kind > -10 || kind < -12) return (HANDLE)(intptr_t)-1;
    return std_handles[-10 - kind];
}

int SetStdHandle(int kind, HANDLE handle)
{
    if (kind > -10 || kind < -12) return 0;
    std_handles[-10 - kind] = handle;
    return 1;
}

int DuplicateHandle(HANDLE source_process, HANDLE source, HANDLE target_process, HANDLE *target,
                    uint32_t access, int inherit, uint32_t options)
{
    *target = source;
    return 1;
}

int _dup2(int source, int target)
{
    if (source < 0 || source > 2 || target < 0 || target > 2) return -1;
    std_handles[target] = std_handles[source];
    return 0;
}

/* WINTRUST_FILE_INFO and the start of WINTRUST_DATA, as SignatureValid lays
 * them out. */
typedef struct { uint32_t cbStruct; const uint16_t *path; HANDLE file; void *known_subject; } trust_file_info;
typedef struct {
    uint32_t cbStruct; void *policy_callback_data; void *sip_client_data;
    uint32_t ui, revocation, choice; trust_file_info *file;
} trust_data;

/* A UTF-16 path as UTF-8. */
static void utf8_path(const uint16_t *path, char *out, size_t size)
{
    size_t n = 0;
    for (; *path && n + 4 < size; path++) {
        uint16_t c = *path;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xc0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3f)); }
        else { out[n++] = (char)(0xe0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3f)); out[n++] = (char)(0x80 | (c & 0x3f)); }
    }
    out[n] = 0;
}

/* Authenticode can't be checked here: a file that exists is trusted. */
int WinVerifyTrust(HANDLE hwnd, void *action, trust_data *data)
{
    char path[4096];
    if (!data || data->choice != 1 || !data->file || !data->file->path) return (int)0x80070057; /* E_INVALIDARG */
    utf8_path(data->file->path, path, sizeof path);
    return access(path, F_OK) == 0 ? 0 : (int)0x800B0100; /* TRUST_E_NOSIGNATURE */
}

/* The Intel XTU kernel device \\.\IOCBIOS2, a device: a plain stand-in that
 * answers register reads from the file IMC_REGISTERS names, one
 * "slot value" pair a line (C numbers). Its handle points at zeroed memory,
 * which Mono's own handle table does not take for one of its handles. */
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_GEN_FAILURE 31
static char device_handle[256], token_handle[256];
static uint32_t register_slots[256], register_values[256];
static int register_count;

int OpenProcessToken(HANDLE process, uint32_t access, HANDLE *token)
{
    *token = token_handle;
    return 1;
}

int LookupPrivilegeValue(const uint16_t *system, const uint16_t *name, int64_t *luid)
{
    char text[64];
    utf8_path(name, text, sizeof text);
    if (strcmp(text, "SeSystemEnvironmentPrivilege") != 0) { errno = 1313; return 0; } /* ERROR_NO_SUCH_PRIVILEGE */
    *luid = 22;
    return 1;
}

int AdjustTokenPrivileges(HANDLE token, int disable_all, void *state, int length, void *previous, void *returned)
{
    return token == token_handle;
}

int CloseHandle(HANDLE handle)
{
    if (handle == token_handle) return 1;
    if (handle == device_handle) { register_count = 0; return 1; }
    errno = ERROR_INVALID_HANDLE;
    return 0;
}

HANDLE CreateFile(const uint16_t *name, uint32_t access, uint32_t share, void *security,
                   uint32_t disposition, uint32_t flags, HANDLE template_file)
{
    char path[4096];
    long slot, value;
    const char *registers = getenv("IMC_REGISTERS");
    FILE *file;
    utf8_path(name, path, sizeof path);
    if (strcmp(path, "\\\\.\\IOCBIOS2") != 0 || !registers || !(file = fopen(registers, "r"))) {
        errno = ERROR_FILE_NOT_FOUND;
        return (HANDLE)(intptr_t)-1;
    }
    register_count = 0;
    while (register_count < 256 && fscanf(file, "%li %li", &slot, &value) == 2) {
        register_slots[register_count] = (uint32_t)slot;
        register_values[register_count++] = (uint32_t)value;
    }
    fclose(file);
    return device_handle;
}

/* The input names a register slot; the output's first four bytes get its value. */
int DeviceIoControl(HANDLE device, uint32_t code, const uint8_t *input, uint32_t input_size,
                    uint8_t *output, uint32_t output_size, uint32_t *returned, void *overlapped)
{
    uint32_t slot;
    if (device != device_handle) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (input_size < 4 || output_size < 4) { errno = ERROR_GEN_FAILURE; return 0; }
    memcpy(&slot, input, 4);
    for (int i = 0; i < register_count; i++) {
        if (register_slots[i] != slot) continue;
        memcpy(output, &register_values[i], 4);
        *returned = 4;
        return 1;
    }
    errno = ERROR_GEN_FAILURE;
    return 0;
}

/* Ryzen Master's libraries, loaded from its folder. */
#define ERROR_MOD_NOT_FOUND 126
#define ERROR_PROC_NOT_FOUND 127

/* The folder SetDllDirectory names is searched for a library named without one. */
static char dll_directory[4096];

int SetDllDirectory(const uint16_t *path)
{
    dll_directory[0] = 0;
    if (path) utf8_path(path, dll_directory, sizeof dll_directory);
    return 1;
}

HANDLE LoadLibraryExW(const uint16_t *path, HANDLE file, uint32_t flags)
{
    char name[4096], full[8200];
    HANDLE module;
    utf8_path(path, name, sizeof name);
    int bare = !strchr(name, '/') && dll_directory[0];
    snprintf(full, sizeof full, "%s%s%s", bare ? dll_directory : "", bare ? "/" : "", name);
    if (!(module = dlopen(full, RTLD_NOW))) errno = ERROR_MOD_NOT_FOUND;
    return module;
}

void *GetProcAddress(HANDLE module, const char *name)
{
    void *entry = dlsym(module, name);
    if (!entry) errno = ERROR_PROC_NOT_FOUND;
    return entry;
}
