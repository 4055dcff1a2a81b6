using DataContract.Command;
using TALRORO.DriveMapping.Monitor;

namespace TALRORO.DriveMapping.Control
{
    /// <summary>
    /// Transfer-list row of a box or folder operation (new, rename, delete, move): the DataItems
    /// row, which shows no size, icon or speed for these actions.
    /// </summary>
    public class DataItemsInfoOnly : DataItems
    {
        public DataItemsInfoOnly(TransferItem listitem, EditedTransferWindow window)
            : base(listitem, window)
        {
        }
    }
}
