/*
 * Each test installs a fresh root in a new folder, then drives Duplicator,
 * ConfigurationInfoManager and AgentRegisterService directly and checks the files on disk. Copies
 * are named after the root folder plus a two-digit number, and the root is index 0.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AgentManager.BLL.Models;
using AgentManager.BLL.Services;
using AgentManager.BLL.Tools;
using Xunit;

namespace AgentManager.Tests
{
    /// <summary>
    /// Listing, cloning and updating the copies of a root installation.
    /// </summary>
    public class AgentCopiesTests : TestEnvironment
    {
        [Fact]
        public void ListMarksTheRootAndNumbersEachCopy()
        {
            string root = InstallAgent(NewFolder());
            Duplicator.NewAgent(root);
            Duplicator.NewAgent(root);

            var agents = new AgentRegisterService().RefreshListAgents(root).OrderBy(a => a.Index).ToList();

            Assert.Equal(new[] { "DATUM Agent", "DATUM Agent01", "DATUM Agent02" }, agents.Select(a => a.Header));
            Assert.Equal(new[] { true, false, false }, agents.Select(a => a.IsRoot));
            Assert.Equal(new[] { 0, 1, 2 }, agents.Select(a => a.Index));
            // Every copy reports the same version as the root, 5.1.0.0.
            Assert.All(agents, a => Assert.Equal("5.1.0.0", a.Version));
        }

        [Fact]
        public void CloneTakesTheNextFreeNumberAndEmptiesTheNodeSettings()
        {
            string root = InstallAgent(NewFolder());
            // A dated log file in the root, which the clone must leave behind.
            File.WriteAllText(Path.Combine(root, "Dicom.Client.20240101.log"), "log");
            // The root gets non-empty node settings and web server port 9000, so the asserts below
            // show that the clone resets them instead of copying them.
            ConfigurationInfoManager.UpdateNodeConfigurationFile(root, new NodeConfigurationFileModel { DirectoryWS = "http://d", NodeName = "root", DicomServer = "s", DicomEndPoint = "s:104" });
            ConfigurationInfoManager.UpdateNodeServiceFile(root, new NodeServiceFileModel { Port = 9000 });
            Duplicator.NewAgent(root);
            // The folder name is root plus "2", with no leading zero. Yet the next clone skips 2
            // and takes 03, so a folder whose suffix reads as that number blocks it, even without
            // agent files.
            Directory.CreateDirectory(root + "2");

            AgentInfo copy = Duplicator.NewAgent(root);

            Assert.Equal(("DATUM Agent03", 3), (copy.Header, copy.Index));
            Assert.True(File.Exists(Path.Combine(copy.PathInstallation, "Agent.exe")));
            Assert.False(File.Exists(Path.Combine(copy.PathInstallation, "Dicom.Client.20240101.log")));
            var registration = NodeInfoRegistrationManager.LoadNodeInfoRegistration(copy.PathInstallation);
            Assert.Null(registration.PartitaIva);
            Assert.Equal(("", ""), (registration.NodeGuid, registration.NodeName));
            Assert.Equal(1974, ConfigurationInfoManager.GetNodeRemotingFile(copy.PathInstallation).Port);
            // GetNodeServiceFile takes the full file path, while the other readers take the
            // installation folder.
            Assert.Equal(0, ConfigurationInfoManager.GetNodeServiceFile(Path.Combine(copy.PathInstallation, ConfigurationInfoManager.SERVICE_CONFIG_FILE)).Port);
            var node = ConfigurationInfoManager.GetNodeConfigurationFile(copy.PathInstallation);
            Assert.Equal(new[] { "", "", "", "" }, new[] { node.DirectoryWS, node.NodeName, node.DicomServer, node.DicomEndPoint });
        }

        [Fact]
        public async Task UpdateKeepsTheSettingsFilesAndRefreshesTheOthers()
        {
            string folder = NewFolder();
            string root = InstallAgent(folder);
            string copy = Duplicator.NewAgent(root).PathInstallation;
            // The copy's own contents of these four files must survive the update, even though
            // each is overwritten with "root" in the root.
            string[] settingsFiles = { "Agent.exe.config", "service.config", "remoting.config", "NodeInfoRegistration.json" };
            var before = settingsFiles.Select(f => File.ReadAllText(Path.Combine(copy, f))).ToList();
            foreach (string file in settingsFiles)
                File.WriteAllText(Path.Combine(root, file), "root");
            // Any other root file, here Dicom.dll, must reach the copy with its new content.
            File.WriteAllText(Path.Combine(root, "Dicom.dll"), "new version");
            var service = new AgentRegisterService();

            await service.UpdateAgent(root, copy, Guid.NewGuid().ToString(), "5.1.0.0");

            Assert.Equal(before, settingsFiles.Select(f => File.ReadAllText(Path.Combine(copy, f))));
            Assert.Equal("new version", File.ReadAllText(Path.Combine(copy, "Dicom.dll")));
            Assert.Contains("Send Refresh Groups Request", Log);
            // A root folder that does not exist makes UpdateAgent throw a plain Exception;
            // ThrowsAsync requires that exact type, not a subclass.
            await Assert.ThrowsAsync<Exception>(() => service.UpdateAgent(Path.Combine(folder, "missing"), copy, "", "5.1.0.0"));
        }
    }
}
