/* Stand-in for the one kernel32 call the shell makes, LoadLibrary, so that it runs under Mono on Linux.
   Built as libkernel32.so beside Sweep.exe; returns NULL where the library can't be loaded. */
#include <dlfcn.h>
#include "utf16.h"

void *LoadLibrary(const uint16_t *path)
{
    char *p = utf8(path);
    void *library = dlopen(p, RTLD_NOW | RTLD_GLOBAL);
    free(p);
    return library;
}
