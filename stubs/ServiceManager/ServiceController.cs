// Stand-in of System.ServiceProcess.ServiceController for machines without Windows: the members
// that WindowsServiceManager calls, on the services kept by ServiceRegistry. A state change is
// done at once; nothing is run.
using System.Threading;
using ServiceManager;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4,
        Paused = 7
    }

    public enum ServiceStartMode
    {
        Automatic = 2,
        Manual = 3
    }

    public class ServiceController : IDisposable
    {
        private readonly string _name;

        public ServiceController(string name)
        {
            _name = name;
        }

        public ServiceControllerStatus Status => (ServiceControllerStatus)(int)ServiceRegistry.Read(_name, "State", 1);

        public void Start() => Change("start", ServiceControllerStatus.Running, ServiceControllerStatus.Stopped);

        public void Stop() => Change("stop", ServiceControllerStatus.Stopped, ServiceControllerStatus.Running, ServiceControllerStatus.Paused);

        public void Pause() => Change("pause", ServiceControllerStatus.Paused, ServiceControllerStatus.Running);

        public void Continue() => Change("continue", ServiceControllerStatus.Running, ServiceControllerStatus.Paused);

        /// <summary>
        /// The stand-in holds no handle of the service, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Status is read from the registry each time, so there is nothing to refresh.
        /// </summary>
        public void Refresh()
        {
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= end)
                    throw new TimeoutException($"Service {_name} did not reach {desiredStatus} in {timeout}");
                Thread.Sleep(50);
            }
        }

        private void Change(string command, ServiceControllerStatus target, params ServiceControllerStatus[] allowedFrom)
        {
            ServiceControllerStatus current = Status;
            if (Array.IndexOf(allowedFrom, current) < 0)
                throw new InvalidOperationException($"Cannot {command} service {_name} on computer '.': it is {current}.");
            ServiceRegistry.Write(_name, "State", (int)target);
        }
    }
}
