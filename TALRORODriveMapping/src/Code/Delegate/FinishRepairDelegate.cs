using System;
using TALRORO.DriveMapping.Code.WebDAV;

namespace TALRORO.DriveMapping.Code.Delegate
{
    /// <summary>
    /// Notify in the MainWindow.FinishRepair() process has ended. Therefore,
    /// you need to display the interface list of network drive information.
    /// </summary>
    public delegate void FinishRepairDelegate(Control.DriveInfoItem item, DirInfo dir);
}
