/*
 * Decides whether a drive counts as a special kind (mapped network, tape, RAM disk, CD/DVD or
 * floppy) that is kept out of totals and warnings. ExclusionKind combines the DriveInfo drive
 * type, the lowercased device target that QueryTarget reads through NativeMethods.QueryDosDevice,
 * and the lowercased volume label. An empty result means an ordinary local drive. TypeForDisplay
 * reuses the same classification for display text.
 */
using System;
using System.IO;

namespace Festplattenwarner
{
    internal static class DriveClassifier
    {
        /// <summary>
        /// Checks run in a fixed order and the first match wins, so a network drive whose target
        /// also mentions "tape" is still reported as "Mapped". Matching is by lowercase substring.
        /// </summary>
        public static string ExclusionKind(DriveInfo drive)
        {
            var target = QueryTarget(drive.Name).ToLowerInvariant();
            var label = SafeVolumeLabel(drive).ToLowerInvariant();
            var driveName = drive.Name.TrimEnd('\\');

            if (drive.DriveType == DriveType.Network || target.Contains("lanmanredirector") || target.Contains("mup"))
            {
                return "Mapped";
            }

            if (target.Contains("tape"))
            {
                return "Tape";
            }

            if (drive.DriveType == DriveType.Ram || target.Contains("ramdisk") || target.Contains("ram disk") || label.Contains("ramdisk") || label.Contains("ram disk"))
            {
                return "RAM";
            }

            if (drive.DriveType == DriveType.CDRom || target.Contains("cdrom"))
            {
                return "CD/DVD";
            }

            // The letter rule only applies to removable drives named A: or B:; a device target
            // containing "floppy" matches on any letter.
            if (target.Contains("floppy") || IsLikelyFloppy(driveName, drive.DriveType))
            {
                return "Diskette";
            }

            return "";
        }

        /// <summary>
        /// Falls back to the DriveType name, for example "Fixed", when the drive is not a special
        /// kind.
        /// </summary>
        public static string TypeForDisplay(DriveInfo drive)
        {
            var kind = ExclusionKind(drive);
            return string.IsNullOrWhiteSpace(kind) ? drive.DriveType.ToString() : kind;
        }

        private static bool IsLikelyFloppy(string drive, DriveType type)
        {
            if (type != DriveType.Removable)
            {
                return false;
            }

            return drive.Equals("A:", StringComparison.OrdinalIgnoreCase)
                || drive.Equals("B:", StringComparison.OrdinalIgnoreCase);
        }

        private static string QueryTarget(string driveName)
        {
            try
            {
                // Strips the trailing backslash and colon, so "C:\" is queried as "C".
                var device = driveName.TrimEnd('\\', ':');
                var buffer = new char[1024];
                var length = NativeMethods.QueryDosDevice(device, buffer, buffer.Length);
                // A returned length of zero is treated as no target, which makes every
                // target-based check in ExclusionKind fail.
                if (length == 0)
                {
                    return "";
                }

                // Only the returned length is read from the 1024-character buffer, and trailing
                // NUL characters are removed.
                return new string(buffer, 0, (int)length).TrimEnd('\0');
            }
            catch
            {
                return "";
            }
        }

        private static string SafeVolumeLabel(DriveInfo drive)
        {
            try { return drive.VolumeLabel ?? ""; }
            catch { return ""; }
        }
    }
}
