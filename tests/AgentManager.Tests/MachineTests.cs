/*
 * Checks what the library reads from the machine and from an installed agent. PackageLoader finds
 * the install folder through the registry. ConfigurationInfoManager writes the service, remoting
 * and node settings files and reads them back. The service password is stored encrypted, and
 * AgentRegisterService reports the machine name and an IPv4 address. Each test installs into a
 * fresh folder, so every file read back is one written during that test.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using AgentManager.BLL.Models;
using AgentManager.BLL.Services;
using AgentManager.BLL.Tools;
using Microsoft.Win32;
using Xunit;

namespace AgentManager.Tests
{
    /// <summary>
    /// What the library reads off the machine: the installation, its settings files, the name and
    /// address.
    /// </summary>
    public class MachineTests : TestEnvironment
    {
        [Fact]
        public void InstallationIsFoundThroughTheRegistry()
        {
            string root = InstallAgent(NewFolder());
            Assert.Equal(root, PackageLoader.LoadAgentFolderInstallation());

            // After the agent's registry key is deleted, the lookup returns an empty string.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Velderen\\Products\\Dicom Agent");
            Assert.Equal("", PackageLoader.LoadAgentFolderInstallation());
        }

        [Fact]
        public void SettingsFilesAreReadBackAsWritten()
        {
            string root = InstallAgent(NewFolder());

            // An empty password leaves the service file marked as not encrypted. With a non-empty
            // password, the next test sees the flag set to true.
            Assert.True(ConfigurationInfoManager.UpdateNodeServiceFileUsernameAndPassword(root, "svc-user", ""));
            ConfigurationInfoManager.UpdateNodeServiceFile(root, new NodeServiceFileModel { Port = 8181 });
            ConfigurationInfoManager.UpdateNodeRemotingFile(root, new NodeRemotingFileModel { Port = 1990 });
            ConfigurationInfoManager.UpdateNodeConfigurationFile(root, new NodeConfigurationFileModel { DirectoryWS = "http://d", NodeName = "n", DicomServer = "s", DicomEndPoint = "s:104" });
            // Passing true with 15 turns the older-than override on, and the value is read back as
            // DeleteOldFilesAction_Override_OlderThan_InDays = 15.
            ConfigurationInfoManager.UpdateNodeConfigurationFile_OverrideOlderThan(root, true, 15);

            string serviceFile = Path.Combine(root, ConfigurationInfoManager.SERVICE_CONFIG_FILE);
            Assert.Contains("<IsPasswordEncrypted>false</IsPasswordEncrypted>", File.ReadAllText(serviceFile));
            var service = ConfigurationInfoManager.GetNodeServiceFile(serviceFile);
            Assert.Equal((8181, "svc-user", ""), (service.Port, service.AccountName, service.Password));
            Assert.Equal(1990, ConfigurationInfoManager.GetNodeRemotingFile(root).Port);
            var node = ConfigurationInfoManager.GetNodeConfigurationFile(root);
            Assert.Equal(("http://d", "n", "s", "s:104", 15), (node.DirectoryWS, node.NodeName, node.DicomServer, node.DicomEndPoint, node.DeleteOldFilesAction_Override_OlderThan_InDays));

            ConfigurationInfoManager.UpdateNodeConfigurationFile_OverrideOlderThan(root, false, 15);
            // Turning the override off makes the reader report int.MinValue, even though 15 is
            // still passed in.
            Assert.Equal(int.MinValue, ConfigurationInfoManager.GetNodeConfigurationFile(root).DeleteOldFilesAction_Override_OlderThan_InDays);

            string empty = NewFolder();
            // A new empty folder has no settings files, and both update methods report this by
            // returning false.
            Assert.False(ConfigurationInfoManager.UpdateNodeConfigurationFile(empty, new NodeConfigurationFileModel()));
            Assert.False(ConfigurationInfoManager.UpdateNodeServiceFile(empty, new NodeServiceFileModel()));
        }

        [Fact]
        public void ServiceAccountPasswordIsStoredEncryptedAndReadBack()
        {
            string copy = new AgentRegisterService().NewAgentDuplicator(InstallAgent(NewFolder())).PathInstallation;
            string serviceFile = Path.Combine(copy, ConfigurationInfoManager.SERVICE_CONFIG_FILE);

            Assert.True(ConfigurationInfoManager.UpdateNodeServiceFileUsernameAndPassword(copy, "svc-dicom", "s3cret"));

            string text = File.ReadAllText(serviceFile);
            Assert.DoesNotContain("s3cret", text);
            Assert.Contains("<IsPasswordEncrypted>true</IsPasswordEncrypted>", text);
            // The stored password must not contain the plain text and must consist of exactly
            // three colon-separated parts, each a non-empty Base64 string.
            string[] parts = Regex.Match(text, "<Password>(.*)</Password>").Groups[1].Value.Split(':');
            Assert.Equal(3, parts.Length);
            Assert.All(parts, part => Assert.NotEmpty(Convert.FromBase64String(part)));
            var service = ConfigurationInfoManager.GetNodeServiceFile(serviceFile);
            Assert.Equal(("svc-dicom", "s3cret"), (service.AccountName, service.Password));

            // Swapping the first character of the third part between 'A' and 'B' keeps the part
            // valid Base64 but changes its bytes. Decryption then throws a plain Exception with
            // the message "Unable to decrypt password".
            parts[2] = (parts[2][0] == 'A' ? "B" : "A") + parts[2].Substring(1);
            var error = Assert.Throws<Exception>(() => PasswordManager.Decrypt(string.Join(":", parts)));
            Assert.Equal("Unable to decrypt password", error.Message);
        }

        [Fact]
        public void MachineNameAndAddressAreFound()
        {
            string pcName = "", internalIp = "", serialNumber = "";
            // GetInfoMachine takes its three values by ref, but the assertions read only the
            // returned InfoMachine.
            InfoMachine info = new AgentRegisterService().GetInfoMachine(ref pcName, ref internalIp, ref serialNumber);

            Assert.Equal(Environment.MachineName, info.PcName);
            Assert.True(IPAddress.TryParse(info.InternalIp, out IPAddress address));
            Assert.NotEqual("0.0.0.0", info.InternalIp);
            Assert.Equal(AddressFamily.InterNetwork, address.AddressFamily);
        }
    }
}
