/* Stand-in for Windows (kernel32, MSVCRT): just the functions SpiMngx calls, for running it
   under Mono on Linux. SpiMngx.dll.config maps the library's imports here. */
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>

/* A fixed block's handle is its address; plug-ins allocate blocks with malloc. */
void *LocalLock(void *h) { return h; }
int LocalUnlock(void *h) { (void)h; return 0; }
void *LocalFree(void *h) { free(h); return NULL; }

void *LoadLibraryA(const char *name) { return dlopen(name, RTLD_NOW | RTLD_LOCAL); }
void *GetProcAddress(void *module, const char *name) { return dlsym(module, name); }
int FreeLibrary(void *module) { return dlclose(module) == 0; }

/* %SystemRoot%/system32; 0 when SystemRoot is unset, the size needed when buf is too small. */
uint32_t GetSystemDirectoryA(char *buf, uint32_t size)
{
    const char *root = getenv("SystemRoot");
    if (!root) return 0;
    int n = snprintf(buf, size, "%s/system32", root);
    return (uint32_t)n < size ? (uint32_t)n : (uint32_t)n + 1;
}

/* MSVCRT's operator new and its localtime, which takes a 32-bit time. */
void *msvcrt_new(uint32_t size) { return malloc(size); }
struct tm *msvcrt_localtime(const int32_t *t)
{
    time_t value = *t;
    return localtime(&value);
}
