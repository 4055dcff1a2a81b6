// Part of the Explorer stand-in: writes what the desktop app (MapDrive) and the proxy leave for the
// shell extensions on a signed-in machine, through the first commit's own classes where it has
// them: the per-session switch and install path, the settings file, a mapped-drive record, and the
// object, lock, share and drop-box rows of the shell-extension database.
using System;
using System.IO;
using Microsoft.Win32;
using TALRORO.Common.Util;
using TALRORO.Common.WebDAV;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAV.SQLiteClient;

namespace ExplorerHost
{
    public static class Desktop
    {
        private const string MapDriveKey = @"SOFTWARE\WellaNo\MapDrive";

        private static long customerID;

        public static void EnableShellExtensions(string installPath)
        {
            var registry = new RegistryHelper();
            registry.SetStringValue(Registry.CurrentUser, MapDriveKey, SSIDManager.WindowSSID + "SupportShellIconOveraly", "1");
            registry.SetStringValue(Registry.CurrentUser, MapDriveKey, "InstallPath", installPath);
        }

        public static void SignIn(string userName, long customer)
        {
            customerID = customer;
            var settings = new AppConfig();
            settings.SetAppConfigFile(Path.Combine(WebDAVCacheDir.GetCacheRootPath(), SSIDManager.WindowSSID + "Settings.bin.ini"), true);
            settings.ReadConfig();
            settings.SetValue("LoginUserName", userName);
            settings.SetValue("CustomerID", customer.ToString());
            settings.SaveConfig();
        }

        public static void MapDrive(long customer, string driveLetter, string cloudPath)
        {
            string data = Path.Combine(WebDAVCacheDir.GetCacheRootPath(), "Data");
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, customer + "DriveRecord.xml"),
                "<Drives><Drive><DriveLetter>" + driveLetter + "</DriveLetter><DriveName>WellaNo</DriveName><CloudPath>" + cloudPath + "</CloudPath><DriveURL></DriveURL><DriveType>0</DriveType></Drive></Drives>");
        }

        public static void CreateShellDatabase()
        {
            var shares = new DBShareFileWithOthers();
            shares.OpenDB();
            shares.CreateTable();
            shares.CloseDB();
            var locks = new LockCloudFileDB();
            locks.OpenDB();
            locks.CreateTable();
            locks.CloseDB();
        }

        /// <summary>
        /// Creates the item on the "drive" and its row in the proxy's object table; returns the path.
        /// </summary>
        public static string AddItem(string localPath, long objID, bool folder)
        {
            if (folder)
                Directory.CreateDirectory(localPath);
            else
                File.WriteAllText(localPath, "");
            var item = new ObjItemBase
            {
                ObjID = objID,
                ObjName = Path.GetFileName(localPath),
                ObjPath = ServerPath(localPath),
                ObjType = folder ? ObjType.Folder : ObjType.File,
                Permission = 7,
                CustomerID = customerID,
                Uid = customerID
            };
            var objects = new DBObjItem(customerID);
            objects.AddDBObjItem(item, null);
            objects.Close();
            return localPath;
        }

        public static void AddLock(string localPath, string owner, string lockBy)
        {
            var locks = new LockCloudFileDB();
            locks.OpenDB();
            locks.Insert(new LockFileInfo
            {
                ServerPath = ServerPath(localPath),
                LockOwner = owner,
                LockBy = lockBy,
                LockTime = DateTime.Now,
                ExpirationTime = DateTime.Now.AddHours(1),
                CusID = customerID
            });
            locks.CloseDB();
        }

        public static void AddShare(string localPath, long shareID, string users)
        {
            var shares = new DBShareFileWithOthers();
            shares.OpenDB();
            shares.Insert(new ShareFileInfo
            {
                ShareID = shareID,
                ShareName = Path.GetFileName(localPath),
                ShareDescr = "",
                SharePassword = "",
                CreateTime = "",
                ModifyTime = "",
                Users = users,
                PricePerFile = "",
                Searchable = "",
                ShareStatus = "",
                ObjPath = ServerPath(localPath),
                Filters = "",
                DisableComment = "",
                ExpirationDate = "",
                PermissionID = 7,
                CreatorID = customerID,
                CustomerID = customerID,
                CurrentUserID = customerID
            });
            shares.CloseDB();
        }

        public static void AddDropBox(string localPath, string url)
        {
            var dropBoxes = new DropBoxContentMenuDB();
            dropBoxes.SetDropBoxURL(localPath, url);
            dropBoxes.CloseDB();
        }

        private static string ServerPath(string localPath)
        {
            return UtilitySQLiteCommands.ConvertLocalPathtToServerPath(localPath, customerID);
        }
    }
}
