using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using AgentManager.BLL.EventAggregator;
using Platform;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AgentManager.Tests
{
    /// <summary>
    /// What every test needs, made once: a registry of their own (MONO_REGISTRY_PATH, which the
    /// processes they start inherit), the stand-in server on the port that App.config names, and
    /// a log of what the library reports. Each test lays the stand-in agent out in a new folder.
    /// </summary>
    public abstract class TestEnvironment
    {
        protected static readonly string Temp = Path.Combine(Path.GetTempPath(), "AgentManager.Tests." + Process.GetCurrentProcess().Id);
        protected static readonly string BuildFolder = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly List<string> log = new List<string>();

        static TestEnvironment()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Temp, "registry"));
            new PlatformServer(5180).Start();
            EventAggregator.GetInstance().RegisterHandler<AddLogMessage>(m => { lock (log) log.Add(m.Message); });
        }

        protected TestEnvironment()
        {
            lock (log) log.Clear();
        }

        /// <summary>
        /// What the library reported through the EventAggregator during this test.
        /// </summary>
        protected static string Log
        {
            get { lock (log) return string.Join("\n", log); }
        }

        protected static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Temp, Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// Installs the stand-in agent through its install step; returns its root folder.
        /// </summary>
        protected static string InstallAgent(string folder)
        {
            Assert.Equal(0, Run("Agent.exe", $"install \"{folder}\"", out _));
            return Path.Combine(folder, "DATUM Agent");
        }

        /// <summary>
        /// A server of the test's own on one path of the stand-in server's port: while it is open,
        /// every request to that path gets the given JSON.
        /// </summary>
        protected static HttpListener Answer(string path, string json)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:5180/{path}/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    byte[] bytes = Encoding.UTF8.GetBytes(json);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
            return listener;
        }

        protected static int Run(string program, string arguments, out string output, string workingDirectory = null)
        {
            var info = new ProcessStartInfo(Path.Combine(BuildFolder, program), arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                WorkingDirectory = workingDirectory ?? BuildFolder
            };
            using (Process process = Process.Start(info))
            {
                process.StandardInput.Close();
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
