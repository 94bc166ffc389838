/*
 * Drives Windows services from outside: sc.exe runs the create, delete, config, getdisplayname and
 * qdescription commands, ServiceController queries and changes the running state, and WMI reads
 * the start mode. The class holds no fields, and each call works out the sc.exe path again from
 * configuration. Most public operations log to Serilog, and many also publish an AddLogMessage
 * through the EventAggregator singleton. Failures are caught and turned into false, null or an
 * empty string, so callers test the return value rather than catch. The one exception is the
 * OperationCanceledException handler in RunProcessAsync, which returns -1; the callers then report
 * that value as a nonzero exit code.
 */
using System;
using System.ServiceProcess;
using System.Threading.Tasks;
using Serilog;
using System.Management;
using System.Text.RegularExpressions;
using AgentManager.BLL.EventAggregator;
using System.Diagnostics;
using RunProcessAsTask;
using System.Threading;
using System.Configuration;
using System.IO;

namespace AgentManager.BLL.Tools
{
    public static class WindowsServiceManager
    {
        /// <summary>
        /// Returns true only when "sc create" exits with 0. The description step that follows does
        /// not affect the result.
        /// </summary>
        public static async Task<bool> RegisterService(string serviceName, string executablePath, string displayName, string description, string accountName, string password)
        {
            string msg = "";
            bool success = true;

            msg = $"RegisterService \"{serviceName}\"";
            Serilog.Log.Information(msg);
            EventAggregator.EventAggregator.GetInstance().SendMessage(new AddLogMessage() { Type = TypeMessage.Information, Message = msg, Date = DateTime.Now });

            try
            {
                string arguments = "";
                // Account and password are left out only when both are empty, so sc.exe falls back
                // to its default account. If either one is given, both are passed; for example,
                // accountName "svc" and an empty password produce obj= "svc" password= "". The
                // space after each "=" is part of the syntax sc.exe expects.
                if (string.IsNullOrEmpty(accountName) && string.IsNullOrEmpty(password))
                    arguments = $"create {serviceName} binPath= \"{executablePath}\" DisplayName= \"{displayName}\"";
                else
                    arguments = $"create {serviceName} binPath= \"{executablePath}\" DisplayName= \"{displayName}\" obj= \"{accountName}\" password= \"{password}\"";

                // A timeout makes RunProcessAsync return -1, which is nonzero and so is reported
                // as a failed registration.
                int exitCode = await RunProcessAsync(arguments, TimeSpan.FromSeconds(3));
                if (exitCode != 0)
                {
                    msg = ExceptionFormatter.LogSystemError(exitCode, $"Impossible RegisterService \"{serviceName}\"");
                    Log.Error(msg);
                    // For exit code 1057 the account name is logged as well; the password is not.
                    if (exitCode == 1057)
                        Log.Information("User: " + accountName);

                    EventAggregator.EventAggregator.GetInstance().SendMessage(new AddLogMessage() { Type = TypeMessage.Error, Message = msg, Date = DateTime.Now });
                    success = false;
                }
                else
                {
                    // Runs only after a successful create. Its exit code is discarded, so a failed
                    // description still leaves success true.
                    await RunProcessAsync($"description {serviceName} \"{description}\"", TimeSpan.FromSeconds(3));
                }
            }
            catch (Exception ex)
            {
                msg = ExceptionFormatter.LogException(ex, $"Impossible RegisterService \"{serviceName}\"");
                Serilog.Log.Error(msg);
                EventAggregator.EventAggregator.GetInstance().SendMessage(new AddLogMessage() { Type = TypeMessage.Error, Message = msg, Date = DateTime.Now });
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Returns true only when "sc delete" exits with 0.
        /// </summary>
        public static async Task<bool> UnRegisterService(string serviceName)
        {
            string msg = "";
            bool success = true;

            msg = $"UnRegisterService \"{serviceName}\"";
            Serilog.Log.Information(msg);
            EventAggregator.EventAggregator.GetInstance().SendMessage(new AddLogMessage() { Type = TypeMessage.Information, Message = msg, Date = DateTime.Now });

            try
            {
                // This fixed 10-second delay runs before the delete on every call, so each call
                // lasts at least 10 seconds, even for a service that does not exist.
                await Task.Delay(10000);

                int exitCode = await RunProcessAsync($"delete {serviceName}", TimeSpan.FromSeconds(3));
                if (exitCode != 0)
                {
                    msg = ExceptionFormatter.LogSystemError(exitCode, $"Impossible UnRegisterService \"{serviceName}\"");
                    Serilog.Log.Error(msg);
                    EventAggregator.EventAggregator.GetInstance().SendMessage(new AddLogMessage() { Type = TypeMessage.Error, Message = msg, Date = DateTime.Now });
                    success = false;
                }
            }
            catch (Exception ex)
            {
                msg = ExceptionFormatter.LogException(ex, $"Impossible UnRegisterService \"{serviceName}\"");
                Serilog.Log.Error(msg);
                EventAggregator.EventAggregator.GetInstance().SendMessage(new AddLogMessage() { Type = TypeMessage.Error, Message = msg, Date = DateTime.Now });
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Waits the full timeout on the calling thread, then reads all of standard output.
        /// ReadToEnd returns only once sc.exe closes the stream, so a zero timeout still gets the
        /// whole output; the exit code is read once sc.exe has exited.
        /// </summary>
        public static async Task<ResultProcess> RunProcess(string arguments, TimeSpan timeout)
        {
            string scPath = GetSCFullPath();
            var info = new ProcessStartInfo(scPath);
            info.Arguments = arguments;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;

            using (Process processResult = Process.Start(info))
            {
                Thread.Sleep(timeout);

                string output = processResult.StandardOutput.ReadToEnd();
                // Standard output is read before waiting, so the child process cannot stall on a
                // full output pipe. ExitCode can only be read once the process has exited.
                processResult.WaitForExit();
                return new ResultProcess(processResult.ExitCode, output);
            }
        }


        /// <summary>
        /// Returns the sc.exe exit code, or -1 when the timeout passes before sc.exe finishes.
        /// Output is not redirected here, so callers get the exit code only.
        /// </summary>
        public static async Task<int> RunProcessAsync(string arguments, TimeSpan timeout)
        {
            string scPath = GetSCFullPath();
            var processStartInfo = new ProcessStartInfo
            {
                FileName = scPath,
                Arguments = arguments
            };

            processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            processStartInfo.UseShellExecute = false;
            processStartInfo.CreateNoWindow = true;

            try
            {
                // The countdown starts when the token source is constructed. With 3 seconds, the
                // token cancels 3 seconds after this line, whether or not sc.exe has started by
                // then.
                using (var cancellationTokenSource = new CancellationTokenSource(timeout))
                {
                    ProcessResults processResults = await RunProcessAsTask.ProcessEx.RunAsync(processStartInfo, cancellationTokenSource.Token);
                    return processResults.ExitCode;
                }
            }
            catch (OperationCanceledException)
            {
                // This goes to the console only, not to Serilog or the aggregator. Callers see -1
                // and log their own error.
                Console.WriteLine("Timeout of {0} hit while trying to run {1} {2}", timeout, scPath, arguments);
                return -1;
            }
        }

        /// <summary>
        /// Sets the start type through "sc config"; see ConvertStartTypeServiceString for the
        /// values it accepts.
        /// </summary>
        public static async Task<bool> UpdateStartType(string serviceName, string startType)
        {
            string msg = "";
            bool success = true;

            msg = $"UpdateStartType \"{serviceName}\"";
            Serilog.Log.Information(msg);
            EventAggregator.EventAggregator.GetInstance().SendMessage(new AddLogMessage() { Type = TypeMessage.Information, Message = msg, Date = DateTime.Now });

            try
            {
                int exitCode = await RunProcessAsync($"config {serviceName} start= {ConvertStartTypeServiceString(startType)}", TimeSpan.FromSeconds(3));
                // Exit code 1060 counts as success as well as 0, so only other codes return false.
                if (exitCode != 0 && exitCode != 1060)
                {
                    msg = ExceptionFormatter.LogSystemError(exitCode, $"Impossible UpdateStartType \"{serviceName}\"");
                    Serilog.Log.Error(msg);
                    EventAggregator.EventAggregator.GetInstance().SendMessage(new AddLogMessage() { Type = TypeMessage.Error, Message = msg, Date = DateTime.Now });
                    success = false;
                }
            }
            catch (Exception ex)
            {
                msg = ExceptionFormatter.LogException(ex, $"Impossible UpdateStartType \"{serviceName}\"");
                Serilog.Log.Error(msg);
                EventAggregator.EventAggregator.GetInstance().SendMessage(new AddLogMessage() { Type = TypeMessage.Error, Message = msg, Date = DateTime.Now });
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Matches exactly and is case-sensitive: "Automatic" becomes "auto" and "Manual" becomes
        /// "demand". Any other value, such as "automatic" or "Disabled", becomes "", which sends
        /// "start= " with nothing after it to sc.exe.
        /// </summary>
        private static string ConvertStartTypeServiceString(string startType)
        {
            switch (startType)
            {
                case "Automatic":
                    return "auto";
                case "Manual":
                    return "demand";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Returns the current status, or null when reading Status throws; that exception is logged
        /// to Serilog but not published to the aggregator.
        /// </summary>
        public static ServiceControllerStatus? CheckService(string serviceName)
        {
            ServiceControllerStatus? result = null;
            using (var service = new ServiceController(serviceName))
            {
                try
                {
                    result = service.Status;
                }
                catch (Exception ex)
                {
                    string msg = ExceptionFormatter.LogException(ex, $"Impossible CheckService \"{serviceName}\"");
                    Serilog.Log.Error(msg);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns null when the WMI lookup throws or the text does not parse as a
        /// ServiceStartMode.
        /// </summary>
        public static ServiceStartMode? CheckStartTypeService(string serviceName)
        {
            ServiceStartMode? result = null;
            try
            {
                string _startType = GetStartType(serviceName);
                // An empty string, returned when WMI finds no such service, makes Enum.Parse
                // throw. The catch then logs it and the method returns null.
                result = (ServiceStartMode)Enum.Parse(typeof(ServiceStartMode), _startType);
            }
            catch (Exception ex)
            {
                string msg = ExceptionFormatter.LogException(ex, $"Impossible CheckStartTypeService \"{serviceName}\"");
                Serilog.Log.Error(msg);
            }
            return result;
        }

        /// <summary>
        /// Returns the display name parsed from sc.exe output, or an empty string on error or when
        /// nothing matches.
        /// </summary>
        public static async Task<string> GetDisplayName(string serviceName)
        {
            string msg = "";
            string result = string.Empty;

            msg = $"GetDisplayName \"{serviceName}\"";
            Serilog.Log.Information(msg);

            try
            {
                // A zero timeout means no wait before reading; RunProcess's ReadToEnd still
                // collects the whole output.
                ResultProcess processResult = await RunProcess($"getdisplayname {serviceName}", TimeSpan.FromSeconds(0));
                // Exit code 1060 also reaches the parsing branch. When no output line matches,
                // Groups[2].Value is empty and the result is "".
                if (processResult.ExitCode != 0 && processResult.ExitCode != 1060)
                {
                    msg = ExceptionFormatter.LogSystemError(processResult.ExitCode, $"Impossible GetDisplayName \"{serviceName}\"");
                    Serilog.Log.Error(msg);
                    EventAggregator.EventAggregator.GetInstance().SendMessage(new AddLogMessage() { Type = TypeMessage.Error, Message = msg, Date = DateTime.Now });
                }
                else
                {
                    // Either label spelling is accepted. For a line "Name = My Service", group 2
                    // captures "My Service"; the " +" consumes every space after "=".
                    Regex reg = new Regex(@".*(Name|Nome) = +(.*)");
                    var match = reg.Match(processResult.StandardOutput);
                    // "." does not match "\n", so the capture ends at the end of the line. Trim
                    // removes the trailing "\r" and any spaces.
                    result = match.Groups[2].Value.Trim();
                }
            }
            catch (Exception ex)
            {
                msg = ExceptionFormatter.LogException(ex, $"Impossible GetDisplayName \"{serviceName}\"");
                Serilog.Log.Error(msg);
                EventAggregator.EventAggregator.GetInstance().SendMessage(new AddLogMessage() { Type = TypeMessage.Error, Message = msg, Date = DateTime.Now });
                result = string.Empty;
            }

            return result;
        }

        /// <summary>
        /// Returns the description parsed from sc.exe output, or an empty string on error or when
        /// nothing matches.
        /// </summary>
        public static async Task<string> GetDescription(string serviceName)
        {
            string msg = "";
            string result = string.Empty;

            msg = $"GetDescription \"{serviceName}\"";
            Serilog.Log.Information(msg);

            try
            {
                // Sleeps 1 second on the calling thread before reading the output.
                ResultProcess processResult = await RunProcess($"qdescription {serviceName}", TimeSpan.FromSeconds(1));
                if (processResult.ExitCode != 0 && processResult.ExitCode != 1060)
                {
                    msg = ExceptionFormatter.LogSystemError(processResult.ExitCode, $"Impossible GetDescription \"{serviceName}\"");
                    Serilog.Log.Error(msg);
                    EventAggregator.EventAggregator.GetInstance().SendMessage(new AddLogMessage() { Type = TypeMessage.Error, Message = msg, Date = DateTime.Now });
                }
                else
                {
                    // For the line "DESCRIPTION:  Does work", group 2 captures "Does work". When
                    // the description is empty, the line has no text after the spaces, so the
                    // result is "".
                    Regex reg = new Regex(@".*(DESCRIPTION|DESCRIZIONE): +(.*)");
                    var match = reg.Match(processResult.StandardOutput);
                    result = match.Groups[2].Value.Trim();
                }
            }
            catch (Exception ex)
            {
                msg = ExceptionFormatter.LogException(ex, $"Impossible GetDescription \"{serviceName}\"");
                Serilog.Log.Error(msg);
                EventAggregator.EventAggregator.GetInstance().SendMessage(new AddLogMessage() { Type = TypeMessage.Error, Message = msg, Date = DateTime.Now });
                result = string.Empty;
            }

            return result;
        }

        /// <summary>
        /// Queries Win32_Service over WMI and returns its StartMode text, renamed so that it parses
        /// as ServiceStartMode.
        /// </summary>
        private static string GetStartType(string serviceName)
        {
            string result = string.Empty;

            // Escapes characters for the WQL string literal: backslash is doubled and a single
            // quote gets a backslash. For example, "my'svc" becomes "my\'svc", and null becomes an
            // empty name.
            string safeName = (serviceName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
            string qry = $"SELECT StartMode FROM Win32_Service WHERE Name = '{safeName}'";
            var searcher = new ManagementObjectSearcher(qry);
            var coll = searcher.Get();
            // If several rows come back, the last one wins. If none come back, the result stays
            // empty.
            foreach (ManagementObject service in coll)
            {
                result = service["StartMode"].ToString();
            }

            // WMI reports "Auto", while the ServiceStartMode member is Automatic. Values such as
            // "Manual" and "Disabled" already match and pass through unchanged.
            if (result == "Auto")
                result = "Automatic";

            return result;
        }

        /// <summary>
        /// Returns false if Start throws, for example because the service is already running or
        /// missing. It also returns false if Running is not reached within the timeout (default
        /// 1000 ms), even though the start request has already been sent.
        /// </summary>
        public static bool StartService(string serviceName, int timeoutMilliseconds = 1000)
        {
            var success = true;

            using (var service = new ServiceController(serviceName))
            {
                try
                {
                    var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                    service.Start();
                    // WaitForStatus throws when the timeout expires, and the catch below turns
                    // that into false.
                    service.WaitForStatus(ServiceControllerStatus.Running, timeout);

                    string msg = $"Service started \"{serviceName}\"";
                    Serilog.Log.Information(msg);
                    EventAggregator.EventAggregator.GetInstance().SendMessage(new AddLogMessage() { Type = TypeMessage.Information, Message = msg, Date = DateTime.Now });
                }
                catch (Exception ex)
                {
                    string msg = ExceptionFormatter.LogException(ex, $"Impossible StartService \"{serviceName}\"");
                    Serilog.Log.Error(msg);
                    EventAggregator.EventAggregator.GetInstance().SendMessage(new AddLogMessage() { Type = TypeMessage.Error, Message = msg, Date = DateTime.Now });
                    success = false;
                }
            }
            return success;
        }

        /// <summary>
        /// Works like StartService: it returns false when Stop throws or Stopped is not reached
        /// within the timeout, even though the stop request was sent.
        /// </summary>
        public static bool StopService(string serviceName, int timeoutMilliseconds = 1000)
        {
            var success = true;

            using (var service = new ServiceController(serviceName))
            {
                try
                {
                    var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

                    string msg = $"Service stopped \"{serviceName}\"";
                    Serilog.Log.Information(msg);
                    EventAggregator.EventAggregator.GetInstance().SendMessage(new AddLogMessage() { Type = TypeMessage.Information, Message = msg, Date = DateTime.Now });
                }
                catch (Exception ex)
                {
                    string msg = ExceptionFormatter.LogException(ex, $"Impossible StopService \"{serviceName}\"");
                    Serilog.Log.Error(msg);
                    EventAggregator.EventAggregator.GetInstance().SendMessage(new AddLogMessage() { Type = TypeMessage.Error, Message = msg, Date = DateTime.Now });
                    success = false;
                }
            }
            return success;
        }

        /// <summary>
        /// Like StartService, but failures go only to Serilog, and success sends nothing to the
        /// aggregator.
        /// </summary>
        public static bool PauseService(string serviceName, int timeoutMilliseconds = 1000)
        {
            var success = true;

            using (var service = new ServiceController(serviceName))
            {
                try
                {
                    var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                    service.Pause();
                    service.WaitForStatus(ServiceControllerStatus.Paused, timeout);
                }
                catch (Exception ex)
                {
                    string msg = ExceptionFormatter.LogException(ex, $"Impossible PauseService \"{serviceName}\"");
                    Serilog.Log.Error(msg);
                    success = false;
                }
            }
            return success;
        }

        /// <summary>
        /// Waits for Running after Continue. Failures are logged only to Serilog.
        /// </summary>
        public static bool ContinueService(string serviceName, int timeoutMilliseconds = 1000)
        {
            var success = true;

            using (var service = new ServiceController(serviceName))
            {
                try
                {
                    var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                    service.Continue();
                    service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                }
                catch (Exception ex)
                {
                    string msg = ExceptionFormatter.LogException(ex, $"Impossible ContinueService \"{serviceName}\"");
                    Serilog.Log.Error(msg);
                    success = false;
                }
            }
            return success;
        }

        /// <summary>
        /// Refresh only reloads this short-lived controller's cached properties, which are
        /// discarded on dispose. The result only reports whether Refresh threw.
        /// </summary>
        public static bool RefreshService(string serviceName)
        {
            var success = true;

            using (var service = new ServiceController(serviceName))
            {
                try
                {
                    service.Refresh();
                }
                catch (Exception ex)
                {
                    string msg = ExceptionFormatter.LogException(ex, $"Impossible RefreshService \"{serviceName}\"");
                    Serilog.Log.Error(msg);
                    success = false;
                }
            }
            return success;
        }

        /// <summary>
        /// Uses the sc.exe of the folder that the appSettings key scFolder names (relative to the
        /// program's folder), else the SysWOW64 copy, whatever the process bitness.
        /// </summary>
        private static string GetSCFullPath()
        {
            string dir = ConfigurationManager.AppSettings["scFolder"];
            if (string.IsNullOrEmpty(dir)) dir = "C:\\Windows\\SysWOW64";
            // Path.Combine drops the base directory when dir is rooted, so the default gives
            // "C:\Windows\SysWOW64\sc.exe". A relative value such as "tools" gives
            // "<BaseDirectory>\tools\sc.exe".
            string scPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dir, "sc.exe");
            return scPath;
        }
    }


    /// <summary>
    /// Holds the exit code and captured standard output that RunProcess builds; GetDisplayName and
    /// GetDescription read both values.
    /// </summary>
    public class ResultProcess
    {
        public ResultProcess(int exitCode, string standardOutput)
        {
            ExitCode = exitCode;
            StandardOutput = standardOutput;
        }

        public int ExitCode { get; set; }
        public string StandardOutput { get; set; }
    }
}
