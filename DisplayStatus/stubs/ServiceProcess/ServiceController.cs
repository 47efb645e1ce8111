// Stand-in for the Windows service control (System.ServiceProcess), loaded through MONO_PATH in
// place of Mono's, which throws NotImplementedException on Linux. Each service's state is one
// file, named after the service, in the folder that SERVICE_STATE_DIR names; a service with no
// state file is not installed.
using System;
using System.IO;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, StartPending = 2, StopPending = 3, Running = 4, ContinuePending = 5, PausePending = 6, Paused = 7 }

    public class ServiceController
    {
        private readonly string serviceName;
        private ServiceControllerStatus? status;

        public ServiceController(string name)
        {
            serviceName = name;
        }

        private string StateFile
        {
            get { return Path.Combine(Environment.GetEnvironmentVariable("SERVICE_STATE_DIR") ?? ".", serviceName); }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                if (status == null)
                {
                    if (!File.Exists(StateFile))
                        throw new InvalidOperationException("Service " + serviceName + " was not found on computer '.'.");
                    status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(StateFile).Trim());
                }
                return status.Value;
            }
        }

        public void Refresh()
        {
            status = null;
        }

        public void Start()
        {
            Change(ServiceControllerStatus.Stopped, ServiceControllerStatus.Running, "start");
        }

        public void Stop()
        {
            Change(ServiceControllerStatus.Running, ServiceControllerStatus.Stopped, "stop");
        }

        private void Change(ServiceControllerStatus from, ServiceControllerStatus to, string verb)
        {
            Refresh();
            if (Status != from)
                throw new InvalidOperationException("Cannot " + verb + " service " + serviceName + ": it is " + Status + ".");
            File.WriteAllText(StateFile, to.ToString());
            status = to;
        }
    }
}
