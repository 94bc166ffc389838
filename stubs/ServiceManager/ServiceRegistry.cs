// Stand-in of Windows' service manager: each service lives where Windows keeps it, under
// HKLM\SYSTEM\CurrentControlSet\Services\NAME (under Mono, the registry of MONO_REGISTRY_PATH),
// so the sc.exe process and the program that uses ServiceController see the same services.
// State, the current status, is kept there by the stand-in only.
using System;
using Microsoft.Win32;

namespace ServiceManager
{
    internal static class ServiceRegistry
    {
        private const string ServicesKey = "SYSTEM\\CurrentControlSet\\Services\\";

        public static RegistryKey Open(string name, bool writable = false)
        {
            return string.IsNullOrEmpty(name) ? null : Registry.LocalMachine.OpenSubKey(ServicesKey + name, writable);
        }

        public static bool Exists(string name)
        {
            using (var key = Open(name))
                return key != null;
        }

        public static void Create(string name, string imagePath, string displayName, string account)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(ServicesKey + name))
            {
                key.SetValue("ImagePath", imagePath, RegistryValueKind.ExpandString);
                key.SetValue("DisplayName", displayName);
                key.SetValue("ObjectName", account);
                key.SetValue("Start", 3, RegistryValueKind.DWord);
                key.SetValue("State", 1, RegistryValueKind.DWord);
            }
        }

        public static void Delete(string name)
        {
            Registry.LocalMachine.DeleteSubKeyTree(ServicesKey + name);
        }

        /// <summary>
        /// Throws InvalidOperationException, as ServiceController does on Windows, when the service
        /// does not exist.
        /// </summary>
        public static object Read(string name, string valueName, object defaultValue)
        {
            using (var key = Open(name))
            {
                if (key == null)
                    throw new InvalidOperationException($"Service {name} was not found on computer '.'.");
                return key.GetValue(valueName, defaultValue);
            }
        }

        public static void Write(string name, string valueName, object value)
        {
            using (var key = Open(name, true))
            {
                if (key == null)
                    throw new InvalidOperationException($"Service {name} was not found on computer '.'.");
                key.SetValue(valueName, value, value is int ? RegistryValueKind.DWord : RegistryValueKind.String);
            }
        }
    }
}
