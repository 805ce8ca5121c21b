/*
 * Stand-in for the kernel32.dll calls QuateRix makes, for runs under Mono on Linux (mapped by the
 * dllmap that stubs/build writes beside QuateRix.exe). GlobalMemoryStatusEx reads /proc/meminfo.
 * CreateFile opens \\.\PhysicalDriveN as the image file PhysicalDriveN in the folder that
 * QUATERIX_DISKS names, read-only; the length request answers the image's size. Failures leave a
 * Windows error code in errno, which Mono hands to Marshal.GetLastWin32Error. Mono's SafeFileHandle
 * closes through its own layer, so an image stays open until the process ends.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_FUNCTION 1
#define IOCTL_DISK_GET_LENGTH_INFO 0x0007405C
#define PAGE 4096

typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

static int fail(int code) { errno = code; return 0; }

int GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    if (!m || m->dwLength != sizeof(MEMORYSTATUSEX)) return fail(ERROR_INVALID_PARAMETER);
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return fail(ERROR_ACCESS_DENIED);
    char key[64];
    unsigned long long kb, total = 0, avail = 0, swap = 0, swapFree = 0;
    while (fscanf(f, "%63s %llu kB\n", key, &kb) == 2)
    {
        if (!strcmp(key, "MemTotal:")) total = kb;
        else if (!strcmp(key, "MemAvailable:")) avail = kb;
        else if (!strcmp(key, "SwapTotal:")) swap = kb;
        else if (!strcmp(key, "SwapFree:")) swapFree = kb;
    }
    fclose(f);
    if (!total) return fail(ERROR_INVALID_FUNCTION);
    m->ullTotalPhys = total * 1024; m->ullAvailPhys = avail * 1024;
    m->ullTotalPageFile = (total + swap) * 1024; m->ullAvailPageFile = (avail + swapFree) * 1024;
    m->ullTotalVirtual = 1ULL << 47; m->ullAvailVirtual = m->ullTotalVirtual; m->ullAvailExtendedVirtual = 0;
    m->dwMemoryLoad = (uint32_t)((total - avail) * 100 / total);
    return 1;
}

/* A handle is the image's file descriptor; Mono's own file layer does not know it, so its close
 * of the handle touches nothing else. */
static int fd_of(intptr_t h) { return (int)h; }

intptr_t CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *sec, uint32_t disp, uint32_t flags, void *tmpl)
{
    char n[256]; size_t i = 0;
    for (; name && name[i] && i < sizeof n - 1; i++) n[i] = name[i] < 128 ? (char)name[i] : '?';
    n[i] = 0;
    const char *dir = getenv("QUATERIX_DISKS");
    if (strncmp(n, "\\\\.\\PhysicalDrive", 17) || !dir) { errno = ERROR_FILE_NOT_FOUND; return -1; }
    char path[4096];
    snprintf(path, sizeof path, "%s/%s", dir, n + 4);
    int fd = open(path, O_RDONLY);
    if (fd < 0) { errno = errno == EACCES ? ERROR_ACCESS_DENIED : ERROR_FILE_NOT_FOUND; return -1; }
    return (intptr_t)fd;
}

intptr_t CreateFile(const uint16_t *name, uint32_t access, uint32_t share, void *sec, uint32_t disp, uint32_t flags, void *tmpl)
{
    return CreateFileW(name, access, share, sec, disp, flags, tmpl);
}

int SetFilePointerEx(intptr_t h, int64_t dist, int64_t *newPos, uint32_t method)
{
    off_t p = lseek(fd_of(h), dist, method == 0 ? SEEK_SET : method == 1 ? SEEK_CUR : SEEK_END);
    if (p < 0) return fail(errno == EBADF ? ERROR_INVALID_HANDLE : ERROR_INVALID_PARAMETER);
    if (newPos) *newPos = p;
    return 1;
}

/* A read past the end gives fewer bytes than asked, as Windows does at the end of a file. */
int ReadFile(intptr_t h, void *buf, int32_t len, int32_t *got, void *ov)
{
    ssize_t n = read(fd_of(h), buf, (size_t)len);
    if (got) *got = n < 0 ? 0 : (int32_t)n;
    if (n < 0) return fail(errno == EBADF ? ERROR_INVALID_HANDLE : ERROR_INVALID_PARAMETER);
    return 1;
}

int DeviceIoControl(intptr_t h, uint32_t code, void *in, int32_t inLen, int64_t *out, int32_t outLen, int32_t *ret, void *ov)
{
    struct stat st;
    if (code != IOCTL_DISK_GET_LENGTH_INFO || outLen < 8) return fail(ERROR_INVALID_FUNCTION);
    if (fstat(fd_of(h), &st) < 0) return fail(ERROR_INVALID_HANDLE);
    *out = st.st_size;
    if (ret) *ret = 8;
    return 1;
}

/* The first page keeps the mapping's size for VirtualFree; the caller gets the page after it. */
void *VirtualAlloc(void *addr, size_t size, uint32_t type, uint32_t protect)
{
    if (!size) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    size_t all = PAGE + ((size + PAGE - 1) / PAGE) * PAGE;
    char *p = mmap(NULL, all, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0);
    if (p == MAP_FAILED) { errno = ERROR_NOT_ENOUGH_MEMORY; return NULL; }
    *(size_t *)p = all;
    return p + PAGE;
}

int VirtualFree(void *addr, size_t size, uint32_t type)
{
    if (!addr) return fail(ERROR_INVALID_PARAMETER);
    char *p = (char *)addr - PAGE;
    return munmap(p, *(size_t *)p) == 0 ? 1 : fail(ERROR_INVALID_PARAMETER);
}
