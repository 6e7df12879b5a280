/*
 * Stand-in for the Windows kernel32 library, for running on Linux under Mono.
 * It holds only GetVolumeInformationW, which VSDSupport.General.GetHDSerialNumber calls:
 * the volume serial number it gives is the root file system's id (statvfs f_fsid, its low 32 bits).
 * Build: gcc -shared -fPIC -o stubs/libkernel32.so stubs/kernel32.c
 */
#include <stdint.h>
#include <sys/statvfs.h>

int GetVolumeInformationW(const uint16_t *rootPathName, uint16_t *volumeNameBuffer, uint32_t volumeNameSize,
                          uint32_t *volumeSerialNumber, uint32_t *maximumComponentLength, uint32_t *fileSystemFlags,
                          uint16_t *fileSystemNameBuffer, uint32_t fileSystemNameSize)
{
    struct statvfs info;

    if (statvfs("/", &info) != 0)
        return 0;
    if (volumeSerialNumber)
        *volumeSerialNumber = (uint32_t)info.f_fsid;
    if (maximumComponentLength)
        *maximumComponentLength = (uint32_t)info.f_namemax;
    if (fileSystemFlags)
        *fileSystemFlags = 0;
    if (volumeNameBuffer && volumeNameSize > 0)
        volumeNameBuffer[0] = 0;
    if (fileSystemNameBuffer && fileSystemNameSize > 0)
        fileSystemNameBuffer[0] = 0;
    return 1;
}
