/*
 * Maps three XML settings files in an installation folder onto model objects and back. Each Get
 * method loads its file with XmlDocument, reads fixed XPath locations into a new model, and
 * returns null only when the failure happens before that model is created. Each Update method
 * loads the same file, edits only the matching nodes and writes the whole document back, indented,
 * over the original. The private helpers read and write the first value child of a named setting
 * entry. The service file stores its password encrypted by PasswordManager, next to a flag that
 * GetNodeServiceFile checks before it decrypts.
 */
using AgentManager.BLL.Models;
using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Xml;

namespace AgentManager.BLL.Tools
{
    /// <summary>
    /// Reads and writes the three per-copy settings files in an installation folder. No method
    /// rethrows: failures are only logged. The Update methods other than UpdateNodeRemotingFile
    /// return false when nothing was written.
    /// </summary>
    public static class ConfigurationInfoManager
    {
        #region File Config
        const string APPLICATION_CONFIG_FILE = "Agent.exe.config";
        /// <summary>
        /// Public, unlike the other two names; GetNodeServiceFile takes a full file path rather
        /// than a folder, so a caller has to join a folder and this name itself.
        /// </summary>
        public const string SERVICE_CONFIG_FILE = "service.config";
        const string REMOTING_CONFIG_FILE = "remoting.config";


        #endregion

        #region AppSettings


        #region NodeConfigurationFileModel

        /// <summary>
        /// Copies four model values into the setting entries with matching names; settings with
        /// other names and the whole appSettings section are left as they are. A name that appears
        /// twice gets the same value both times.
        /// </summary>
        public static bool UpdateNodeConfigurationFile(string configPath, NodeConfigurationFileModel model)
        {
            var retValue = false;
            var applicationConfigFileName = Path.Combine(configPath, APPLICATION_CONFIG_FILE);

            Log.Information($"Update Node Configuration File \"{applicationConfigFileName}\"");
            try
            {
                XmlDocument doc = new XmlDocument();
                // Load throws when the file is missing or is not well-formed XML, so the catch
                // returns false and nothing is written.
                doc.Load(applicationConfigFileName);

                // Each setting element must carry a name attribute and a value child; one lacking
                // either throws before the write, which leaves the file unchanged and the result
                // false.
                XmlNodeList nodes = doc.SelectNodes("/configuration/applicationSettings/Velderen.Communications.Properties.Settings/setting");


                foreach (XmlNode _node in nodes)
                {
                    switch (_node.Attributes["name"].Value)
                    {
                        case "it_velderen_dicom_DirectoryWS_DirectoryWS":
                            UpdateNode(_node, model.DirectoryWS);
                            break;
                        case "NodeName":
                            UpdateNode(_node, model.NodeName);
                            break;
                        case "DicomServer":
                            UpdateNode(_node, model.DicomServer);
                            break;
                        case "DicomEndpoint":
                            UpdateNode(_node, model.DicomEndPoint);
                            break;
                    }
                }

                // A null encoding makes XmlTextWriter write UTF-8; the whole loaded document,
                // including untouched settings, replaces the file's content.
                XmlTextWriter xmlTextWriter = new XmlTextWriter(applicationConfigFileName, null);
                xmlTextWriter.Formatting = Formatting.Indented;
                doc.WriteTo(xmlTextWriter);
                xmlTextWriter.Flush();
                xmlTextWriter.Close();

                retValue = true;
            }
            catch (Exception ex)
            {
                var errMsg = ExceptionFormatter.LogException(ex, $"Impossible Update Node Configuration File \"{applicationConfigFileName}\"");
                Log.Error(errMsg);
            }

            return retValue;
        }

        /// <summary>
        /// Reads the same four named settings, plus the delete-old-files override from appSettings,
        /// into a new model; entries absent from the file leave that property unset. The model is
        /// created only after the file loads, so a load failure returns null. A later failure, such
        /// as a setting with no name attribute, returns the partly filled model.
        /// </summary>
        public static NodeConfigurationFileModel GetNodeConfigurationFile(string configPath)
        {
            NodeConfigurationFileModel retValue = null;

            var applicationConfigFileName = Path.Combine(configPath, APPLICATION_CONFIG_FILE);

            Log.Information($"Get Node Configuration File \"{applicationConfigFileName}\"");
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(applicationConfigFileName);

                XmlNodeList nodes = doc.SelectNodes("/configuration/applicationSettings/Velderen.Communications.Properties.Settings/setting");

                retValue = new NodeConfigurationFileModel();
                foreach (XmlNode _node in nodes)
                {
                    switch (_node.Attributes["name"].Value)
                    {
                        case "it_velderen_dicom_DirectoryWS_DirectoryWS":
                            retValue.DirectoryWS = GetNodevalue(_node);
                            break;
                        case "NodeName":
                            retValue.NodeName = GetNodevalue(_node);
                            break;
                        case "DicomServer":
                            retValue.DicomServer = GetNodevalue(_node);
                            break;
                        case "DicomEndpoint":
                            retValue.DicomEndPoint = GetNodevalue(_node);
                            break;
                    }
                }

                // Only the DeleteOldFilesAction_Override_OlderThan_InDays key is read; every other
                // appSettings entry falls to the default branch.
                XmlNodeList nodes2 = doc.SelectNodes("/configuration/appSettings/add");

                foreach (XmlNode _node in nodes2)
                {
                    switch (_node.Attributes["key"].Value)
                    {
                        case "DeleteOldFilesAction_Override_OlderThan_InDays":
                            // A value that is not an integer is stored as int.MinValue. This
                            // includes the empty string that
                            // UpdateNodeConfigurationFile_OverrideOlderThan writes when the
                            // override is off: "30" gives 30, and "" gives int.MinValue.
                            if (!int.TryParse(_node.Attributes["value"].Value, out int val))
                            {
                                retValue.DeleteOldFilesAction_Override_OlderThan_InDays = int.MinValue;
                                // Here continue moves to the next entry just as break would, since
                                // nothing follows the switch in the loop body.
                                continue;
                            }
                            
                            retValue.DeleteOldFilesAction_Override_OlderThan_InDays = val;

                            break;

                        default:
                            break;
                    }



                }


            }
            catch (Exception ex)
            {
                var errMsg = ExceptionFormatter.LogException(ex, $"Impossible Get Node Configuration File \"{applicationConfigFileName}\"");
                Log.Error(errMsg);
            }

            return retValue;
        }

        #endregion

        #region OverrideOlderThan

        /// <summary>
        /// Sets or adds the override key in appSettings, writing the number as text when the
        /// override is enabled and an empty string when it is disabled. For example, true with 15
        /// writes "15", while false with 15 writes "", which GetNodeConfigurationFile reads back as
        /// int.MinValue.
        /// </summary>
        public static bool UpdateNodeConfigurationFile_OverrideOlderThan(string configPath, bool isEnabledOverrideOlderThanInDays, int olderThanInDays)
        {
            var retValue = false;
            var applicationConfigFileName = Path.Combine(configPath, APPLICATION_CONFIG_FILE);

            Log.Information($"Update Node Configuration File \"{applicationConfigFileName}\" (override OlderThan parameter)");
            try
            {

                string olderThanValue = isEnabledOverrideOlderThanInDays ? olderThanInDays.ToString() : string.Empty;

                //Carico il file di config
                XmlDocument doc = new XmlDocument();
                doc.Load(applicationConfigFileName);

                //Seleziono le chiavi di configurazione
                XmlNodeList nodes2 = doc.SelectNodes("/configuration/appSettings/add");
                bool isKeyFinded = false;
                // SingleOrDefault throws when the key appears more than once, so a file with
                // duplicate override entries is left unwritten and the method returns false.
                var xmlConfigNode = nodes2.Cast<XmlNode>().Where(n => n.Attributes["key"].Value == "DeleteOldFilesAction_Override_OlderThan_InDays").SingleOrDefault();
                isKeyFinded = xmlConfigNode != null;

                if (isKeyFinded)
                    xmlConfigNode.Attributes["value"].Value = olderThanValue;

                //Se non la trovo la aggiungo
                if (!isKeyFinded)
                {
                    XmlElement child = doc.CreateElement("add");
                    child.SetAttribute("key", "DeleteOldFilesAction_Override_OlderThan_InDays");
                    child.SetAttribute("value", olderThanValue);

                    // If the appSettings element is absent, root is null and AppendChild throws;
                    // the catch turns that into a false result.
                    XmlNode root = doc.SelectSingleNode("/configuration/appSettings");
                    root.AppendChild(child);
                }

                XmlTextWriter xmlTextWriter = new XmlTextWriter(applicationConfigFileName, null);
                xmlTextWriter.Formatting = Formatting.Indented;
                doc.WriteTo(xmlTextWriter);
                xmlTextWriter.Flush();
                xmlTextWriter.Close();

                retValue = true;

            }
            catch (Exception ex)
            {
                var errMsg = ExceptionFormatter.LogException(ex, $"Impossible Update Node Configuration File \"{applicationConfigFileName}\" (override OlderThan parameter)");
                Log.Error(errMsg);
            }

            return retValue;
        }

        #endregion


        #endregion


        #region Service file
        /// <summary>
        /// Writes the service account into service.config. A non-empty password is stored encrypted
        /// with IsPasswordEncrypted set to true, while a null or empty one is stored as empty text
        /// with the flag false, which is what GetNodeServiceFile tests. All three account nodes
        /// must already exist, or the call throws inside the try and returns false.
        /// </summary>
        public static bool UpdateNodeServiceFileUsernameAndPassword(string configPath, string userName, string password)
        {
            var retValue = false;
            var serviceConfigFile = Path.Combine(configPath, SERVICE_CONFIG_FILE);
            var passwordIsEncrypted = "false";
            Log.Information($"Update UserName and Password in Node Configuration Service File \"{serviceConfigFile}\"");

            try
            {

                XmlDocument doc = new XmlDocument();
                doc.Load(serviceConfigFile);

                XmlNode _node;
                _node = doc.SelectSingleNode("/ServiceConfig/ServiceAccount/AccountName");
                _node.InnerText = userName;

                _node = doc.SelectSingleNode("/ServiceConfig/ServiceAccount/Password");

                if (!string.IsNullOrEmpty(password))
                {
                    _node.InnerText = PasswordManager.Encrypt(password);
                    passwordIsEncrypted = "true";
                }
                else
                    _node.InnerText = string.Empty;

                _node = doc.SelectSingleNode("/ServiceConfig/ServiceAccount/IsPasswordEncrypted");
                _node.InnerText = passwordIsEncrypted;

                XmlTextWriter xmlTextWriter = new XmlTextWriter(serviceConfigFile, null);
                xmlTextWriter.Formatting = Formatting.Indented;
                doc.WriteTo(xmlTextWriter);
                xmlTextWriter.Flush();
                xmlTextWriter.Close();


                retValue = true;

            }
            catch (Exception ex)
            {
                var errMsg = ExceptionFormatter.LogException(ex, $"Impossible update UserName and Password in Node Configuration Service File \"{serviceConfigFile}\"");
                Log.Error(errMsg);
            }

            return retValue;
        }

        #region WebServer

        /// <summary>
        /// Writes only the WebServer port from the model; the account section is saved exactly as
        /// it was loaded.
        /// </summary>
        public static bool UpdateNodeServiceFile(string configPath, NodeServiceFileModel model)
        {
            var retValue = false;
            var serviceConfigFile = Path.Combine(configPath, SERVICE_CONFIG_FILE);

            Log.Information($"Update Node Configuration Service File \"{serviceConfigFile}\"");
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(serviceConfigFile);

                XmlNode _node = doc.SelectSingleNode("/ServiceConfig/WebServer/Port");

                _node.InnerText = model.Port.ToString();

                XmlTextWriter xmlTextWriter = new XmlTextWriter(serviceConfigFile, null);
                xmlTextWriter.Formatting = Formatting.Indented;
                doc.WriteTo(xmlTextWriter);
                xmlTextWriter.Flush();
                xmlTextWriter.Close();

                retValue = true;
            }
            catch (Exception ex)
            {
                var errMsg = ExceptionFormatter.LogException(ex, $"Impossible Update Node Configuration Service File \"{serviceConfigFile}\"");
                Log.Error(errMsg);
            }

            return retValue;
        }

        /// <summary>
        /// The model is created before the port is parsed, so a non-numeric port or a missing
        /// account node returns a model holding only the fields read so far. A load failure returns
        /// null.
        /// </summary>
        public static NodeServiceFileModel GetNodeServiceFile(string fileName)
        {
            NodeServiceFileModel retValue = null;
            Log.Information($"Get Node Configuration Service File \"{fileName}\"");
            try
            {


                XmlDocument doc = new XmlDocument();
                doc.Load(fileName);

                XmlNode _node = doc.SelectSingleNode("/ServiceConfig/WebServer/Port");

                retValue = new NodeServiceFileModel();

                retValue.Port = int.Parse(_node.InnerText);


                _node = doc.SelectSingleNode("/ServiceConfig/ServiceAccount/AccountName");
                retValue.AccountName = _node.InnerText;

                _node = doc.SelectSingleNode("/ServiceConfig/ServiceAccount/Password");
                var pwd = _node.InnerText;

                _node = doc.SelectSingleNode("/ServiceConfig/ServiceAccount/IsPasswordEncrypted");
                // Decrypts only when the flag node exists and reads "true" in any letter case;
                // otherwise the stored text is returned as is, so a file without the flag is
                // treated as plain text.
                if (_node == null || _node.InnerText.ToLower() != "true")
                    retValue.Password = pwd;
                else
                    retValue.Password = PasswordManager.Decrypt(pwd);
            }
            catch (Exception ex)
            {
                var errMsg = ExceptionFormatter.LogException(ex, $"Impossible Get Node Configuration Service File \"{fileName}\"");
                Log.Error(errMsg);
            }

            return retValue;
        }

        #endregion

        #endregion


        #region Remoting File

        /// <summary>
        /// Gives every remoting channel the model's port. Returns nothing, so a caller cannot see a
        /// failure except in the log; a file with no channels is rewritten unchanged.
        /// </summary>
        public static void UpdateNodeRemotingFile(string configPath, NodeRemotingFileModel model)
        {
            var remotingConfigFile = Path.Combine(configPath, REMOTING_CONFIG_FILE);

            Log.Information($"Update Node Remoting File \"{remotingConfigFile}\"");
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(remotingConfigFile);

                XmlNodeList nodes = doc.SelectNodes("/configuration/system.runtime.remoting/application/channels/channel");

                foreach (XmlNode _node in nodes)
                {
                    _node.Attributes["port"].Value = model.Port.ToString();
                }

                XmlTextWriter xmlTextWriter = new XmlTextWriter(remotingConfigFile, null);
                xmlTextWriter.Formatting = Formatting.Indented;
                doc.WriteTo(xmlTextWriter);
                xmlTextWriter.Flush();
                xmlTextWriter.Close();

            }
            catch (Exception ex)
            {
                var errMsg = ExceptionFormatter.LogException(ex, $"Impossible Update Node Remoting File \"{remotingConfigFile}\"");
                Log.Error(errMsg);
            }
        }

        public static NodeRemotingFileModel GetNodeRemotingFile(string configPath)
        {
            NodeRemotingFileModel retValue = null;
            var remotingConfigFile = Path.Combine(configPath, REMOTING_CONFIG_FILE);

            Log.Information($"Get Node Remoting File \"{remotingConfigFile}\"");
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(remotingConfigFile);

                XmlNodeList nodes = doc.SelectNodes("/configuration/system.runtime.remoting/application/channels/channel");

                retValue = new NodeRemotingFileModel();

                // With several channels the last channel's port wins; with none, the model keeps
                // its default port.
                foreach (XmlNode _node in nodes)
                {
                    retValue.Port = int.Parse(_node.Attributes["port"].Value);
                }
            }
            catch (Exception ex)
            {
                var errMsg = ExceptionFormatter.LogException(ex, $"Impossible Get Node Remoting File \"{remotingConfigFile}\"");
                Log.Error(errMsg);
            }

            return retValue;
        }
        #endregion


        #region Help

        /// <summary>
        /// Sets the text of a setting's first value child. With no such child the XmlNodeList
        /// indexer yields null, the assignment throws, and the calling method's catch handles it.
        /// </summary>
        private static void UpdateNode(XmlNode node, string newValue)
        {
            XmlNode valueNode = node.SelectNodes("value")[0];

            valueNode.InnerText = newValue;
        }

        /// <summary>
        /// Reads the first value child in the same way, and throws in the same way when it is
        /// missing.
        /// </summary>
        private static string GetNodevalue(XmlNode node)
        {
            XmlNode valueNode = node.SelectNodes("value")[0];

            return valueNode.InnerText;
        }
        #endregion


    }
}
