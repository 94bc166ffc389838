/*
 * Drives AgentRegisterService through the registration of a copy. It covers the state text derived
 * from the saved folders and node GUID, and a licence refusal that must leave the copy's files
 * unchanged. It also covers the directory requests that register, check and refresh a node. Answer
 * overrides one server path for the length of a using block, so the directory can be made to
 * return Guid.Empty and show that such an answer counts as failure. CheckNodeLicense is tested for
 * trimming and for rejecting inner whitespace.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AgentManager.BLL.Services;
using AgentManager.BLL.Tools;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AgentManager.Tests
{
    /// <summary>
    /// A copy's registration: its state on disk, and the requests to the token, licence and
    /// directory servers (the stand-in server).
    /// </summary>
    public class RegistrationTests : TestEnvironment
    {
        private readonly AgentRegisterService service = new AgentRegisterService();

        [Fact]
        public async Task RegistrationStateFollowsTheFoldersAndTheNodeGuid()
        {
            string folder = NewFolder();
            string copy = Duplicator.NewAgent(InstallAgent(folder)).PathInstallation;
            // State joins the automatic-registration flag with the info text, so one assertion
            // covers both.
            string State()
            {
                service.GetInfoRegistration(copy, out _, out _, out _, out bool automatic, out _, out string info);
                return automatic + " " + info;
            }

            // A fresh copy has no folders saved, so automatic registration is refused.
            Assert.Equal("False Folders not configured properly - Impossible start automatic registration", State());
            Assert.True(service.CreateFoldersIfNotExist(new[] { "in", "out1", "out2" }.Select(f => Path.Combine(folder, f)).ToList()));
            await service.SaveInOutFolders(copy, Path.Combine(folder, "in"), "", Path.Combine(folder, "out1"), "", Path.Combine(folder, "out2"), "");
            Assert.Equal("True You must register Agent - Click Apply to start automatic registration", State());
            // Saving a node GUID and name marks the copy as registered, turns automatic
            // registration off, and puts both values into the info text.
            NodeInfoRegistrationManager.SaveNodeGuidName(copy, "7d1f3c52-94a4-4a8e-9a43-4f0c8b1e2d6a", "node-1");
            Assert.Equal("False Agent Registered on Datum Server\r\nNodeName=node-1\r\nNodeGuid=7d1f3c52-94a4-4a8e-9a43-4f0c8b1e2d6a", State());
        }

        [Fact]
        public async Task RegistrationRefusedAtTheLicenceCheckLeavesTheCopyAsItWas()
        {
            string copy = Duplicator.NewAgent(InstallAgent(NewFolder())).PathInstallation;
            // Snapshots every top-level file of the copy, so the test can show that the refused
            // registration changes none of them.
            var files = Directory.GetFiles(copy).ToDictionary(f => f, File.ReadAllText);
            var (tokenOk, token) = await service.SendGetAccessTokenAsync();
            Assert.True(tokenOk);
            Assert.NotEmpty(token);

            // The refusal is seen through the log, which collects the messages sent through the
            // EventAggregator.
            var result = await service.StartRegistrationAsync(token, "5.1.0.0", copy, "LIC-0001", "01234567890");

            Assert.False(result.IsSuccess);
            Assert.Contains("LIC-0001 NodeLicense already ASSIGNED!", Log);
            Assert.All(files, f => Assert.Equal(f.Value, File.ReadAllText(f.Key)));
        }

        [Fact]
        public async Task DirectoryRegistersANodeAndThenKnowsIt()
        {
            var (registered, answer) = await service.SendRegistrationRequestAsync("LIC-0001", "01234567890", "pc", "5.1.0.0", "127.0.0.1", 1972);
            Assert.True(registered);
            // The NodeGuid from the register answer is the key for the check and refresh requests
            // below.
            string nodeGuid = (string)JObject.Parse(answer)["NodeGuid"];

            Assert.True((await service.SendCheckRegistrationRequestAsync(nodeGuid)).Item1);
            // A newly generated GUID is unknown to the directory, so the check reports false.
            Assert.False((await service.SendCheckRegistrationRequestAsync(Guid.NewGuid().ToString())).Item1);
            await service.SendRefreshGroupForAgentAsync(nodeGuid, "5.1.0.0");
            Assert.Contains("Response Refresh Groups Request: ok", Log);

            // While this listener answers the register path with Guid.Empty as NodeGuid, the
            // registration request is reported as failed.
            using (Answer("Directory_Rest/api/v3/agent/register", $"{{\"NodeGuid\": \"{Guid.Empty}\"}}"))
                Assert.False((await service.SendRegistrationRequestAsync("LIC-0001", "01234567890", "pc", "5.1.0.0", "127.0.0.1", 1972)).Item1);
            // A node check answered with an empty NodeId likewise counts as not registered.
            using (Answer($"Directory_Rest/api/v3/Agent/nodes/{nodeGuid}", $"{{\"NodeId\": \"{Guid.Empty}\"}}"))
                Assert.False((await service.SendCheckRegistrationRequestAsync(nodeGuid)).Item1);
        }

        [Fact]
        public void NodeLicenseMustBeOneWordAndIsTrimmed()
        {
            // checkedLicense starts as the input because CheckNodeLicense takes it by ref and
            // writes the trimmed licence back into it.
            bool Check(string license, out string checkedLicense)
            {
                checkedLicense = license;
                return service.CheckNodeLicense(license, ref checkedLicense);
            }

            // Blank input and licences with an inner space or tab are refused; only surrounding
            // whitespace is trimmed.
            Assert.False(Check(" \t ", out _));
            Assert.False(Check("LIC 0001", out _));
            Assert.False(Check("LIC\t0001", out _));
            Assert.True(Check("  LIC-0001 ", out string trimmed));
            Assert.Equal("LIC-0001", trimmed);
        }
    }
}
