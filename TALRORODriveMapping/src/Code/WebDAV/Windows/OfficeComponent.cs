/*
 * Lists the Office applications Word, Excel, PowerPoint and Outlook.
 */
namespace TALRORO.DriveMapping.Code.WebDAV.Windows
{
    public enum OfficeComponent
    {
        Word,
        Excel,
        PowerPoint,
        Outlook
    }
}
