// Plain stand-in for Xamarin.Mac (not served; no macOS here): CoreServices.LaunchServices with only the
// member the Mac app calls. There is no LaunchServices database here: the default handlers are kept in
// memory for the life of the process.
using System.Collections.Concurrent;

namespace CoreServices
{
    public enum LSResult { Success = 0 }

    public enum LSRoles : uint { All = 0xFFFFFFFF }

    public static class LaunchServices
    {
        static readonly ConcurrentDictionary<string, string> handlers = new ConcurrentDictionary<string, string>();

        public static LSResult SetDefaultRoleHandlerForContentType(string contentType, string bundleId, LSRoles roles = LSRoles.All)
        {
            handlers[contentType] = bundleId;
            return LSResult.Success;
        }
    }
}
