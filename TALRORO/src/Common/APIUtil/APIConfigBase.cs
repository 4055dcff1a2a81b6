namespace TALRORO.Common.APIUtil
{
    /// <summary>
    /// The User-Agent header of TALRORO.APILibrary.APIConfig under the name the desktop app uses.
    /// </summary>
    public class APIConfigBase
    {
        public static string UserAgent
        {
            get { return TALRORO.APILibrary.APIConfig.UserAgent; }
        }
    }
}
