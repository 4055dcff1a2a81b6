namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// One file by path; same reply as APIGetFolderDetail. Status 3 = not found.
    /// </summary>
    public class APIGetFileDetail : APIGetFolderDetail
    {
        public APIGetFileDetail(string path) : base(path)
        {
            api = APIURLsPool.API_GetFileDetail;
        }
    }
}
