/*
 * Reports drive letters in two ways: the letters A to Z that no current drive uses, and one entry
 * per existing drive with its type, label and format. Each method reads DriveInfo.GetDrives on its
 * own, and they share no state. CustSvcController declares no members of its own.
 */
using TALRORO.Common.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TALRORO.DriveMapping.Code.WebDAV
{
    class CustSvcController : System.ServiceProcess.ServiceController
    {
    }
    class DriveLetterEntry
    {
        public string DriveLetter { get; set; }
        public string DriveType { get; set; }
        public string Label { get; set; }
        public string Format { get; set; }
    }

    class DriveLetter
    {
        /// <summary>
        /// A letter counts as free when no drive name starts with it, compared case-insensitively.
        /// With drives C:\ and D:\, the result runs Z, Y, … E, B, A. It is empty when all 26
        /// letters are in use.
        /// </summary>
        public static List<char> GetAvailableDriveLetter()
        {
            DriveInfo[] systemDrivers = DriveInfo.GetDrives();

            List<char> result = new List<char>();
            int first = (int)'A';

            // first + 25 is 'Z', so the inclusive bound covers all 26 letters.
            for (int i = first; i <= first + 25; i++)
            {
                if (systemDrivers.FirstOrDefault((drive) => drive.Name.StartsWith(((char)i).ToString(), StringComparison.OrdinalIgnoreCase)) == null)
                {
                    result.Add((char)i);
                }
            }

            // Free letters are returned highest first, from Z down to A.
            return result.OrderByDescending((va) => va).ToList();
        }

        /// <summary>
        /// If enumerating drives throws, the error is logged and the entries collected before the
        /// failure are still sorted and returned, possibly none.
        /// </summary>
        public static List<DriveLetterEntry> GetSystemDriveLetters()
        {
            List<DriveLetterEntry> result = new List<DriveLetterEntry>();
            try
            {
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    // A name such as "C:\" becomes "C:"; a name shorter than two characters is
                    // kept whole.
                    string letter = drive.Name.Length >= 2 ? drive.Name.Substring(0, 2) : drive.Name; // e.g., "C:"
                    string label = string.Empty;
                    string format = string.Empty;
                    // Label and format are read only for ready drives. If the drive is not ready,
                    // or reading them throws, they stay empty strings.
                    if (drive.IsReady)
                    {
                        try
                        {
                            label = drive.VolumeLabel ?? string.Empty;
                            format = drive.DriveFormat ?? string.Empty;
                        }
                        catch
                        {
                        }
                    }

                    result.Add(new DriveLetterEntry
                    {
                        DriveLetter = letter,
                        DriveType = drive.DriveType.ToString(),
                        Label = label,
                        Format = format
                    });
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError(string.Format("[{0:HH:mm:ss}] Failed to read drive letters: {1}", DateTime.Now, ex.Message));
            }

            // Entries are ordered by their letter using an ordinal, case-insensitive comparison.
            result.Sort((a, b) => string.Compare(a.DriveLetter, b.DriveLetter, StringComparison.OrdinalIgnoreCase));
            return result;
        }
    }
}
