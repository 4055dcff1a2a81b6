namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    /// <summary>
    /// One member entry of a share (APIGetShareList).
    /// </summary>
    public class ShareObjItem
    {
        public long ObjID { get; set; }
        public ShareType ShareType { get; set; }
    }
}
