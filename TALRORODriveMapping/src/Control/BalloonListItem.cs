using System.Linq;
using System.Windows.Controls;
using DataContract.Command;

namespace TALRORO.DriveMapping.Control
{
    /// <summary>
    /// The rows of the transfer balloon: one BalloonDataItem per transfer, newest first; a known
    /// TransferItemID updates its row.
    /// </summary>
    public class BalloonListItem : ListBox
    {
        public void CountAdd(TransferItem listitem)
        {
            BalloonDataItem row = Items.OfType<BalloonDataItem>()
                .FirstOrDefault(a => a._listItem.TransferItemID == listitem.TransferItemID);
            if (row == null)
            {
                Items.Insert(0, new BalloonDataItem(listitem));
            }
            else
            {
                row._listItem = listitem;
                row.LoadData();
            }
        }
    }
}
