/*
 * Mirrors the members of System.ServiceProcess.ServiceController so a Windows service can be
 * driven through an interface. These are capability flags, status, start, stop, pause, continue,
 * custom commands, refresh and waiting for a status.
 */
using System;
using System.ServiceProcess;

namespace TALRORO.DriveMapping.Code.WebDAV.Service
{
    public interface IServiceInterface
    {

        bool CanPauseAndContinue { get; }

        bool CanShutdown { get; }

        bool CanStop { get; }

        ServiceControllerStatus Status { get; }

        void Close();

        void Continue();

        void ExecuteCommand(int command);

        void Pause();

        void Refresh();

        void Start();

        void Start(string[] args);

        void Stop();

        void WaitForStatus(ServiceControllerStatus desiredStatus);

        void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout);

        void Dispose(bool disposing);

    }
}
