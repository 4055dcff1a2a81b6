/*
 * Starts WebDAVProxySvc under the service control manager or as a console process, as chosen by
 * the first argument. A second argument, if present, is converted to an int setting for the
 * service.
 */
using System.ServiceProcess;
using System.Threading;
using TALRORO.Common.Util;

namespace WebDAVProxyCoreSvc
{
    static class Program
    {
        static void Main(string[] args)
        {
            string mode = "";
            int setting = 0;
            if (args != null)
            {
                if (args.Length != 0)
                {
                    mode = args[0];
                }
                if (args.Length > 1)
                {
                    setting = StringUtil.StrToInt(args[1], 0);
                }
            }

            WebDAVProxySvc service = new WebDAVProxySvc(setting);
            // An argument of "-s", or no argument, runs the program as a Windows service; any
            // other value runs it in the console.
            if (mode == "-s" || string.IsNullOrEmpty(mode))
            {
                ServiceBase.Run(new ServiceBase[] { service });
                return;
            }

            //run as a console process
            service.Start(null);
            // Keeps the console process alive, so Main never returns in this mode.
            while (true)
            {
                Thread.Sleep(1000);
            }
        }
    }
}
