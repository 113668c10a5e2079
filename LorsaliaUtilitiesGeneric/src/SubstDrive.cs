using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// Drive letters mapped to folders, as "subst" does, through the Windows DOS-device calls.
    /// Where those calls do not exist (not Windows) no drive has a mapping and mapping throws.
    /// </summary>
    public static class SubstDrive
    {
        private const uint DDD_REMOVE_DEFINITION = 0x2;

        private const string SubstPrefix = @"\??\";

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DefineDosDevice(uint dwFlags, string lpDeviceName, string lpTargetPath);

        /// <summary>
        /// The folder a subst-mapped drive points to. For a drive that is not a subst mapping the
        /// result is null, or with includeDevices its device target (e.g. "\Device\HarddiskVolume2"),
        /// so that any used letter gives a non-empty result. Null for an unused letter.
        /// </summary>
        public static string GetDriveMapping(char drive, bool includeDevices)
        {
            StringBuilder target = new StringBuilder(1024);
            uint length;
            try
            {
                length = QueryDosDevice(drive + ":", target, target.Capacity);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                return null;
            }
            if (length == 0)
            {
                return null;
            }
            string mapping = target.ToString();
            if (mapping.StartsWith(SubstPrefix))
            {
                return mapping.Substring(SubstPrefix.Length);
            }
            return includeDevices ? mapping : null;
        }

        /// <summary>
        /// Maps the drive letter to the folder; throws when that fails.
        /// </summary>
        public static void MapDrive(char drive, string path)
        {
            if (!DefineDosDevice(0, drive + ":", path))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// Removes the drive letter's latest mapping; throws when that fails.
        /// </summary>
        public static void UnmapDrive(char drive)
        {
            if (!DefineDosDevice(DDD_REMOVE_DEFINITION, drive + ":", null))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
    }
}
