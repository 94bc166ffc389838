/*
 * Finds the agent's installation folder by reading the local-machine registry. It opens the
 * products root under the plain SOFTWARE path and falls back to the Wow6432Node path. It then
 * looks for the agent's subkey by case-insensitive name and scans the string values of its
 * Configuration subkey for paths to existing files. The folder containing such a file is returned,
 * and an empty string means none was found.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;

namespace AgentManager.BLL.Tools
{
    public static class PackageLoader
    {
        private static readonly string _keyName32bit    = "SOFTWARE\\Velderen\\Products";
        private static readonly string _keyName64bit    = "SOFTWARE\\Wow6432Node\\Velderen\\Products";

        private static readonly string _agentProductName = "Dicom Agent";

        public static string LoadAgentFolderInstallation()
        {
            var result = string.Empty;

            Debug.WriteLine("Loading packages...");
            // Opened read-only; the Wow6432Node path is tried only when this key is absent, so a
            // present first key without the product ends the search there.
            RegistryKey regHKLM = Registry.LocalMachine.OpenSubKey(_keyName32bit, false);
            if (regHKLM == null)
            {
                regHKLM = Registry.LocalMachine.OpenSubKey(_keyName64bit, false);
            }

            if (regHKLM == null)
            {
                Debug.WriteLine($"Registry keys {_keyName32bit} or {_keyName64bit} not found!");
            }
            else
            {
                foreach (var productName in regHKLM.GetSubKeyNames())
                {
                    if (string.Equals(productName, _agentProductName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        // Only the first subkey whose name matches, ignoring case as registry key
                        // names do, is examined, because of the break after the loop.
                        RegistryKey regProduct = regHKLM.OpenSubKey($"{productName}\\Configuration", false);
                        if (regProduct == null)
                            continue;

                        foreach (var value in regProduct.GetValueNames())
                        {
                            RegistryValueKind kind = regProduct.GetValueKind(value);
                            // Only REG_SZ and REG_EXPAND_SZ values are considered; GetValue
                            // expands environment variables in expandable strings by default, so a
                            // path such as %ProgramFiles%\... resolves before the existence check.
                            if (kind == RegistryValueKind.ExpandString || kind == RegistryValueKind.String)
                            {
                                string path = regProduct.GetValue(value) as string;
                                if (string.IsNullOrEmpty(path)) continue;

                                FileInfo fileInfo = new FileInfo(path);
                                // Every value naming an existing file overwrites result, so when
                                // several qualify the last one enumerated wins. Values naming
                                // folders are skipped because FileInfo.Exists is false for
                                // directories.
                                if (fileInfo.Exists)
                                    result = fileInfo.DirectoryName;
                            }
                        }
                        regProduct.Close();
                        break;
                    }
                }
                regHKLM.Close();
            }

            return result;
        }
    }
}
