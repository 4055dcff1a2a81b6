namespace TALRORO.Common.WebDAV
{
    /// <summary>
    /// The Windows service that hosts the proxy (installed by 014's ProjectInstaller).
    /// </summary>
    public class ServiceCtrl
    {
        public const string ServiceName = "WellaNoWebDAVSvc";
    }
}
