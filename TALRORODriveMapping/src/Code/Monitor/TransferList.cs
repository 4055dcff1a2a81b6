/*
 * Declares an internal class whose only member is an empty constructor.
 */
namespace TALRORO.DriveMapping.Code.Monitor
{
    class TransferList
    {
        public TransferList()
        {
        }
    }
}
