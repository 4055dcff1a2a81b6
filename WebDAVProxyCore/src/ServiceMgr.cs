/*
 * Starts and stops the HTTP server behind the service, setting a shared shutdown flag and logging
 * the assembly version and time. StartService must run before StopServie, because the server field
 * is assigned only in StartService.
 */
using System;
using TALRORO.Common;
using WebDAVProxyCore.Util;
using System.Reflection;
using WebDAVProxyCore.Server;

namespace WebDAVProxyCore
{
    public class ServiceMgr
    {
        HttpServer httpServer;                  
        System.Version ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        public void StartService(int port = 0)
        {
            // A zero or negative port keeps the server's static default port. A positive value
            // overwrites it for later servers.
            if (port > 0) HttpServer.Port = port;

            WellaNoSystem.Instance.IsShuttingDown = false;
            httpServer = new HttpServer();           
            httpServer.StartServer();             
            LogUtil.LogInfo(string.Format("#Service Core Version:{0}# RelyServer has been started -- initialized!", ver.ToString()));
            LogUtil.WriteInfoMsgIntoEventViewer(string.Format("WellaNoWebDAVSvc has been started at {0}, ver=",DateTime.Now)+ver.ToString());
        }
        
        public void StopServie()
        {            
            LogUtil.WriteInfoMsgIntoEventViewer(string.Format("WellaNoWebDAVSvc has been stopped at {0}, ver=", DateTime.Now)+ver.ToString());             
            WellaNoSystem.Instance.IsShuttingDown = true; 
            httpServer.StopService();          
        }
    }
}
