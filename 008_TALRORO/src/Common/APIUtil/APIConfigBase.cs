namespace TALRORO.Common.APIUtil
{
    /// <summary>
    /// The request header values of TALRORO.APILibrary.APIConfig under the name the desktop app
    /// uses; both names read and write the same values.
    /// </summary>
    public class APIConfigBase
    {
        public static string UserAgent
        {
            get { return TALRORO.APILibrary.APIConfig.UserAgent; }
            set { TALRORO.APILibrary.APIConfig.UserAgent = value; }
        }

        public static string XOS
        {
            get { return TALRORO.APILibrary.APIConfig.XOS; }
            set { TALRORO.APILibrary.APIConfig.XOS = value; }
        }

        public static string XDotNetVersion
        {
            get { return TALRORO.APILibrary.APIConfig.XDotNetVersion; }
            set { TALRORO.APILibrary.APIConfig.XDotNetVersion = value; }
        }
    }
}
