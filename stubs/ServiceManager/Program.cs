// Stand-in of Windows' sc.exe: the commands in the forms WindowsServiceManager sends them, on the
// services kept by ServiceRegistry. Exit code 0 when done, else a Windows error code (which a
// Linux exit status keeps to 8 bits).
using System;
using System.Collections.Generic;

namespace ServiceManager
{
    internal static class Program
    {
        private const int ErrorInvalidParameter = 87;
        private const int ErrorServiceDoesNotExist = 1060;
        private const int ErrorServiceExists = 1073;

        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: sc create|description|config|delete|getdisplayname|qdescription NAME [option= value]...");
                return ErrorInvalidParameter;
            }

            // sc.exe can take a \\server name before the command; this stub always reads the first
            // argument as the command.
            string command = args[0].ToLowerInvariant();
            string name = args[1];
            if (command != "create" && !ServiceRegistry.Exists(name))
                return Fail(command, ErrorServiceDoesNotExist);

            var options = ReadOptions(args);
            switch (command)
            {
                case "create":
                    if (ServiceRegistry.Exists(name))
                        return Fail(command, ErrorServiceExists);
                    if (!options.TryGetValue("binpath=", out string binPath))
                        return Fail(command, ErrorInvalidParameter);
                    options.TryGetValue("displayname=", out string displayName);
                    options.TryGetValue("obj=", out string account);
                    ServiceRegistry.Create(name, binPath, displayName ?? name, account ?? "LocalSystem");
                    break;
                case "description":
                    ServiceRegistry.Write(name, "Description", args.Length > 2 ? args[2] : string.Empty);
                    break;
                case "config":
                    options.TryGetValue("start=", out string start);
                    // Only auto and demand are taken here, and anything else fails with 87; sc.exe
                    // also accepts disabled, boot, system and delayed-auto.
                    if (start == "auto")
                        ServiceRegistry.Write(name, "Start", 2);
                    else if (start == "demand")
                        ServiceRegistry.Write(name, "Start", 3);
                    else
                        return Fail(command, ErrorInvalidParameter);
                    break;
                case "delete":
                    // The key is removed at once here, whereas sc.exe only marks a service for
                    // deletion until its open handles are closed.
                    ServiceRegistry.Delete(name);
                    break;
                case "getdisplayname":
                    Console.WriteLine("[SC] GetServiceDisplayName SUCCESS");
                    Console.WriteLine($"Name = {ServiceRegistry.Read(name, "DisplayName", name)}");
                    return 0;
                case "qdescription":
                    Console.WriteLine("[SC] QueryServiceConfig2 SUCCESS");
                    Console.WriteLine($"SERVICE_NAME: {name}");
                    Console.WriteLine($"DESCRIPTION:  {ServiceRegistry.Read(name, "Description", string.Empty)}");
                    return 0;
                default:
                    return Fail(command, ErrorInvalidParameter);
            }

            Console.WriteLine($"[SC] {command} SUCCESS");
            return 0;
        }

        /// <summary>
        /// Options come as pairs, "name=" then its value; names are matched ignoring case.
        /// </summary>
        private static Dictionary<string, string> ReadOptions(string[] args)
        {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 2; i + 1 < args.Length; i++)
            {
                if (args[i].EndsWith("="))
                    options[args[i]] = args[++i];
            }
            return options;
        }

        private static int Fail(string command, int errorCode)
        {
            Console.WriteLine($"[SC] {command} FAILED {errorCode}");
            return errorCode;
        }
    }
}
