/*
 * Reads the volume serial number of the drive named by the SystemDrive environment variable
 * through the Win32 GetVolumeInformation call, and returns 0 when the call fails.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace VSDSupport
{
    public static class General
    {
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformation(string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize,
            out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags,
            StringBuilder fileSystemNameBuffer, int fileSystemNameSize);

        /// <summary>
        /// The volume serial number of the system drive, which is the installation ID.
        /// </summary>
        public static uint GetHDSerialNumber()
        {
            // These 261-character buffers receive the volume label and the file system name. Only
            // the serial number is used, but the call is given room to write both.
            StringBuilder volumeName = new StringBuilder(261);
            StringBuilder fileSystemName = new StringBuilder(261);
            uint serialNumber, maxComponentLength, fileSystemFlags;

            // SystemDrive has a form like C:, so a backslash is appended to make a root path such
            // as C:\.
            string root = Environment.GetEnvironmentVariable("SystemDrive") + "\\";
            if (!GetVolumeInformation(root, volumeName, volumeName.Capacity, out serialNumber, out maxComponentLength,
                out fileSystemFlags, fileSystemName, fileSystemName.Capacity))
            {
                return 0;
            }

            return serialNumber;
        }
    }
}
