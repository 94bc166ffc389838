/*
 * Tests how AgentRegisterService validates a copy's in and out folders and how it saves them. The
 * first test walks CheckFolders through its rules in the order they are reported. It creates
 * directories one at a time, so each later rule becomes the first failure. The second test
 * installs an agent, makes two copies with Duplicator and saves folders on the first copy. It then
 * shows that the second copy is refused when any of its folders matches one of the first copy's.
 * It also shows that a config file which no longer parses makes saving fail.
 */
using System.IO;
using System.Threading.Tasks;
using AgentManager.BLL.Services;
using AgentManager.BLL.Tools;
using Xunit;

namespace AgentManager.Tests
{
    /// <summary>
    /// The in/out folders of a copy: their rules, the clash with sibling copies, saving them.
    /// </summary>
    public class FoldersTests : TestEnvironment
    {
        [Fact]
        public void CheckFoldersAppliesItsRulesInTheirOrder()
        {
            string folder = NewFolder();
            string a = Path.Combine(folder, "a"), b = Path.Combine(folder, "b"), c = Path.Combine(folder, "c");
            // Both standard output folders are passed as null and c is always the second output,
            // so each call varies only the client input, the standard input and the first output.
            string Check(string inClient, string inStandard, string out1) => AgentRegisterService.CheckFolders(inClient, inStandard, out1, null, c, null).Message;

            Assert.Contains("(some folder are empty!)", Check("", "", b));
            // With a given as client input, standard input and output, the client/standard rule is
            // reported before the input/output rule.
            Assert.Contains("(client folder must be different from service/standard folder)", Check(a, a, a));
            Assert.Contains("(input folder must be different from output folder)", Check(a, null, a));
            Assert.Contains("(folderIn not exists)", Check(a, null, b));
            // Each directory created moves the first failure one rule on: once a exists,
            // folderOut1 is reported, and once b exists, folderOut2 is reported.
            Directory.CreateDirectory(a);
            Assert.Contains("(folderOut1 not exists)", Check(a, null, b));
            Directory.CreateDirectory(b);
            Assert.Contains("(folderOut2 not exists)", Check(a, null, b));
            Directory.CreateDirectory(c);
            // Empty standard folders are accepted once the client folders are set and all three
            // client folders exist.
            Assert.True(AgentRegisterService.CheckFolders(a, "", b, "", c, "").IsSuccess);
        }

        [Fact]
        public async Task FoldersAreSavedInOrderUnlessASiblingCopyUsesThem()
        {
            string root = InstallAgent(NewFolder());
            string copy1 = Duplicator.NewAgent(root).PathInstallation;
            string copy2 = Duplicator.NewAgent(root).PathInstallation;
            var service = new AgentRegisterService();

            Assert.True(await service.SaveInOutFolders(copy1, "in1", "std-in", "out1", "std-out1", "out2", "std-out2"));
            service.GetClientFolders(copy1, out string folderIn, out string folderOut1, out string folderOut2);
            Assert.Equal(("in1", "out1", "out2"), (folderIn, folderOut1, folderOut2));

            Assert.True(service.CompareFoldersWithOtherInstallations(copy2, "in2", "out3", "out4"));
            // A clash is found across roles: in1, given as copy2's second output, matches copy1's
            // input folder.
            Assert.False(service.CompareFoldersWithOtherInstallations(copy2, "in2", "out3", "in1"));
            // out1, given as copy2's input, matches copy1's first output, so the save returns
            // false and copy2's folderIn stays empty. The older-than override of 7 days is still
            // written to copy2's configuration.
            Assert.False(await service.SaveInOutFolders(copy2, "out1", "", "out3", "", "out4", "", true, 7));
            service.GetClientFolders(copy2, out folderIn, out _, out _);
            Assert.Equal("", folderIn);
            Assert.Equal(7, ConfigurationInfoManager.GetNodeConfigurationFile(copy2).DeleteOldFilesAction_Override_OlderThan_InDays);

            // Replacing copy1's Agent.exe.config with text that is not a settings file makes the
            // same save that succeeded above return false.
            File.WriteAllText(Path.Combine(copy1, "Agent.exe.config"), "not a settings file");
            Assert.False(await service.SaveInOutFolders(copy1, "in1", "std-in", "out1", "std-out1", "out2", "std-out2"));
        }
    }
}
