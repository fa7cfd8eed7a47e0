/* Stand-in for the Windows volume calls of kernel32.dll, built as libkernel32.so.
 *
 * CreateFile returns a handle for the path it is given; DeviceIoControl and CloseHandle
 * succeed. Each DeviceIoControl prints the control code and the volume's path on stderr, so a
 * run shows the eject. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

void *CreateFile(const char *path, uint32_t access, uint32_t share, void *security,
                 uint32_t disposition, uint32_t flags, void *template_file)
{
    (void)access; (void)share; (void)security; (void)disposition; (void)flags; (void)template_file;
    return strdup(path);
}

int DeviceIoControl(void *h, uint32_t code, void *in, uint32_t in_size, void *out,
                    uint32_t out_size, uint32_t *returned, void *overlapped)
{
    (void)in; (void)in_size; (void)out; (void)out_size; (void)overlapped;
    fprintf(stderr, "DeviceIoControl 0x%08X %s\n", code, (const char *)h);
    *returned = 0;
    return 1;
}

int CloseHandle(void *h)
{
    free(h);
    return 1;
}
