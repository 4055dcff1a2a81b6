namespace TALRORO.Common.Util
{
    /// <summary>
    /// What a WM_COPYDATA message to the tray app carries (its dwData), and which kind of link
    /// a publish dialog builds. The first three are the shell menu command ids of the same job.
    /// </summary>
    public enum COPYDATASTRUCT_TYPE_OF_DATA
    {
        CTOD_SHAEFILE_URL = 17,
        CTOD_CREATE_FILE_DROP_BOX_URL = 19,
        CTOD_COPY_FILE_DROP_BOX_URL = 20,
        GETPUBLISH_HOSTURL = 23,
        GETPUBLISH_LINKURL_FOLDER = 24
    }
}
