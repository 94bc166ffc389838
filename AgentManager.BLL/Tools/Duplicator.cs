/*
 * Creates a new numbered copy of a root installation next to it and refreshes existing copies from
 * the root. NewAgent checks that the root folder holds Agent.exe. CopyRootAgent then picks the
 * lowest free index, copies the tree with CopyDir.CopyAll, rewrites the copy's three settings
 * files through ConfigurationInfoManager and calls NodeInfoRegistrationManager.SaveNodeGuidName
 * with empty strings. UpdateAgent only forwards to CopyDir.UpdateAll.
 */
using System;
using System.IO;
using Serilog;
using AgentManager.BLL.EventAggregator;
using AgentManager.BLL.Models;


namespace AgentManager.BLL.Tools
{
    public class Duplicator
    {

        public static AgentInfo NewAgent(string pathRootAgent)
        {
            //Controllo se esiste la root
            var isRoot = IsExistRootAgent(pathRootAgent);
            if (!isRoot)
            {
                // Throws a plain Exception when the folder or its Agent.exe is missing, before
                // anything is copied.
                throw new Exception("Root Agent is Not present");
            }
            
            return CopyRootAgent(pathRootAgent);

        }

        /// <summary>
        /// Serve per controllare se la root esiste
        /// </summary>
        /// <returns></returns>
        public static bool IsExistRootAgent(string pathRootAgent)
        {
            bool retValue = false;
            if (Directory.Exists(pathRootAgent))
                if (File.Exists(Path.Combine(pathRootAgent, "Agent.exe")))
                    retValue = true;

            return retValue;
        }

        private static AgentInfo CopyRootAgent(string pathRootAgent)
        {
            DirectoryInfo dirSource = new DirectoryInfo(pathRootAgent);

            var currentAgentName = dirSource.Name;
            var pathCurrentAgent = dirSource.Parent;

            // Only sibling folders whose names start with the root folder's name are checked for
            // an existing copy.
            string dirSourceName = $"{currentAgentName}*";

            //Ottengo le cartelle con il nome pari alla cartella root + *
            DirectoryInfo[] dirs = pathCurrentAgent.GetDirectories(dirSourceName);

            int i = 0;
            bool isFree = false;
            // Finds the lowest index from 1 that is free in both the padded and the unpadded form,
            // comparing full paths case-sensitively. Example: with a root folder Agent and
            // siblings Agent01 and Agent2, index 1 is taken by Agent01 and index 2 by Agent2, so i
            // becomes 3.
            while (!isFree)
            {
                i++;
                bool found = false;
                foreach (var item in dirs)
                {
                    if (item.FullName == $"{pathRootAgent}{GetAgentNumeration(i)}" ||
                        item.FullName == $"{pathRootAgent}{i}")
                    {
                        found = true;
                        break;
                    }
                }
                if(!found)
                    isFree = true;

            }


            // The new folder always uses the padded form, such as Agent03, though an existing copy
            // in either form blocks its index.
            var dirTargetS = $"{pathRootAgent}{GetAgentNumeration(i)}";

            DirectoryInfo dirT = new DirectoryInfo(dirTargetS);

            CopyDir.CopyAll(dirSource, dirT);

            //Salvo la porta del remoting
            var port = 1971 + i;

            //Aggiorna le configurazioni
            ConfigurationInfoManager.UpdateNodeConfigurationFile(dirTargetS, new NodeConfigurationFileModel());
            // Fresh models are written over the settings copied from the root, replacing the
            // root's values with whatever these new models hold.
            ConfigurationInfoManager.UpdateNodeServiceFile(dirTargetS, new NodeServiceFileModel());
            // The remoting port is 1971 plus the index, so copy 3 gets 1974. The results of these
            // updates are not checked, and UpdateNodeRemotingFile reports failure only in the log.
            ConfigurationInfoManager.UpdateNodeRemotingFile(dirTargetS, new NodeRemotingFileModel() { Port = port });
            NodeInfoRegistrationManager.SaveNodeGuidName(dirTargetS, "", "");

            // Header is the new folder's name, such as Agent03, and Index is the chosen i.
            return new AgentInfo() { 
                Header = Path.GetFileName(dirTargetS),
                PathInstallation = dirTargetS,
                Index = i
            };

        }

        /// <summary>
        /// Pads to at least two digits: 3 gives "03", 12 stays "12", and 123 stays "123".
        /// </summary>
        private static string GetAgentNumeration(int index)
        {
            return index.ToString().PadLeft(2, '0');
        }

        public static void UpdateAgent(string pathRootAgent, string pathAgent)
        {
            UpdateFromRootAgent(pathRootAgent, pathAgent);
        }

        /// <summary>
        /// Copies the root's top-level files over the copy, keeping the target's versions of the
        /// files that CopyDir.UpdateAll excludes.
        /// </summary>
        public static void UpdateFromRootAgent(string pathRootAgent, string pathAgent)
        {
            DirectoryInfo dirS = new DirectoryInfo(pathRootAgent);
            DirectoryInfo dirT = new DirectoryInfo(pathAgent);

            CopyDir.UpdateAll(dirS, dirT);
        }

    }
}
