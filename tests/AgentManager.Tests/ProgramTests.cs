/*
 * Runs AgentRegisterTool.exe as a separate process, using a settings.json written into a fresh
 * folder. Each test checks the exit code, the console output and what the run leaves on disk. In
 * one test the run gets as far as the licence check, is refused, and the new copy is rolled back.
 * In the other, incomplete settings make the tool report every error before any copy is made.
 */
using System.IO;
using Xunit;

namespace AgentManager.Tests
{
    /// <summary>
    /// AgentRegisterTool.exe run as a process, as a user starts it.
    /// </summary>
    public class ProgramTests : TestEnvironment
    {
        private static int RunProgram(string folder, string settings, out string output)
        {
            string file = Path.Combine(folder, "settings.json");
            // Every FOLDER in the settings text is replaced by the test's folder, so the in and
            // out paths land inside it.
            File.WriteAllText(file, settings.Replace("FOLDER", folder));
            return Run("AgentRegisterTool.exe", $"\"{file}\"", out output, folder);
        }

        [Fact]
        public void NewCopyIsRefusedAtTheLicenceCheckAndRolledBack()
        {
            string folder = NewFolder();
            InstallAgent(folder);

            int exitCode = RunProgram(folder, @"{ ""NodeLicense"": ""LIC-0001"", ""FolderIn"": ""FOLDER/in"", ""FolderOut1"": ""FOLDER/out1"",
                ""FolderOut2"": ""FOLDER/out2"", ""ServiceStartupType"": ""Automatic"", ""AccountName"": ""svc-dicom"", ""Password"": ""s3cret"" }", out string output);

            Assert.Equal(255, exitCode);
            Assert.Contains("DATUM Agent01\\Agent.exe", output);
            Assert.Contains("SaveInOutFolders", output);
            Assert.Contains("Response GetAccessToken Request: ok", output);
            Assert.Contains("NodeLicense already ASSIGNED!", output);
            Assert.Contains("Rollback installazione nodo", output);
            // The in folder created for the run remains after the rollback, while the DATUM
            // Agent01 copy is removed.
            Assert.True(Directory.Exists(Path.Combine(folder, "in")));
            Assert.False(Directory.Exists(Path.Combine(folder, "DATUM Agent01")));
        }

        [Fact]
        public void EverySettingsErrorIsReportedBeforeAnythingIsCloned()
        {
            string folder = NewFolder();
            InstallAgent(folder);

            // FolderOut1 and FolderOut2 are given, so only NodeLicense, FolderIn and the
            // ServiceStartupType of 42 are reported as invalid.
            int exitCode = RunProgram(folder, @"{ ""FolderOut1"": ""FOLDER/out1"", ""FolderOut2"": ""FOLDER/out2"", ""ServiceStartupType"": ""42"" }", out string output);

            Assert.Equal(255, exitCode);
            Assert.Contains("NodeLicense non indicata", output);
            Assert.Contains("FolderIn non indicata", output);
            Assert.Contains("ServiceStartupType non indicato o non valido", output);
            Assert.DoesNotContain("FolderOut1 non indicata", output);
            Assert.False(Directory.Exists(Path.Combine(folder, "DATUM Agent01")));
            Assert.False(Directory.Exists(Path.Combine(folder, "out1")));
        }
    }
}
