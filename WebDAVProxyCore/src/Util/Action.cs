/*
 * Transfer direction; inside this namespace it hides the System.Action delegates.
 */
namespace WebDAVProxyCore.Util
{
    public enum Action
    {
        Upload,
        Download
    }
}
