/*
 * Persists a node's registration data as indented JSON in a fixed-name file under a caller-given
 * configuration folder. Every save method follows the same read-modify-write path. It loads the
 * whole current model through LoadNodeInfoRegistration, overwrites only its own fields, and writes
 * the full model back to the path held in FileName, so fields set by the other save methods
 * survive. Each save logs its start and any failure through Serilog and as an AddLogMessage sent
 * through the EventAggregator singleton. Each save also catches every exception rather than
 * letting it reach the caller.
 */
using AgentManager.BLL.EventAggregator;
using AgentManager.BLL.Models;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;

namespace AgentManager.BLL.Tools
{
    public class NodeInfoRegistrationManager
    {
        /// <summary>
        /// Only the file name is stored here; every method joins it with the caller's configPath,
        /// so one class serves any configuration folder.
        /// </summary>
        private static readonly string _node_info_registration_file = "NodeInfoRegistration.json";

        #region Reading

        /// <summary>
        /// The returned model is never null: a missing file, or one that deserializes to null such
        /// as an empty file, yields a new default model. FileName is set to the combined path in
        /// every case, and the save methods write back to that path. Malformed JSON or an
        /// unreadable file throws from here; the save methods catch that, but direct callers do
        /// not.
        /// </summary>
        public static NodeInfoRegistrationModel LoadNodeInfoRegistration(string configPath)
        {
            var sFileName = Path.Combine(configPath, _node_info_registration_file);
            NodeInfoRegistrationModel r = null;

            if (File.Exists(sFileName))
            {
                using (var oStreamReader = File.OpenText(sFileName))
                {
                    var oSerializer = new JsonSerializer();
                    r = (NodeInfoRegistrationModel)oSerializer.Deserialize(oStreamReader, typeof(NodeInfoRegistrationModel));
                }
            }

            if (r == null)
                r = new NodeInfoRegistrationModel();
            r.FileName = sFileName;

            return r;
        }

        #endregion

        #region Save

        /// <summary>
        /// Both folder lists are replaced wholesale rather than merged, so an empty list clears
        /// that direction in the file. Returns true on success and false when loading, conversion
        /// or writing threw, after the error has been logged.
        /// </summary>
        public static bool SaveInOutFolders(string configPath, List<(string type, string keyClientFolder, string valueStandardFolder)> foldersIn, List<(string type, string keyClientFolder, string valueStandardFolder)> foldersOut)
        {
            var r    = true;
            var desc = $"SaveInOutFolders \"{configPath}\"";

            Log.Information(desc);
            EventAggregator.EventAggregator.GetInstance().SendMessage(new AddLogMessage { Type = TypeMessage.Information, Message = desc, Date = DateTime.Now });

            try
            {
                var oNodeInfoRegistration = LoadNodeInfoRegistration(configPath);

                oNodeInfoRegistration.FoldersIn.Clear();
                // Incoming entries always get TypeFolder.None; the type element of each foldersIn
                // tuple is ignored.
                foreach (var item in foldersIn)
                    oNodeInfoRegistration.FoldersIn.Add(new LinkedFolders { Type = TypeFolder.None, ClientFolder = item.keyClientFolder, StandardFolder = item.valueStandardFolder });

                oNodeInfoRegistration.FoldersOut.Clear();
                foreach (var item in foldersOut)
                    oNodeInfoRegistration.FoldersOut.Add(new LinkedFolders { Type = ConvertStringToTypeFolder(item.type), ClientFolder = item.keyClientFolder, StandardFolder = item.valueStandardFolder });

                // A missing configPath directory makes this write throw, so the method returns
                // false and the file is left as it was.
                File.WriteAllText(oNodeInfoRegistration.FileName, JsonConvert.SerializeObject(oNodeInfoRegistration, Newtonsoft.Json.Formatting.Indented));
            }
            catch (Exception ex)
            {
                r = false;
                // LogException builds the text that is both logged and forwarded to the event
                // aggregator, replacing the start message held in desc.
                desc = ExceptionFormatter.LogException(ex, $"Impossible Save In/Out Folders \"{configPath}\"");
                Log.Error(desc);
                EventAggregator.EventAggregator.GetInstance().SendMessage(new AddLogMessage { Type = TypeMessage.Error, Message = desc, Date = DateTime.Now });
            }

            return r;
        }

        /// <summary>
        /// Matching is exact and case-sensitive; an empty, null or unrecognised string all fall to
        /// TypeFolder.None, so the method never throws.
        /// </summary>
        private static TypeFolder ConvertStringToTypeFolder(string sTypeFolder)
        {
            switch (sTypeFolder)
            {
                case "":
                    return TypeFolder.None;

                case "export":
                    return TypeFolder.Export;

                case "notification":
                    return TypeFolder.Notification;

                default:
                    return TypeFolder.None;
            }
        }

        /// <summary>
        /// Both identity fields are set together, leaving the folder lists and other values loaded
        /// from the file untouched. Failures are only logged, so the caller gets no sign that the
        /// write did not happen.
        /// </summary>
        public static void SaveNodeGuidName(string configPath, string nodeGuid, string nodeName)
        {
            var desc = $"SaveNodeGuidName \"{configPath}\"";

            Log.Information(desc);
            EventAggregator.EventAggregator.GetInstance().SendMessage(new AddLogMessage { Type = TypeMessage.Information, Message = desc, Date = DateTime.Now });

            try
            {
                var oNodeInfoRegistration = LoadNodeInfoRegistration(configPath);

                oNodeInfoRegistration.NodeGuid = nodeGuid;
                oNodeInfoRegistration.NodeName = nodeName;

                File.WriteAllText(oNodeInfoRegistration.FileName, JsonConvert.SerializeObject(oNodeInfoRegistration, Newtonsoft.Json.Formatting.Indented));
            }
            catch (Exception ex)
            {
                desc = ExceptionFormatter.LogException(ex, $"Impossible Save Node Guid / Name \"{configPath}\"");
                Log.Error(desc);
                EventAggregator.EventAggregator.GetInstance().SendMessage(new AddLogMessage { Type = TypeMessage.Error, Message = desc, Date = DateTime.Now });
            }
        }

        /// <summary>
        /// Same load-update-write cycle as SaveNodeGuidName, but it touches only PartitaIva; the
        /// value is stored exactly as passed, null included.
        /// </summary>
        public static void SavePartitaIva(string configPath, string pIva)
        {
            var desc = $"SavePartitaIva \"{configPath}\"";

            Log.Information(desc);
            EventAggregator.EventAggregator.GetInstance().SendMessage(new AddLogMessage { Type = TypeMessage.Information, Message = desc, Date = DateTime.Now });

            try
            {
                var oNodeInfoRegistration = LoadNodeInfoRegistration(configPath);

                oNodeInfoRegistration.PartitaIva = pIva;

                File.WriteAllText(oNodeInfoRegistration.FileName, JsonConvert.SerializeObject(oNodeInfoRegistration, Newtonsoft.Json.Formatting.Indented));
            }
            catch (Exception ex)
            {
                desc = ExceptionFormatter.LogException(ex, $"Impossible Save PartitaIva \"{configPath}\"");
                Log.Error(desc);
                EventAggregator.EventAggregator.GetInstance().SendMessage(new AddLogMessage { Type = TypeMessage.Error, Message = desc, Date = DateTime.Now });
            }
        }

        /// <summary>
        /// Same cycle again, replacing only NodeLicense; errors are logged and swallowed like the
        /// other void savers.
        /// </summary>
        public static void SaveNodeLicense(string configPath, string nodeLicense)
        {
            var desc = $"SaveNodeLicense \"{configPath}\"";

            Log.Information(desc);
            EventAggregator.EventAggregator.GetInstance().SendMessage(new AddLogMessage { Type = TypeMessage.Information, Message = desc, Date = DateTime.Now });

            try
            {
                var oNodeInfoRegistration = LoadNodeInfoRegistration(configPath);

                oNodeInfoRegistration.NodeLicense = nodeLicense;

                File.WriteAllText(oNodeInfoRegistration.FileName, JsonConvert.SerializeObject(oNodeInfoRegistration, Newtonsoft.Json.Formatting.Indented));
            }
            catch (Exception ex)
            {
                desc = ExceptionFormatter.LogException(ex, $"Impossible Save NodeLicense \"{configPath}\"");
                Log.Error(desc);
                EventAggregator.EventAggregator.GetInstance().SendMessage(new AddLogMessage { Type = TypeMessage.Error, Message = desc, Date = DateTime.Now });
            }
        }

        #endregion
    }
}
