/*
 * Declares the contract for a WebDAV drive. It covers setting its URL and extension string,
 * installing, renaming, starting, restarting, repairing and removing mapped drives by name or
 * drive letter, and scanning drives into DirInfo lists.
 */
using System.Collections.Generic;

namespace TALRORO.DriveMapping.Code.WebDAV
{
    public interface IWebDAV
    {

        void SetupWebDAVURL(string url);
        string GetWebDAVURL();
        void SetupExtensionStr(string extensionStr);
        bool Install(string name, char driveLetter);
        bool Install(string name);
        bool Install(string name, char driveLetter, bool isEnableSubst);
        bool Rename(string oldName, string newName);
        bool Start();
        bool Restart();
        bool Uninstall();
        bool OpenDrive();
        string GetDriveLetter();
        char CheckDrive();
        bool UninstallAll();
        bool Repair();
        bool Repair(char dLetter);
        bool RepairAll();
        List<DirInfo> ScanDrive();

    }
}
