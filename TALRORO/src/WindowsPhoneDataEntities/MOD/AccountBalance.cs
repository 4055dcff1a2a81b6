namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    /// <summary>
    /// Storage and download quota of the account (APIGetAccountBalance), in bytes.
    /// </summary>
    public class AccountBalance
    {
        public long TotalSpace { get; set; }
        public long UsedSpace { get; set; }
        public long TotalDownload { get; set; }
        public long UsedDownload { get; set; }
    }
}
