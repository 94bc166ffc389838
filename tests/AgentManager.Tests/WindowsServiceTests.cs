/*
 * Registers a Windows service for a copy folder, takes it through start, pause, continue and stop
 * with WindowsServiceManager, and then unregisters it. A ChangeStatusAgentMessage handler records
 * the index and status that StartService sends. The tooltip text shows whether the service exists.
 */
using System.IO;
using System.ServiceProcess;
using System.Threading.Tasks;
using AgentManager.BLL.EventAggregator;
using AgentManager.BLL.Services;
using AgentManager.BLL.Tools;
using AgentManager.BLL.ViewModels;
using Xunit;

namespace AgentManager.Tests
{
    public class WindowsServiceTests : TestEnvironment
    {
        [Fact]
        public async Task ServiceOfACopyIsRegisteredDrivenAndRemoved()
        {
            var service = new AgentRegisterService();
            string copy = Path.Combine(NewFolder(), "DATUM Agent01");
            int? statusIndex = null;
            StatusAgent? status = null;
            EventAggregator.GetInstance().RegisterHandler<ChangeStatusAgentMessage>(m => (statusIndex, status) = (m.Index, (StatusAgent)m.Status));

            Assert.Equal("windows service not registered", await service.GetTooltipForSingleAgent(copy));
            // Once the service is registered, the copy's tooltip is built from "NodeAgent" and
            // "Copy 01", as passed here, joined by a newline.
            Assert.True(await service.RegisterService("DATUMAgent01", "NodeAgent", "Copy 01", Path.Combine(copy, "Agent.exe"), "Automatic", 1, "", ""));
            Assert.Equal(ServiceStartMode.Automatic, WindowsServiceManager.CheckStartTypeService("DATUMAgent01"));
            // Asking three times gives the same tooltip each time.
            for (int i = 0; i < 3; i++)
                Assert.Equal("NodeAgent\nCopy 01", await service.GetTooltipForSingleAgent(copy));

            await service.StartService("DATUMAgent01", 1);
            Assert.Equal(ServiceControllerStatus.Running, WindowsServiceManager.CheckService("DATUMAgent01"));
            Assert.Equal((1, StatusAgent.Running), (statusIndex, status));
            Assert.True(WindowsServiceManager.PauseService("DATUMAgent01"));
            Assert.Equal(ServiceControllerStatus.Paused, WindowsServiceManager.CheckService("DATUMAgent01"));
            Assert.True(WindowsServiceManager.ContinueService("DATUMAgent01"));
            Assert.True(WindowsServiceManager.StopService("DATUMAgent01"));
            Assert.Equal(ServiceControllerStatus.Stopped, WindowsServiceManager.CheckService("DATUMAgent01"));

            Assert.True(await WindowsServiceManager.UnRegisterService("DATUMAgent01"));
            Assert.Null(WindowsServiceManager.CheckService("DATUMAgent01"));
            // Starting a service that is no longer registered sends the status NotCompleted
            // instead of Running.
            await service.StartService("DATUMAgent01", 1);
            Assert.Equal(StatusAgent.NotCompleted, status);
            Assert.Equal("windows service not registered", await service.GetTooltipForSingleAgent(copy));
        }
    }
}
