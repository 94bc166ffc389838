/*
 * Manages agent installations that sit side by side as sibling folders. It checks and saves each
 * installation's input and output client folders, lists the installations, and reads their version
 * and Windows service state. It also registers an installation with a remote directory server as a
 * chain: an access token request, a license status check, the register call, and then writes of
 * the returned values into configuration files and the registration file. Every HTTP call goes
 * through GetURIAsync or PostURIAsync, which return the body and the status code, and each Send
 * method turns that into a success flag plus body. Progress and errors go to Serilog and, through
 * the event aggregator singleton, to the log view and the agent list.
 */
using System.Net;
using System.Net.Http;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AgentManager.BLL.EventAggregator;
using AgentManager.BLL.Models;
using AgentManager.BLL.Models.Info;
using AgentManager.BLL.Tools;
using AgentManager.BLL.ViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AgentManager.BLL.Services
{
    /// <summary>
    /// Apart from the _environments settings, which supply the server credentials and URIs, no
    /// state is kept between calls. Every method reads files, services or the network afresh.
    /// </summary>
    public class AgentRegisterService
    {
        /// <summary>
        /// Checks the client folders in a fixed order and returns the first failure: emptiness,
        /// equality with the matching standard folder, input equal to an output, then existence on
        /// disk. For example, an input folder equal to output folder 1 fails at the third check
        /// even when it also does not exist. Comparisons are ordinal string equality, so paths that
        /// differ only by case or by a trailing separator count as different. The standard folders
        /// may be empty, because they take part only in the equality check.
        /// </summary>
        public static FolderCheckResult CheckFolders(string folderInClient,
            string folderInStandard,
            string folderOutClient1,
            string folderOutStandard1,
            string folderOutClient2,
            string folderOutStandard2)
        {
            if (String.IsNullOrEmpty(folderInClient) || String.IsNullOrEmpty(folderOutClient1) ||
                String.IsNullOrEmpty(folderOutClient2))
              return new FolderCheckResult() { IsSuccess = false, Message = "Folder Paths are Not Correct! (some folder are empty!)" };

            // Each client folder is compared only with its own standard counterpart, not with the
            // other pairs.
            if (folderInClient == folderInStandard || folderOutClient1 == folderOutStandard1 ||
                 folderOutClient2 == folderOutStandard2)
              return new FolderCheckResult() { IsSuccess = false, Message = "Folder Paths are Not Correct! (client folder must be different from service/standard folder)" };

            // The two output folders may equal each other; only the input folder is checked
            // against them.
            if (folderInClient == folderOutClient1 || folderInClient == folderOutClient2)
              return new FolderCheckResult() { IsSuccess = false, Message = "Folder Paths are Not Correct! (input folder must be different from output folder)" };

           
            // Existence is tested after all string rules, so an invalid combination is reported
            // without touching the disk.
            if (!Directory.Exists(folderInClient))
              return new FolderCheckResult() { IsSuccess = false, Message = "Folder Paths are Not Correct! (folderIn not exists)" };

            if (!Directory.Exists(folderOutClient1))
              return new FolderCheckResult() { IsSuccess = false, Message = "Folder Paths are Not Correct! (folderOut1 not exists)" };

            if (!Directory.Exists(folderOutClient2))
              return new FolderCheckResult() { IsSuccess = false, Message = "Folder Paths are Not Correct! (folderOut2 not exists)" };


            // Message is left unset on success.
            return new FolderCheckResult() { IsSuccess = true };
        }

        /// <summary>
        /// Returns false when any folder clashes with a sibling installation or a settings file is
        /// not written. The retention settings are written in every case, including when the
        /// folders are rejected.
        /// </summary>
        public async Task<bool> SaveInOutFolders(string pathInstallation, 
                                           string folderInClient,
                                           string folderInStandard,
                                           string folderOutClient1,
                                           string folderOutStandard1,
                                           string folderOutClient2,
                                           string folderOutStandard2,
                                           bool isEnabledBackupKeepingTime = false, 
                                           int backupKeepingTimeInDays = 0)
        {
            // result starts true and is only ever lowered, so a failed folder save survives a
            // later successful retention write.
            var result = true;
            // Each tuple holds a label, the client folder and the standard folder. The input uses
            // an empty label, and the two outputs are labelled export and notification, in that
            // order. GetClientFolders and GetInfoRegistration read the outputs back by position in
            // that same order.
            List<(string, string, string)> foldersIn = new List<(string, string, string)>();
            foldersIn.Add(("", folderInClient, folderInStandard));
            List<(string, string, string)> foldersOut = new List<(string, string, string)>();
            foldersOut.Add(("export", folderOutClient1, folderOutStandard1));
            foldersOut.Add(("notification", folderOutClient2, folderOutStandard2));

            if (CompareFoldersWithOtherInstallations(pathInstallation, folderInClient, folderOutClient1, folderOutClient2))
            {
                // The save runs on a thread-pool thread. result is assigned inside the lambda and
                // read only after the await completes.
                await Task.Run((() =>
                {
                    result = NodeInfoRegistrationManager.SaveInOutFolders(pathInstallation, foldersIn, foldersOut);
                }));
            }
            else
            {
                result = false;
                var msg = $"Impossible Save In/Out Folders \"{pathInstallation}\": conflict with other folders";
                Serilog.Log.Warning(msg);
                // The warning also reaches the log view through the event aggregator, stamped with
                // local time.
                EventAggregator.EventAggregator.GetInstance().SendMessage(new EventAggregator.AddLogMessage() { Type = TypeMessage.Warning, Message = msg, Date = DateTime.Now});

            }

            // A false return from the retention update also makes the method return false, even
            // when the folders were saved.
            if (!ConfigurationInfoManager.UpdateNodeConfigurationFile_OverrideOlderThan(pathInstallation, isEnabledBackupKeepingTime, backupKeepingTimeInDays))
                result = false;

            return result;
        }

        /// <summary>
        /// Creates each missing folder in list order and stops at the first exception. Folders
        /// before the failing one stay created, and later ones are not attempted; the message is
        /// logged and false is returned. Directory.CreateDirectory also creates any missing parent
        /// folders.
        /// </summary>
        public bool CreateFoldersIfNotExist(List<string> folders)
        {
            try
            {
                foreach (var folder in folders)
                {
                    if (!Directory.Exists(folder))
                        Directory.CreateDirectory(folder);
                }
                return true;
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e.Message);
                return false;
            }
        }



        /// <summary>
        /// Delegates to Duplicator.NewAgent and returns its AgentInfo unchanged.
        /// </summary>
        public AgentInfo NewAgentDuplicator(string pathInstallation)
        {
            return Duplicator.NewAgent(pathInstallation);
        }

        /// <summary>
        /// Controlla che le cartelle non esistano già su altre installazioni
        /// </summary>
        /// <param name="folderIn01">FolderIn01</param>
        /// <param name="folderOut01">Folder Out 01</param>
        /// <param name="folderOut02">Folder Out 02</param>
        /// <returns></returns>
        public bool CompareFoldersWithOtherInstallations(string pathInstallation, string folderIn01, string folderOut01, string folderOut02)
        {
            // A null or empty installation path throws instead of returning false, so
            // SaveInOutFolders sees an exception rather than a conflict.
            if (String.IsNullOrEmpty(pathInstallation))
                throw new ApplicationException("CompareFoldersWithOtherInstallations: RootPath is EMPTY!! impossible Compare Folders with other installations");

            // Siblings are looked up in the parent of the installation folder. For C:\X\DATUM
            // Agent02, every folder of C:\X whose name starts with DATUM Agent is examined, except
            // DATUM Agent02 itself.
            DirectoryInfo pathInstallationDirectoryInfo = new DirectoryInfo(pathInstallation);
            var pathInstallationName = pathInstallationDirectoryInfo.Name;

            //FolderToAnalize
            var parentDirectoryInfo = pathInstallationDirectoryInfo.Parent;

            // The pattern is a fixed prefix plus a wildcard. RefreshListAgents instead builds its
            // pattern from the installation's own folder name.
            string searchPattern = String.Format("{0}{1}", "DATUM Agent", "*");
            var subDirs = parentDirectoryInfo.GetDirectories(searchPattern);
            foreach (var subDir in subDirs)
            {
                // The installation being edited is excluded by its directory name.
                if (subDir.Name != pathInstallationName)
                {
                    // Each sibling's folders are loaded through GetClientFolders, which gives
                    // String.Empty for a folder the sibling has not configured. Each new folder is
                    // compared with all three of the sibling's folders, so using a sibling's input
                    // as an output also counts as a conflict. An empty new folder equals an unset
                    // sibling folder and so returns false.
                    GetClientFolders(subDir.FullName, out var pathIn01, out var pathOut01, out var pathOut02);
                    if (folderIn01 == pathIn01 || folderIn01 == pathOut01 || folderIn01 == pathOut02)
                        return false;
                    if (folderOut01 == pathIn01 || folderOut01 == pathOut01 || folderOut01 == pathOut02)
                        return false;
                    if (folderOut02 == pathIn01 || folderOut02 == pathOut01 || folderOut02 == pathOut02)
                        return false;
                }
                
            }

            // True means no sibling shares any of the three folders, which includes the case of no
            // siblings at all.
            return true;
        }

        /// <summary>
        /// The registration data is reloaded on each call, and PartitaIva is returned as stored.
        /// </summary>
        public string GetPartitaIvaAgentRegistration(string pathInstallation)
        {
            NodeInfoRegistrationModel nodeInfoRegistrationModel = NodeInfoRegistrationManager.LoadNodeInfoRegistration(pathInstallation);
            return nodeInfoRegistrationModel.PartitaIva;
        }

        public void GetClientFolders(string pathInstallation, out string pathIn01, out string pathOut01, out string pathOut02)
        {
            NodeInfoRegistrationModel nodeInfoRegistrationModel = NodeInfoRegistrationManager.LoadNodeInfoRegistration(pathInstallation);
            // Folders are read by position: the first input and the first two outputs, with
            // String.Empty for any that are absent. For example, a file with one output folder
            // gives its client folder in pathOut01 and String.Empty in pathOut02.
            pathIn01 = (nodeInfoRegistrationModel.FoldersIn.Count > 0) ? nodeInfoRegistrationModel.FoldersIn[0].ClientFolder : String.Empty;       
            pathOut01 = (nodeInfoRegistrationModel.FoldersOut.Count > 0) ? nodeInfoRegistrationModel.FoldersOut[0].ClientFolder : String.Empty;
            pathOut02 = (nodeInfoRegistrationModel.FoldersOut.Count > 1) ? nodeInfoRegistrationModel.FoldersOut[1].ClientFolder : String.Empty;
        }

        /// <summary>
        /// La funzione scandisce le sottocartelle dell'installazione, determina le possibili installazioni di tipo: DATUM AgentXX e le aggiunge alla lista
        /// </summary>
        /// <param name="agentFolderInstallation">C:\PACSDEMO</param>
        /// <returns></returns>
        public List<AgentListViewModel> RefreshListAgents(string agentFolderInstallation)
        {
            // Lists the installation folder itself and every sibling whose name starts with the
            // installation's name, in the order GetDirectories returns them.
            List<AgentListViewModel> result = new List<AgentListViewModel>();

            DirectoryInfo pathInstallationDirectoryInfo = new DirectoryInfo(agentFolderInstallation);
            var pathInstallationName = pathInstallationDirectoryInfo.Name;

            //FolderToAnalize
            DirectoryInfo parentDirectoryInfo = pathInstallationDirectoryInfo.Parent; // ex. C:\Program Files (x86)\

            // For an installation folder named DATUM Agent, the pattern DATUM Agent* matches DATUM
            // Agent, DATUM Agent01, DATUM Agent02 and so on.
            string searchPattern = String.Format("{0}{1}", pathInstallationName, "*");
            var subDirs = parentDirectoryInfo.GetDirectories(searchPattern);
            // Group 1 captures the digits after DATUM Agent and may be empty, as it is for DATUM
            // Agent itself.
            Regex regex = new Regex("DATUM Agent([0-9]*)");
            Random rand = new Random();
            foreach (var subDir in subDirs)
            {
                GroupCollection groups = regex.Match(subDir.Name).Groups;
                
                // GetAgentVersion reads Agent.exe inside each listed folder.
                var version = GetAgentVersion(subDir.FullName);
             
                // Index parses the captured digits, so DATUM Agent02 gets 2 and a name without
                // digits gets 0. Info starts as a dash.
                result.Add(new AgentListViewModel()
                {
                    Header = subDir.Name,
                    PathInstallation = subDir.FullName,
                    IsRoot = subDir.FullName == agentFolderInstallation,
                    Status = (StatusAgent)rand.Next(0, 3),
                    Index = (!String.IsNullOrEmpty(groups[1].Value)) ? int.Parse(groups[1].Value) : 0,
                    Version = version,
                    Info = "-"
                    
                });
            }
            return result;
        }


        /// <summary>
        /// Recupera il tooltipModel della cartella di installazione
        /// Se non ci sono  servzi con id corretto ritorna tooltipModel=windows service not registered
        /// </summary>
        /// <param name="agentFolderInstallation">C:\PACSSERVIZIO\DATUM Agent02</param>
        /// <returns></returns>
        public async Task<String> GetTooltipForSingleAgent(string agentFolderInstallation)
        {
            var displayName = String.Empty;
            var description = String.Empty;

            // Only the last segment of the path is used, so a trailing folder name such as DATUM
            // Agent02 decides the service looked up.
            DirectoryInfo agentInstallationDirectoryInfo =
                new DirectoryInfo(agentFolderInstallation); // DATUM Agent00/01/02/03

            // The Windows service name is the folder name with its spaces removed. For example,
            // "DATUM Agent02" becomes "DATUMAgent02", and registration must use the same name for
            // this lookup to find it.
            var servName = agentInstallationDirectoryInfo.Name.Replace(" ", "");
            var statusServ = WindowsServiceManager.CheckService(servName);

            if (statusServ != null)
            {
                // The display name and description are fetched one after the other, and only when
                // the service exists.
                displayName = await WindowsServiceManager.GetDisplayName(servName);
                description = await WindowsServiceManager.GetDescription(servName);
            }

            // A null status is the only case that gives the not-registered text. Any other status,
            // stopped or running, gives the display name and description joined by a newline, even
            // when either is empty.
            return (statusServ == null) ? "windows service not registered" : displayName + "\n" + description;
        }

        /// <summary>
        /// Publishes the text for the list entry at index as a ChangeInfoAgentMessage, the same way
        /// SendAgentStatus publishes a status.
        /// </summary>
        public void SendAgentInfo(string info, int index)
        {
            EventAggregator.EventAggregator.GetInstance().SendMessage(new ChangeInfoAgentMessage() { Info = info, Index = index });
        }



        /// <summary>
        /// Reads the file version resource of Agent.exe in the folder.
        /// FileVersionInfo.GetVersionInfo throws FileNotFoundException when the file is absent, and
        /// FileVersion is null when the executable carries no version resource.
        /// </summary>
        public string GetAgentVersion(string pathInstallation)
        {
            FileVersionInfo fileVersionInfo =
                FileVersionInfo.GetVersionInfo(Path.Combine(pathInstallation, "Agent.exe"));
            return fileVersionInfo.FileVersion;
        }

        #region Request METHODS

        /// <summary>
        /// Posts the token credentials from _environments as JSON to the token URI and returns the
        /// token with true only on HTTP 200. Any exception, such as a malformed URI, a network
        /// failure or a reply that does not deserialize, returns false with an empty string.
        /// </summary>
        public async Task<(bool, string)> SendGetAccessTokenAsync()
        {
            (string, HttpStatusCode) result = default;

            bool isOkRequest = true;
            try
            {
                TokenRequestModel request = new TokenRequestModel()
                {
                    Username = _environments.ServerToken_Username,
                    Password = _environments.ServerToken_Password,
                    ClientSecret = _environments.ServerToken_ClientSecret,
                    ClientName = _environments.ServerToken_ClientName,
                    ApiName = _environments.ServerToken_ApiName
                };

                // The model is serialized with Newtonsoft's default settings, so the JSON property
                // names follow TokenRequestModel unless that class says otherwise.
                string parametri = JsonConvert.SerializeObject(request);
                StringContent content =
                    new StringContent(parametri, System.Text.Encoding.UTF8, "application/json");

                string completeServerUriPath = _environments.ServerToken_UriPath;

                // new Uri throws UriFormatException for a relative or malformed setting, and the
                // catch turns that into a failed result.
                Uri uri = new Uri(completeServerUriPath);

                    var msg = $"Send GetAccessToken Request";
                    Serilog.Log.Information(msg);
                    AddMessaggeToLogView(msg, TypeMessage.Information);

                    result = await this.PostURIAsync(uri, content);

                    // Any status other than 200 counts as failure, including other 2xx codes whose
                    // body PostURIAsync did read. That body is returned alongside false.
                    if (result.Item2 != HttpStatusCode.OK)
                    {
                        isOkRequest = false;

                        msg = $"Response GetAccessToken Token not valid";
                    Serilog.Log.Error(msg);
                        AddMessaggeToLogView(msg, TypeMessage.Error);
                    }
                    else
                    {
                        msg = $"Response GetAccessToken Request: ok";
                    Serilog.Log.Information(msg);
                        AddMessaggeToLogView(msg, TypeMessage.Information);

                        // DeserializeObject returns null for an empty body, and reading token from
                        // null throws inside the try, so it ends in the catch.
                        TokenResponseModel tokenResponse =
                            JsonConvert.DeserializeObject<TokenResponseModel>(result.Item1);
                        return (isOkRequest, tokenResponse.token);
                    }
            }
            catch (Exception ex)
            {
                string msg = ExceptionFormatter.LogException(ex, $"Impossible Send GetAccessToken Request");
                Serilog.Log.Error(msg);
                AddMessaggeToLogView(msg, TypeMessage.Error);

                isOkRequest = false;
                result.Item1 = string.Empty;
            }

            // Reached only on failure, because the success path returns from inside the try.
            return (isOkRequest, result.Item1);
        }

        /// <summary>
        /// A new HttpClient is created and disposed on each call, so no headers carry over between
        /// requests, and a bearer header is added only for a non-empty token. Network errors are
        /// not caught here; they propagate to the calling Send method, which turns them into a
        /// failure.
        /// </summary>
        private async Task<(string, HttpStatusCode)> PostURIAsync(Uri uri, HttpContent content, string token = null)
        {
            string response = string.Empty;

            using (HttpClient client = new HttpClient())
            {
                if (!string.IsNullOrEmpty(token))
                {
                    client.DefaultRequestHeaders.Authorization =
                         new AuthenticationHeaderValue("Bearer", token); 
                }

                var result = await client.PostAsync(uri, content);

                // On a non-success status the body is not returned. Instead it is read
                // synchronously into the log message, and the status code is still returned for
                // the caller to judge.
                if (result.IsSuccessStatusCode)
                    response = await result.Content.ReadAsStringAsync();
                else
                {
                    string msg =
                        $"statuscode={(int)result.StatusCode} reason={result.ReasonPhrase}({result.Content.ReadAsStringAsync().Result})";
                
                   Serilog.Log.Error(msg);

                    AddMessaggeToLogView(msg, TypeMessage.Error);
                }
                // The body is empty for non-success codes, so callers check the status before
                // parsing.
                return (response, result.StatusCode);
            }
        }

        /// <summary>
        /// Converte i parametri in json, chiama il server, e aggiorna NodeConfigurationFile, SoopService_ReceiverConfig e NodeRegistrationFile
        /// </summary>
        /// <param name="agentVersion"></param>
        /// <param name="pathInstallation"></param>
        /// <param name="nodeLicense"></param>
        /// <param name="partitaIva"></param>
        /// <returns></returns>
        public async Task<NodeRegistrationData> StartRegistrationAsync(string token, string agentVersion, string pathInstallation, string nodeLicense, string partitaIva)
        {
            // Runs registration in a fixed order: machine details, the local remoting port, the
            // license status check, the register call, then three file writes. Any failed step
            // returns IsSuccess false at once, and files written in earlier steps stay written.
            // For example, if UpdateNodeServiceFile fails, the node configuration file already
            // holds the new values.
            string pcName = String.Empty;
            string internalIp = String.Empty;
            string motherBoardSerialNumber = String.Empty;

            // Only the ref values are used, and the returned InfoMachine, error message included,
            // is discarded. GetInfoMachine never assigns the serial number, so it stays empty and
            // is not sent.
            GetInfoMachine(ref pcName, ref internalIp, ref motherBoardSerialNumber);

            // The port comes from the installation's remoting file and is sent to the server as
            // communicationPort.
            var communicationPort = ConfigurationInfoManager.GetNodeRemotingFile(pathInstallation).Port;


            //Prima facciamo richiesta CheckLicense

            //CHIAMATA CHECK NODELICENSE - verifichiamo se la licenza non risulti già assegnata
            var checkLicenseNodeResponse = await SendCheckNodeLicenseRequestAsync(token, nodeLicense);
            // A successful check is parsed for assignedToNode, and the explicit bool cast requires
            // that field to be present. Exceptions here are not caught inside this method.
            if (checkLicenseNodeResponse.Item1)
            {
                JObject checkResponse = JObject.Parse(checkLicenseNodeResponse.Item2);
                if ((bool)checkResponse["assignedToNode"])
                {
                    var msg =
                        $" Response Send Check NodeLicense Request" 
                    + $":{nodeLicense} NodeLicense already ASSIGNED!";
                    Serilog.Log.Error(msg);
                    AddMessaggeToLogView(msg, TypeMessage.Error);

                    // An already assigned license stops registration before the register call is
                    // made.
                    return new NodeRegistrationData() { IsSuccess = false };
                }
            } else
            {
                var msg =
                         $" Response Send Check NodeLicense Request"
                     + $":{checkLicenseNodeResponse.Item1.ToString()}\n!";
                Serilog.Log.Error(msg);
                AddMessaggeToLogView(msg, TypeMessage.Error);

                return new NodeRegistrationData() { IsSuccess = false };
            }

            //Chiamata al Server
            var registrationResponse = await SendRegistrationRequestAsync(nodeLicense, partitaIva, pcName, agentVersion, internalIp, communicationPort);
            // If the installation already holds a node name after a failed register call, the
            // server is asked about the stored NodeGuid. That check only logs; its result does not
            // change the failure returned.
            if (!registrationResponse.Item1)
            { 
                string nodeName = NodeInfoRegistrationManager.LoadNodeInfoRegistration(pathInstallation).NodeName;
                if (!string.IsNullOrEmpty(nodeName))
                {
                    //chiamata al Control
                    await SendCheckRegistrationRequestAsync(NodeInfoRegistrationManager.LoadNodeInfoRegistration(pathInstallation).NodeGuid);
                }
                
                
                // No configuration file is written on this path.
                return new NodeRegistrationData() { IsSuccess = false };
            }

            // From here the reply must hold DirectoryWS, NodeName, DicomServer, DicomEndPoint,
            // WebServerPort and NodeGuid. A missing field makes the indexer return null, and
            // ToString or the int cast then throws.
            JObject response = JObject.Parse(registrationResponse.Item2);

            NodeConfigurationFileModel confModel = new NodeConfigurationFileModel();
            confModel.DirectoryWS = response["DirectoryWS"].ToString();
            confModel.NodeName = response["NodeName"].ToString();
            confModel.DicomServer = response["DicomServer"].ToString();
            confModel.DicomEndPoint = response["DicomEndPoint"].ToString();
            // A false return stops the chain before the service file is touched.
            if (!ConfigurationInfoManager.UpdateNodeConfigurationFile(pathInstallation, confModel))
                return new NodeRegistrationData() { IsSuccess = false };

            NodeServiceFileModel servModel = new NodeServiceFileModel();
            // WebServerPort is cast from the JSON token to int. It is written to the service file
            // and also returned in the result.
            servModel.Port = (int)response["WebServerPort"];
            if (!ConfigurationInfoManager.UpdateNodeServiceFile(pathInstallation, servModel))
                return new NodeRegistrationData() { IsSuccess = false };

            // The GUID and name returned by the server are saved first, then the license, so
            // GetInfoRegistration below reads them back as registered.
            NodeInfoRegistrationManager.SaveNodeGuidName(pathInstallation, response["NodeGuid"].ToString(), response["NodeName"].ToString());

            NodeInfoRegistrationManager.SaveNodeLicense(pathInstallation, nodeLicense);

            string nodeGuid; 
            string pIva; 
            bool isEnabledAutomaticRegistration;
            bool isFolderConfigurateProperly;
            string infoRegistration;
            // GetInfoRegistration reloads the saved data, so NodeLicense, NodeGuid and PartitaIva
            // in the result are the stored values, and the nodeLicense parameter is overwritten
            // with the stored one. SendRegistrationRequestAsync accepted only a non-empty GUID, so
            // automatic registration comes back disabled.
            GetInfoRegistration(pathInstallation, out nodeGuid, out nodeLicense, out pIva, out isEnabledAutomaticRegistration, out isFolderConfigurateProperly, out infoRegistration);
            return new NodeRegistrationData()
            {
                DirectoryAddress =  response["DirectoryWS"].ToString(),
                NodeName = response["NodeName"].ToString(),
                CommunicationPort = communicationPort,
                WebServerPort = (int) response["WebServerPort"],
                IsSuccess = true,
                NodeLicense = nodeLicense,
                NodeGuid = nodeGuid,
                PartitaIva = pIva,
                IsEnabledAutomaticRegistration = isEnabledAutomaticRegistration,
                InfoRegistration = infoRegistration
            };
        }

        /// <summary>
        /// Prefers the first Ethernet interface that is up and falls back to the first wireless
        /// one; with neither, it throws into its own catch. For example, a machine with only
        /// wireless up reports that adapter's address. Errors do not leave the method: the text
        /// goes into ErrorMessage, and on that path both names hold non-empty values. The serial
        /// number parameter is accepted but never assigned.
        /// </summary>
        public InfoMachine GetInfoMachine(ref string pcName, ref string internalIp, ref string motherBoardSerialNumber)
        {
            InfoMachine result = new InfoMachine();
            try
            {
                var machine = JsonConvert.DeserializeObject<MachineInfoModel>(InfoPCManager.GetMachineInfo());
                pcName = machine.MachineName;

                var ethernetInfoNetworkInterfaceInfo =
                   InfoPCManager.GetNetworkInterfaceInfo_Up_Ethernet();

                var ethernetList =
                    JsonConvert
                        .DeserializeObject<List<NetworkInterfaceInfoModel>>(ethernetInfoNetworkInterfaceInfo);

                var wireless80211InfoNetworkInterfaceInfo =
                    InfoPCManager.GetNetworkInterfaceInfo_Up_Wireless80211();

                var wireless80211List =
                    JsonConvert
                        .DeserializeObject<List<NetworkInterfaceInfoModel>>(wireless80211InfoNetworkInterfaceInfo);

                // Ethernet is checked first, so a machine with both kinds up reports the Ethernet
                // address.
                if (ethernetList.Count > 0)
                    internalIp = ethernetList[0].IpAddress;
                else if (wireless80211List.Count > 0)
                    internalIp = wireless80211List[0].IpAddress;
                else
                    throw new Exception("No NetworkInterface Up (neither Ethernet nor Wireless80211");

                result.PcName = pcName;
                result.InternalIp = internalIp;
            }
            catch (Exception ex)
            {
                // The formatted exception text is kept in ErrorMessage rather than rethrown.
                result.ErrorMessage = ExceptionFormatter.LogException(ex, "Impossible get information from pc");

                // The fallbacks reach the caller's values too, which registration sends.
                if (String.IsNullOrEmpty(pcName)) pcName = "pc-generic";
                if (String.IsNullOrEmpty(internalIp)) internalIp = "0.0.0.0";
                result.PcName = pcName;
                result.InternalIp = internalIp;
            }

            return result;
        }

    

        /// <summary>
        /// Chiama il server per verificare se la nodeLicense risulti già registrata
        /// </summary>
        /// <param name="nodeLicense">license</param>
        /// <returns>true=>nodelicense already registered false=>nodelicense valid</returns>
        public async Task<(bool, string)> SendCheckNodeLicenseRequestAsync(string token, string nodeLicense)
        {
            (string, HttpStatusCode) result = default;

            // The boolean reports only whether the GET returned HTTP 200, not the license state.
            // StartRegistrationAsync reads assignedToNode from the body for that.
            bool isOkRequest = true;
            try
            {

                // Unlike the directory requests, this one uses the business server path and the
                // caller's bearer token. The license code is concatenated into the query string.
                string completeServerUriPath =
                    _environments.ServerOpenBussinesUriPath + "/api/Administrative/NodeLicense/Status?licenseCode=" + nodeLicense;

                Uri uri = new Uri(completeServerUriPath);

                var msg = $"Send Check Registration Request";
                Serilog.Log.Information(msg);
                AddMessaggeToLogView(msg, TypeMessage.Information);

                result = await GetURIAsync(uri, token);

                // A non-200 status gives false with the body GetURIAsync returned, which is empty
                // for non-success codes.
                if (result.Item2 != HttpStatusCode.OK)
                {
                    isOkRequest = false;
                }
            }
            catch (Exception ex)
            {
                string msg = ExceptionFormatter.LogException(ex, $"Impossible Send CheckNodeLicense Request");
                Serilog.Log.Error(msg);
                AddMessaggeToLogView(msg, TypeMessage.Error);

                isOkRequest = false;
                result.Item1 = string.Empty;
            }

            return (isOkRequest, result.Item1);
        }

        /// <summary>
        /// Mirrors PostURIAsync for GET: a fresh HttpClient per call, an optional bearer token, the
        /// body only on success and the status code in every case. Exceptions propagate to the
        /// caller.
        /// </summary>
        public async Task<(string, HttpStatusCode)> GetURIAsync(Uri uri, string token = null)
        {
            string response = string.Empty;

            using (HttpClient client = new HttpClient())
            {
                if (!string.IsNullOrEmpty(token))
                {
                    client.DefaultRequestHeaders.Authorization =
                        new AuthenticationHeaderValue("Bearer", token);
                }

                var result = await client.GetAsync(uri);

                if (result.IsSuccessStatusCode)
                    response = await result.Content.ReadAsStringAsync();
                else
                {
                    string msg =
                        $"statuscode={(int)result.StatusCode} reason={result.ReasonPhrase}({result.Content.ReadAsStringAsync().Result})";
                
                   Serilog.Log.Error(msg);

                    AddMessaggeToLogView(msg, TypeMessage.Error);
                }
                      
                return (response, result.StatusCode);   
            }       
        }

        /// <summary>
        /// Log-view messages are stamped with local time at the moment of sending.
        /// </summary>
        public void AddMessaggeToLogView(string msg, TypeMessage type)
        {
            EventAggregator.EventAggregator.GetInstance().SendMessage(new EventAggregator.AddLogMessage() { Type = type, Message = msg, Date = DateTime.Now });
        }

        public async Task<(bool, string)> SendRegistrationRequestAsync(string nodeLicense, 
            string partitaIva, 
            string pcName, 
            string agentVersion, 
            string internalIp, 
            int communicationPort)
        {
            (string, HttpStatusCode) result = default;

            // Posts the node details as JSON to agent/register under the directory server path,
            // with no bearer token. The result is true only for HTTP 200 whose reply carries a
            // NodeGuid other than the empty GUID. Without an exception the body is returned in
            // both cases; after one it is empty.
            bool isOkRequest = true;
            try
            {
                // These keys are the literal names the server receives, and communicationPort is
                // sent as a JSON number.
                var jsonBody = new JObject();
                jsonBody["nodeLicense"] = nodeLicense;
                jsonBody["partitaIva"] = partitaIva;
                jsonBody["pcName"] = pcName;
                jsonBody["agentVersion"] = agentVersion;
                jsonBody["internalIp"] = internalIp;
                jsonBody["communicationPort"] = communicationPort;

                StringContent content =
                    new StringContent(jsonBody.ToString(), System.Text.Encoding.UTF8, "application/json");
             
                string completeServerUriPath =
                    $"{_environments.ServerDirectoryRestUriPath}/agent/register";

                // A malformed directory path setting makes new Uri throw, and the catch reports it
                // as a failure.
                Uri uri = new Uri(completeServerUriPath);

                var msg = $"Send Registration Request";
                        Serilog.Log.Information(msg);
                        AddMessaggeToLogView(msg, TypeMessage.Information);

                   result = await this.PostURIAsync(uri, content);
                    if (result.Item2 != HttpStatusCode.OK)
                    {
                        isOkRequest = false;
                    }
                    else
                    {
                    JObject response = JObject.Parse(result.Item1);
                    // A reply carrying the empty guid is logged as an error and returned as a
                    // failure. Guid.Parse throws on a missing or malformed NodeGuid, and the catch
                    // turns that into a failure too.
                    if (Guid.Parse((string)response["NodeGuid"]) == Guid.Empty)
                    {
                        isOkRequest = false;
                        msg = $" Response Registration Request\nNodeGuid EMPTY!";
                        Serilog.Log.Error(msg);
                        AddMessaggeToLogView(msg, TypeMessage.Error);
                    }else
                    {
                        msg = $"Response Registration Request: ok";
                        Serilog.Log.Information(msg);
                        AddMessaggeToLogView(msg, TypeMessage.Information);
                    }
                        
                }
            }
            catch (Exception ex)
            {
                string msg = ExceptionFormatter.LogException(ex, $"Impossible Send Registration Request");
                Serilog.Log.Error(msg);
                AddMessaggeToLogView(msg, TypeMessage.Error);

                isOkRequest = false;
                result.Item1 = string.Empty;
            }

            return (isOkRequest, result.Item1);
        }



        public async Task<(bool, string)> SendCheckRegistrationRequestAsync(string nodeGuid)
        {
            (string, HttpStatusCode) result = default;

            // GETs the node by GUID from the directory server without a token. It succeeds only
            // for HTTP 200 whose reply carries a NodeId other than the empty GUID.
            // StartRegistrationAsync calls it after a failed registration and ignores the result,
            // so the outcome shows only in the logs.
            bool isOkRequest = true;
            try
            {
                // nodeGuid is placed into the path as given, so an empty value yields a URI ending
                // in nodes/.
                string completeServerUriPath =
                    $"{_environments.ServerDirectoryRestUriPath}/Agent/nodes/{nodeGuid}";

                Uri uri = new Uri(completeServerUriPath);
               
                    var msg = $"Send Check Registration Request";
                Serilog.Log.Information(msg);
                    AddMessaggeToLogView(msg, TypeMessage.Information);

                    result = await GetURIAsync(uri);

                    if (result.Item2 != HttpStatusCode.OK)
                    {
                        isOkRequest = false;
                    }
                    else
                    {
                    JObject response = JObject.Parse(result.Item1);
                    // As in registration, an empty NodeId is logged and the request counts as failed.
                    if (Guid.Parse((string)response["NodeId"]) == Guid.Empty)
                    {
                        isOkRequest = false;
                        msg = $" Response Check Registration Request\nNodeId EMPTY!";
                        Serilog.Log.Error(msg);

                        AddMessaggeToLogView(msg, TypeMessage.Error);
                    }else
                    {
                        msg = $"Response Check Registration Request: ok";
                        Serilog.Log.Information(msg);
                        AddMessaggeToLogView(msg, TypeMessage.Information);
                    }
                    }
            }
            catch (Exception ex)
            {
                string msg = ExceptionFormatter.LogException(ex, $"Impossible Send Check Registration Request");
                Serilog.Log.Error(msg);
                AddMessaggeToLogView(msg, TypeMessage.Error);

                isOkRequest = false;
                result.Item1 = string.Empty;
            }

            return (isOkRequest, result.Item1);
        }
        #endregion

        public string GetServiceExecutablePath(string pathInstallation)
        {
            // The path is joined with a literal backslash, so a path that already ends in a
            // backslash gets a doubled separator.
            return $"{pathInstallation}\\Agent.exe";
        }

        public void GetInfoRegistration(string pathInstallation, 
            out string nodeGuid, 
            out string nodeLicense, 
            out string pIva, 
            out bool isEnabledAutomaticRegistration,
            out bool isFolderConfigurateProperly, 
            out string infoRegistration)
        {
            // Derives three outcomes from the stored registration data. A node is registered when
            // NodeGuid is neither empty nor the text of Guid.Empty. An unregistered node with
            // ready folders enables automatic registration, and one with missing or invalid
            // folders does not.
            NodeInfoRegistrationModel nodeInfoRegistrationModel =  NodeInfoRegistrationManager.LoadNodeInfoRegistration(pathInstallation);

            nodeGuid = nodeInfoRegistrationModel.NodeGuid;
            nodeLicense = nodeInfoRegistrationModel.NodeLicense;
            pIva = nodeInfoRegistrationModel.PartitaIva;

            // This flag turns false only when the folders are checked and not configured properly.
            isFolderConfigurateProperly = true;


            //Controlla se il nodo risulta Registrato
            if (nodeInfoRegistrationModel.NodeGuid != Guid.Empty.ToString() && !String.IsNullOrEmpty(nodeInfoRegistrationModel.NodeGuid))
            {
                // A registered node skips the folder check, so isFolderConfigurateProperly stays
                // true even if its folders no longer exist.
                var info = $"Agent Registered on Datum Server\r\nNodeName={nodeInfoRegistrationModel.NodeName}\r\nNodeGuid={nodeInfoRegistrationModel.NodeGuid}";
                infoRegistration = info;
                isEnabledAutomaticRegistration = false;
            }
            else
            {
                //Controlla se foldersIn e foldersOut sono configurate correttamente
                if (nodeInfoRegistrationModel.FoldersIn.Count == 0 || nodeInfoRegistrationModel.FoldersOut.Count == 0)
                {
                    infoRegistration = $"Folders not configured properly - Impossible start automatic registration";
                    isEnabledAutomaticRegistration = false;
                    isFolderConfigurateProperly = false;
                }
               
                else
                {
                    // The stored folders go through the same rules CheckFolders applies to user
                    // input, including that each exists on disk now. This branch reads
                    // FoldersOut[1], so it needs at least two output entries.
                    var folderCheckResult = CheckFolders(
                       nodeInfoRegistrationModel.FoldersIn[0].ClientFolder,
                       nodeInfoRegistrationModel.FoldersIn[0].StandardFolder,
                       nodeInfoRegistrationModel.FoldersOut[0].ClientFolder,
                       nodeInfoRegistrationModel.FoldersOut[0].StandardFolder,
                       nodeInfoRegistrationModel.FoldersOut[1].ClientFolder,
                       nodeInfoRegistrationModel.FoldersOut[1].StandardFolder);

                    if (folderCheckResult.IsSuccess)
                    {
                        // Only this case enables automatic registration.
                        infoRegistration = "You must register Agent - Click Apply to start automatic registration";
                        isEnabledAutomaticRegistration = true;
                        isFolderConfigurateProperly = true;
                    }
                    else
                    {
                        infoRegistration = $"Folders not configured properly - Impossible start automatic registration";
                        isEnabledAutomaticRegistration = false;
                        isFolderConfigurateProperly = false;
                    }
                }

            }
        }

        /// <summary>
        /// Checks in two steps. First nodeLicense must not be null, empty or whitespace; then nl is
        /// trimmed in place and checked for banned characters. nl therefore comes back to the
        /// caller in trimmed form. Each failure is logged and shown in the log view with the
        /// nodeLicense text.
        /// </summary>
        public bool CheckNodeLicense(string nodeLicense, ref string nl)
        {
            string msg = string.Empty;
            if (String.IsNullOrEmpty(nodeLicense) || String.IsNullOrWhiteSpace(nodeLicense))
            {
                msg = $"NodeLicense \"{nodeLicense}\" not correct!!";
                Serilog.Log.Error(msg);
                AddMessaggeToLogView(msg, TypeMessage.Error);
                
                return false;
            }

            if (!this.IsCorrectedNodeLicenseFormat(ref nl))
            {
                msg = $"NodeLicense \"{nodeLicense}\" not correct. Please contact support";
                Serilog.Log.Error(msg);
                AddMessaggeToLogView(msg, TypeMessage.Error);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Trims only leading and trailing space characters through ref, then rejects the result if
        /// it still holds a tab, DLE, DC3 or space. For example, " AB12 " becomes "AB12" and
        /// passes, while "AB 12" keeps its inner space and fails. A tab at either end is not
        /// trimmed, so it fails. Newlines are neither trimmed nor rejected.
        /// </summary>
        private bool IsCorrectedNodeLicenseFormat(ref string nodeLicense)
        {
            char tab = (char)09; //ASCII table Tab
            char DLE = (char)0x10; // ASCII table DLE
            char DC3 = (char)0x13; //ASCII table DC3
            char space = (char) 0x20; //ASCII table space

            nodeLicense = nodeLicense.TrimStart(new char[] {' '});
            nodeLicense = nodeLicense.TrimEnd(new char[] { ' ' });

            return (!nodeLicense.Contains(tab) &&
                   !nodeLicense.Contains(DLE) &&
                   !nodeLicense.Contains(DC3) &&
                   !nodeLicense.Contains(space));
        }

        #region InstallUninstall NodeLicense METHODS

        /// <summary>
        /// Registers the service. Only on success does it wait two seconds, set the start type,
        /// query the status and publish the display name and description for the agent at index.
        /// The status string from GetStatusService is not used. A failed registration returns false
        /// and skips all of those steps.
        /// </summary>
        public async Task<bool> RegisterService(string serviceName, 
                                                string serviceDisplayName, 
                                                string serviceDescription,
                                               string serviceExecutablePath,
                                               string selectedStartTypeService,
                                               int index,
                                               string accountName,
                                               string password)
        {
            // The executable path is passed second here, ahead of the display name and
            // description, matching WindowsServiceManager's parameter order rather than this
            // method's.
            bool ris = await WindowsServiceManager.RegisterService(serviceName,
                serviceExecutablePath,
                serviceDisplayName,
                serviceDescription,
                accountName,
                password);

            if (ris) {

                await Task.Delay(2000);
                await WindowsServiceManager.UpdateStartType(serviceName, selectedStartTypeService);
                this.GetStatusService(serviceName);
                SendAgentInfo(serviceDisplayName + "\n" + serviceDescription, index);
            }

            return ris;
        }

        public string GetStatusService(string serviceName)
        {
            // Null when the service does not exist, because CheckService returns null in that case.
            return WindowsServiceManager.CheckService(serviceName)?.ToString();
        }

      

        
        /// <summary>
        /// Aggiorna Agent05 passato in input con l'attuale versione di Agent00 radice
        /// note: accede alla cartella condivisa di Admin00
        /// </summary>
        /// <param name="pathRootAgent">pathRootAgent</param>
        /// <param name="pathAgent">Agent05 radice</param>
        public async Task UpdateAgent(string pathRootAgent, string pathAgent, string nodeGuid, string agentVersion)
        {
            // Both checks use IsExistRootAgent, once for the root and once for the target, and
            // both throw before anything is copied.
            if (!Duplicator.IsExistRootAgent(pathRootAgent))
                throw new Exception($"Root Agent is Not present");

            if (!Duplicator.IsExistRootAgent(pathAgent))
                throw new Exception($"Agent is Not present {pathAgent}");

            Duplicator.UpdateAgent(pathRootAgent, pathAgent);

            // After the copy, the new version is reported to the server. That request catches its
            // own errors, so a failed notification does not fail the update.
            await SendRefreshGroupForAgentAsync(nodeGuid, agentVersion);
        }

        public async Task StartService(string serviceName, int index)
        {
            // The status sent is the state the service reaches: NotCompleted when there is no such
            // service.
            WindowsServiceManager.StartService(serviceName, 4000);

            ServiceControllerStatus? statusService = null;
            // CheckService runs on a thread-pool thread after StartService returns.
            await Task.Run(
                () =>
            {
                statusService = WindowsServiceManager.CheckService(serviceName);
            });

            // Any status other than Running is sent as Stopped; StartPending, for example, is
            // reported as Stopped.
            this.SendAgentStatus(statusService == null ? StatusAgent.NotCompleted : statusService == ServiceControllerStatus.Running ? StatusAgent.Running : StatusAgent.Stopped, index);
        }

        public void SendAgentStatus(StatusAgent status, int index)
        {
            // The enum is sent as its int value.
            EventAggregator.EventAggregator.GetInstance().SendMessage(new ChangeStatusAgentMessage() { Status = (int)status, Index = index});
        }
        #endregion

        #region Request METHODS
        /// <summary>
        /// Posts nodeGuid and agentVersion to agent/refreshGroups without a token and only logs the
        /// outcome. Nothing is returned and every exception is caught, so callers cannot tell
        /// whether it succeeded.
        /// </summary>
        public async Task SendRefreshGroupForAgentAsync(string nodeGuid, string agentVersion)
        {
            try
            {
                var jsonBody = new JObject();
                jsonBody["nodeGuid"] = nodeGuid;
                jsonBody["agentVersion"] = agentVersion;

                StringContent content =
                    new StringContent(jsonBody.ToString(), System.Text.Encoding.UTF8, "application/json");

                string completeServerUriPath =
                    $"{_environments.ServerDirectoryRestUriPath}/agent/refreshGroups";

                Uri uri = new Uri(completeServerUriPath);

                var msg = $"Send Refresh Groups Request";
                Serilog.Log.Information(msg);
                AddMessaggeToLogView(msg, TypeMessage.Information);

                var result = await this.PostURIAsync(uri, content);
                if (result.Item2 != HttpStatusCode.OK)
                {
                    msg = $"Response Refresh Groups Request: ERROR";
                    Serilog.Log.Error(msg);
                    AddMessaggeToLogView(msg, TypeMessage.Error);
                }
                else
                {
                    msg = $"Response Refresh Groups Request: ok";
                    Serilog.Log.Information(msg);
                    AddMessaggeToLogView(msg, TypeMessage.Information);
                }
            }
            catch (Exception ex)
            {
                string msg = ExceptionFormatter.LogException(ex, $"ERROR Send Refresh Groups Request");
                Serilog.Log.Error(msg);
                AddMessaggeToLogView(msg, TypeMessage.Error);
            }
        }
        #endregion
    }
}
