/*
 * Names the three actions for a service: start, stop, reboot.
 */
namespace TALRORO.DriveMapping.Code.WebDAV.Windows
{
    internal enum SvcAction
    {
        Start,
        Stop,
        Reboot
    }
}
