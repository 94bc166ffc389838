// Stand-in of the installed Dicom Agent, the program that the register tool clones. It serves
// nothing; "Agent.exe install FOLDER" is its install step: it lays itself out, with its settings
// files, as the root installation FOLDER/DATUM Agent and names that Agent.exe in the registry
// where PackageLoader looks for it.
using System;
using System.IO;
using Microsoft.Win32;

namespace DicomAgent
{
    internal static class Program
    {
        private static readonly string[] Files = { "Agent.exe", "Agent.exe.config", "service.config", "remoting.config", "NodeInfoRegistration.json" };

        private static int Main(string[] args)
        {
            if (args.Length != 2 || args[0] != "install")
            {
                Console.WriteLine("Dicom Agent stand-in: nothing to serve. To install it: Agent.exe install FOLDER");
                return 0;
            }

            string root = Path.Combine(Path.GetFullPath(args[1]), "DATUM Agent");
            Directory.CreateDirectory(root);
            foreach (string file in Files)
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(root, file), true);

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Velderen\\Products\\Dicom Agent\\Configuration"))
                key.SetValue("AgentExecutable", Path.Combine(root, "Agent.exe"));

            Console.WriteLine($"Dicom Agent stand-in installed in {root}");
            return 0;
        }
    }
}
