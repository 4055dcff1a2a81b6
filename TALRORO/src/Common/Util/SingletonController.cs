namespace TALRORO.Common.Util
{
    /// <summary>
    /// Releases what the process-wide helpers hold, at exit.
    /// </summary>
    public class SingletonController
    {
        public static void CleanUp()
        {
            LogUtil.Stop();
        }
    }
}
