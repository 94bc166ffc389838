/*
 * Command-line tool that reads a JSON settings file, validates it, clones the root agent
 * installation found on this machine, writes account and folder settings into the clone, obtains
 * an access token, registers the node on the platform and installs the clone as a Windows service.
 * Main sets up logging and rejects bad arguments or unreadable files, then hands off to Process,
 * which runs the steps in a fixed order and returns false at the first failure. From the clone
 * onward, each checked failure and any exception delete the cloned folder through
 * RollbackAgentCreation. The static logger is shared with AddLogHandler, which receives messages
 * raised elsewhere through the event aggregator. Handled failures wait for a key press and exit
 * with -1, and success exits with 0.
 */
using AgentManager.BLL.EventAggregator;
using AgentManager.BLL.Models;
using AgentManager.BLL.Services;
using AgentManager.BLL.Tools;
using AgentManager.BLL.ViewModels;
using AgentRegisterTool.Models;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace AgentRegisterTool
{
    class Program
    {
        #region members
        /// <summary>
        /// Assigned in Process just before the parameter check; no other shown method reads it.
        /// </summary>
        private static AgentRegisterService agentRegisterService = null;
        /// <summary>
        /// Shared by Main, the helpers and AddLogHandler, so it must be built before Process
        /// registers AddLogHandler, because that handler writes through this field.
        /// </summary>
        private static Logger logger;
        #endregion

        #region entry point
        /// <summary>
        /// Returns 0 only when Process succeeds and -1 on a wrong argument count, a missing or
        /// unparsable settings file, or a false result from Process. An exception rethrown by
        /// Process is not caught here, so it ends the program without the key-press wait.
        /// </summary>
        static async Task<int> Main(string[] args)
        {
            //logger init
            logger = new LoggerConfiguration()
                    .MinimumLevel.Debug()
                    .WriteTo.File(
                        path: "Logs/log-.txt",
                        rollingInterval: RollingInterval.Day, // creazione di nuovo file tutti i giorni
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                        flushToDiskInterval: TimeSpan.FromSeconds(1) //scrittura ogni secondo per evitare perdita di dati in caso di crash
                    )
                    .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                    .CreateLogger();

            //usage help
            if (args.Length != 1)
            {
                logger.Write(LogEventLevel.Error, Usage());
                WaitForExit();
                return -1;
            }

            //parameter file check
            string paramFile = args[0];
            if (!File.Exists(paramFile))
            {
                logger.Write(LogEventLevel.Error, $"Il file {paramFile} non esiste");
                WaitForExit();
                return -1;
            }

            //param file deserialization
            AgentConfig agentConfig;
            try
            {
                // Every backslash is doubled before parsing so that Windows paths written with
                // single backslashes in the settings file become valid JSON escapes. A file that
                // already doubles them ends up with four, which JSON reads back as two backslashes
                // per separator. An empty file holds no settings, and is an error too.
                agentConfig = Newtonsoft.Json.JsonConvert.DeserializeObject<AgentConfig>(File.ReadAllText(paramFile).Replace("\\", "\\\\")) ?? throw new InvalidDataException(paramFile);
            }
            catch
            {
                // Reached for any read or parse exception and for the null result; the exception
                // itself is not logged, only the file name.
                logger.Write(LogEventLevel.Error, $"Errore durante la lettura del file {paramFile}");
                WaitForExit();
                return -1;
            }

            //begin
            bool ret = await Process(agentConfig, logger);
            if (!ret)
            {
                WaitForExit();
                return -1;
            }
            return 0;
        }
        #endregion

        #region private methods

        #region helpers
        /// <summary>
        /// CodeBase is a file URI rather than a plain path, and Path.GetFileName keeps the text
        /// after its last separator, which is the executable's file name.
        /// </summary>
        private static string Usage()
        {
            //nome dell'app .exe
            string exeFullpathName = Assembly.GetExecutingAssembly().CodeBase;
            string exeName = Path.GetFileName(exeFullpathName);                // es.: AgentRegisterTool.exe

            return $"Usare {exeName} <json_configuration_file>";
        }

        /// <summary>
        /// Translates the message type into a Serilog level; any TypeMessage value not listed keeps
        /// the Information default.
        /// </summary>
        private static void AddLogHandler(AddLogMessage obj)
        {
            LogEventLevel eventLogLevel = LogEventLevel.Information;
            switch (obj.Type)
            {
                case TypeMessage.Success: eventLogLevel = LogEventLevel.Information; break;
                case TypeMessage.Warning: eventLogLevel = LogEventLevel.Warning; break;
                case TypeMessage.Error: eventLogLevel = LogEventLevel.Error; break;
            }

            logger.Write(eventLogLevel, obj.Message);
        }
        #endregion

        #region logic
        /// <summary>
        /// The order matters: validation and folder checks run before anything is written, and the
        /// clone is made only after every check passes. Before the clone, a failure just returns
        /// false; after it, the clone is deleted before returning. The logger parameter is the same
        /// instance as the static field, passed in from Main.
        /// </summary>
        private static async Task<bool> Process(AgentConfig agentConfig, Logger logger)
        {
            // A key missing from the application configuration yields null here, and that null is
            // passed on to the folder check and the folder save.
            var appSettings = ConfigurationManager.AppSettings;
            // iscrizione handler per log
            EventAggregator.GetInstance().RegisterHandler<AddLogMessage>(AddLogHandler);

            // controllo che esiste almeno un agent
            string agentFolderInstallation = PackageLoader.LoadAgentFolderInstallation();
            if (string.IsNullOrEmpty(agentFolderInstallation))
            {
                logger.Write(LogEventLevel.Error, $"Necessaria l'installazione di almeno un agent.");
                return false;
            }

            //parametri
            PrintParams(agentConfig);
            agentRegisterService = new AgentRegisterService();
            if (!CheckParams(agentConfig)) return false;

            //controllo licenza nodo
            string nodeLicense = agentConfig.NodeLicense;
            // The service may rewrite the license through the ref argument, and the rewritten
            // value, not the one from the file, is stored back and used for registration.
            if (!agentRegisterService.CheckNodeLicense(agentConfig.NodeLicense, ref nodeLicense))
            {
                return false;
            }
            agentConfig.NodeLicense = nodeLicense;

            //creazione cartelle se non esistono
            bool foldersCreated = agentRegisterService.CreateFoldersIfNotExist(new List<string>() { agentConfig.FolderIn, agentConfig.FolderOut1, agentConfig.FolderOut2 });
            if (!foldersCreated)
            {
                return false;
            }

            // controllo i folder selezionati
            FolderCheckResult checkFolderResult = AgentRegisterService.CheckFolders(
                    agentConfig.FolderIn, appSettings["standardFolderInput01"],
                    agentConfig.FolderOut1, appSettings["standardFolderOutput01"],
                    agentConfig.FolderOut2, appSettings["standardFolderOutput02"]);
            if (!checkFolderResult.IsSuccess)
            {
                logger.Write(LogEventLevel.Error, checkFolderResult.Message);
                return false;
            }

            // controllo che la scelta dei folder in/out sia consentita
            bool checkFoldersResult = agentRegisterService.CompareFoldersWithOtherInstallations(agentFolderInstallation, agentConfig.FolderIn, agentConfig.FolderOut1, agentConfig.FolderOut2);
            if (!checkFoldersResult)
            {
                string msg = $"Impossible Save In/Out Folders \"{agentFolderInstallation}\": conflict with other folders";
                logger.Write(LogEventLevel.Error, msg);
                return false;
            }

            // carico la lista degli agent esistenti
            List<AgentListViewModel> agentsList = agentRegisterService.RefreshListAgents(agentFolderInstallation);

            // la procedura di nuovo node prevede di clonare la root
            AgentListViewModel rootAgent = agentsList.FirstOrDefault(a => a.IsRoot);
            // rootAgent is null when no listed agent has IsRoot set; nothing is cloned then.
            if (rootAgent == null)
            {
                logger.Write(LogEventLevel.Error, $"Agent root non trovato in {agentFolderInstallation}.");
                return false;
            }
            // From here on the clone exists on disk, so every exit below either deletes
            // agentCreated.PathInstallation or ends in success.
            AgentInfo agentCreated = agentRegisterService.NewAgentDuplicator(rootAgent.PathInstallation);
            try
            {
                // aggiorno file di configurazione (username, password)
                if (!ConfigurationInfoManager.UpdateNodeServiceFileUsernameAndPassword(agentCreated.PathInstallation, agentConfig.AccountName, agentConfig.Password))
                {
                    try
                    {
                        RollbackAgentCreation(agentCreated.PathInstallation); // attenzione se ridondanza chiamata con questo
                    }
                    catch (Exception ex)
                    {
                        logger.Write(LogEventLevel.Error, ex, "Rollback installazione nodo non riuscito");
                    }
                    return false;
                }

                //salvataggio cartelle di input/output selezionati
                bool saveFolderRis = await agentRegisterService.SaveInOutFolders(agentCreated.PathInstallation,
                    agentConfig.FolderIn, appSettings["standardFolderInput01"],
                    agentConfig.FolderOut1, appSettings["standardFolderOutput01"],
                    agentConfig.FolderOut2, appSettings["standardFolderOutput02"]);
                if (!saveFolderRis)
                {
                    try
                    {
                        RollbackAgentCreation(agentCreated.PathInstallation); // attenzione se ridondanza chiamata con questo
                    }
                    catch (Exception ex)
                    {
                        logger.Write(LogEventLevel.Error, ex, "Rollback installazione nodo non riuscito");
                    }
                    return false;
                }

                // token chiamate api
                string _token = "";
                if (string.IsNullOrEmpty(_token))
                {
                    // Item1 reports whether the request succeeded and Item2 carries the token;
                    // without a token the clone is removed, since registration cannot be called.
                    var tokenResponse = await agentRegisterService.SendGetAccessTokenAsync();
                    if (tokenResponse.Item1 /* done */) _token = tokenResponse.Item2;
                    else
                    {
                        try
                        {
                            RollbackAgentCreation(agentCreated.PathInstallation); // attenzione se ridondanza chiamata con questo
                        }
                        catch (Exception ex)
                        {
                            logger.Write(LogEventLevel.Error, ex, "Rollback installazione nodo non riuscito");
                        }
                        return false;
                    }
                }

                // private iva agent creation
                string pIva = agentRegisterService.GetPartitaIvaAgentRegistration(rootAgent.PathInstallation);

                string agentVersion = agentRegisterService.GetAgentVersion(agentCreated.PathInstallation);

                // registrazione cliente su piattaforma
                NodeRegistrationData registrationData = await agentRegisterService.StartRegistrationAsync(_token,
                    agentVersion, agentCreated.PathInstallation,
                    agentConfig.NodeLicense, pIva);
                if (registrationData.IsSuccess)
                {
                    // registrazione servizio
                    string serviceExecutablePath = agentRegisterService.GetServiceExecutablePath(agentCreated.PathInstallation);
                    // Spaces are stripped from the header to form the service name, so a header of
                    // "Node Agent 2" gives "NodeAgent2".
                    string serviceName = agentCreated.Header.Replace(" ", "");
                    bool registerServiceResult = await agentRegisterService.RegisterService(
                        serviceName,
                        agentConfig.ServiceDisplayName,
                        agentConfig.ServiceDescription,
                        serviceExecutablePath,
                        agentConfig.ServiceStartupType,
                        agentCreated.Index,
                        agentConfig.AccountName,
                        agentConfig.Password);
                    // The cloned installation is rolled back; the node stays registered online, as
                    // the library has no request that removes it.
                    if (!registerServiceResult)
                    {
                        try
                        {
                            RollbackAgentCreation(agentCreated.PathInstallation);
                        }
                        catch (Exception ex)
                        {
                            logger.Write(LogEventLevel.Error, ex, "Rollback installazione nodo non riuscito");
                        }
                        return false;
                    }

                    // This is an exact, case-sensitive string match, so a startup type that passed
                    // CheckParams as a numeric string such as "2" installs the service but does
                    // not start it here. The result of StartService is not checked, and success is
                    // logged either way.
                    if (agentConfig.ServiceStartupType == "Automatic")
                        await agentRegisterService.StartService(serviceName, agentCreated.Index);

                    logger.Write(LogEventLevel.Information, $"Registrazione completata con successo.");
                    return true;
                }
                else
                {
                    try
                    {
                        RollbackAgentCreation(agentCreated.PathInstallation); // attenzione se ridondanza chiamata con questo
                    }
                    catch (Exception ex)
                    {
                        logger.Write(LogEventLevel.Error, ex, "Rollback installazione nodo non riuscito");
                    }
                    return false;
                }
            }
            catch (Exception)
            {
                try
                {
                    // Any exception after the clone deletes the cloned folder and is then
                    // rethrown. Failures inside the rollback itself are logged, not thrown, so that
                    // they do not hide the original exception.
                    RollbackAgentCreation(agentCreated.PathInstallation);
                }
                catch (Exception ex)
                {
                    logger.Write(LogEventLevel.Error, ex, "Rollback installazione nodo non riuscito");
                }

                // A bare throw keeps the original stack trace; Main does not catch it.
                throw;
            }
        }

        /// <summary>
        /// Deletes the folder and everything under it; Directory.Delete throws if the folder is
        /// missing or a file in it is locked, which is why each caller wraps this call and logs the
        /// error.
        /// </summary>
        private static void RollbackAgentCreation(string installationPath)
        {
            logger.Information("Rollback installazione nodo");
            Directory.Delete(installationPath, true);
        }

        private static void PrintParams(AgentConfig agentConfig)
        {
            logger.Write(LogEventLevel.Information, $"PARAMETRI INSERITI");
            logger.Write(LogEventLevel.Information, $"NodeLicense: {agentConfig.NodeLicense}");
            logger.Write(LogEventLevel.Information, $"FolderIn: {agentConfig.FolderIn}");
            logger.Write(LogEventLevel.Information, $"FolderOut1: {agentConfig.FolderOut1}");
            logger.Write(LogEventLevel.Information, $"FolderOut2: {agentConfig.FolderOut2}");
            logger.Write(LogEventLevel.Information, $"ServiceDisplayName: {agentConfig.ServiceDisplayName}");
            logger.Write(LogEventLevel.Information, $"ServiceDescription: {agentConfig.ServiceDescription}");
            logger.Write(LogEventLevel.Information, $"ServiceStartupType: {agentConfig.ServiceStartupType}");
        }

        /// <summary>
        /// Collects every problem before returning, so a single run reports all missing or invalid
        /// fields instead of stopping at the first one.
        /// </summary>
        private static bool CheckParams(AgentConfig agentConfig)
        {
            List<string> errorMessages = new List<string>();

            if (string.IsNullOrEmpty(agentConfig.NodeLicense))
                errorMessages.Add("NodeLicense non indicata");

            if (string.IsNullOrEmpty(agentConfig.FolderIn))
                errorMessages.Add("FolderIn non indicata");

            if (string.IsNullOrEmpty(agentConfig.FolderOut1))
                errorMessages.Add("FolderOut1 non indicata");

            if (string.IsNullOrEmpty(agentConfig.FolderOut2))
                errorMessages.Add("FolderOut2 non indicata");

            // Enum.TryParse fails on null or unknown names, and IsDefined also rejects numeric
            // strings with no matching member, such as "99", which TryParse alone would accept.
            if (!(Enum.TryParse(agentConfig.ServiceStartupType, out ServiceStartupType startupType) && Enum.IsDefined(typeof(ServiceStartupType), startupType)))
                errorMessages.Add("ServiceStartupType non indicato o non valido");


            if (errorMessages.Count > 0)
            {
                foreach (string message in errorMessages)
                    logger.Write(LogEventLevel.Error, message);
            }

            return errorMessages.Count == 0;
        }

        /// <summary>
        /// Only failure paths call this; it blocks until a key is pressed, and Console.ReadKey
        /// throws when console input is redirected.
        /// </summary>
        private static void WaitForExit()
        {
            Console.WriteLine("Premi un tasto per uscire.");
            Console.ReadKey(); // attendi che utente prema un tasto
        }
        #endregion

        #endregion
    }
}
