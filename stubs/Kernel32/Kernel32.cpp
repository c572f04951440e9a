// Stand-in for the Windows API's Kernel32.dll on Linux: only CopyMemory, which PointCloudProc
// imports. It copies size bytes from source to dest.
#include <cstring>

extern "C" void CopyMemory(void* dest, const void* source, unsigned int size)
{
    std::memmove(dest, source, size);
}
