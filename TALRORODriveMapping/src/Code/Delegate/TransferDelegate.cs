using System;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.DriveMapping.Code.Delegate
{
    /// <summary>
    /// Transfer data between threads
    /// </summary>
    public delegate void TransferDelegate(FuncResult<bool> result);
}
