/* Stand-in for the three kernel32 calls NativePatcher makes, so its DllImports resolve on Linux:
 * VirtualProtect over mprotect (the old protection read from /proc/self/maps),
 * FlushInstructionCache and GetCurrentProcess. */
#include <stdint.h>
#include <stdio.h>
#include <sys/mman.h>
#include <unistd.h>

#define PAGE_READONLY 0x02
#define PAGE_READWRITE 0x04
#define PAGE_EXECUTE_READ 0x20
#define PAGE_EXECUTE_READWRITE 0x40

static int to_prot(uint32_t flags)
{
    switch (flags) {
    case PAGE_READONLY: return PROT_READ;
    case PAGE_READWRITE: return PROT_READ | PROT_WRITE;
    case PAGE_EXECUTE_READ: return PROT_READ | PROT_EXEC;
    case PAGE_EXECUTE_READWRITE: return PROT_READ | PROT_WRITE | PROT_EXEC;
    default: return -1;
    }
}

static uint32_t current_flags(uintptr_t addr)
{
    FILE *maps = fopen("/proc/self/maps", "r");
    char line[512], r, w, x;
    unsigned long from, to;
    uint32_t flags = PAGE_READWRITE;
    if (!maps) return flags;
    while (fgets(line, sizeof line, maps)) {
        if (sscanf(line, "%lx-%lx %c%c%c", &from, &to, &r, &w, &x) != 5) continue;
        if (addr < from || addr >= to) continue;
        if (x == 'x') flags = w == 'w' ? PAGE_EXECUTE_READWRITE : PAGE_EXECUTE_READ;
        else flags = w == 'w' ? PAGE_READWRITE : PAGE_READONLY;
        break;
    }
    fclose(maps);
    return flags;
}

int VirtualProtect(void *address, size_t size, uint32_t new_flags, uint32_t *old_flags)
{
    uintptr_t page = (uintptr_t)sysconf(_SC_PAGESIZE);
    uintptr_t start = (uintptr_t)address & ~(page - 1);
    int prot = to_prot(new_flags);
    if (prot < 0 || size == 0) return 0;
    *old_flags = current_flags((uintptr_t)address);
    return mprotect((void *)start, (uintptr_t)address + size - start, prot) == 0;
}

int FlushInstructionCache(void *process, void *address, size_t size)
{
    (void)process;
    __builtin___clear_cache((char *)address, (char *)address + size);
    return 1;
}

void *GetCurrentProcess(void)
{
    return (void *)(intptr_t)-1;
}
