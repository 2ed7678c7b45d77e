/*
 * Stand-in for kernel32.dll on Linux (built into libkernel32.so). GlobalMemoryStatusEx reads
 * this machine's memory from /proc/meminfo; the cross-process calls of the desktop icon
 * hit test have no Explorer process to reach and fail.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <stddef.h>

typedef struct {
    uint32_t dwLength;
    uint32_t dwMemoryLoad;
    uint64_t ullTotalPhys;
    uint64_t ullAvailPhys;
    uint64_t ullTotalPageFile;
    uint64_t ullAvailPageFile;
    uint64_t ullTotalVirtual;
    uint64_t ullAvailVirtual;
    uint64_t ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

int GlobalMemoryStatusEx(MEMORYSTATUSEX *status)
{
    unsigned long long total = 0, available = 0, value;
    char line[256];
    FILE *f = fopen("/proc/meminfo", "r");
    if (!status || !f)
        return 0;
    while (fgets(line, sizeof line, f)) {
        if (sscanf(line, "MemTotal: %llu kB", &value) == 1) total = value * 1024;
        else if (sscanf(line, "MemAvailable: %llu kB", &value) == 1) available = value * 1024;
    }
    fclose(f);
    if (total == 0)
        return 0;
    status->ullTotalPhys = total;
    status->ullAvailPhys = available;
    status->dwMemoryLoad = (uint32_t)((total - available) * 100 / total);
    return 1;
}

void *OpenProcess(uint32_t access, int inherit, uint32_t pid) { return NULL; }
void *VirtualAllocEx(void *process, void *address, size_t size, uint32_t type, uint32_t protect) { return NULL; }
int VirtualFreeEx(void *process, void *address, size_t size, uint32_t type) { return 0; }
int WriteProcessMemory(void *process, void *address, const void *buffer, int size, intptr_t *written) { return 0; }
int ReadProcessMemory(void *process, const void *address, void *buffer, int size, intptr_t *read) { return 0; }
int CloseHandle(void *handle) { return 0; }
void *GetModuleHandle(const char *name) { return NULL; }
