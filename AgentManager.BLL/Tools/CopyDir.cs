/*
 * Copies an installation folder onto another, logging each file to Serilog and to the event
 * aggregator before copying it. CopyAll walks the whole tree recursively for a fresh copy.
 * UpdateAll refreshes only the top-level files and leaves six named files in the target, including
 * the three settings files, as they are. Both methods return at once when source and target have
 * the same full path, ignoring letter case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Serilog;
using System.Text.RegularExpressions;
using AgentManager.BLL.EventAggregator;

namespace AgentManager.BLL.Tools
{
    public class CopyDir
    {
        public static void CopyAll(DirectoryInfo source, DirectoryInfo target)
        {
            //Controllo se non sono la stessa cartella
            if (source.FullName.ToLower() == target.FullName.ToLower())
                return;


            //Controllo se non esiste la cartella di destinazione
            if (!Directory.Exists(target.FullName))
            {
                Directory.CreateDirectory(target.FullName);
            }

            //Filtro per i file di log
            Regex log = new Regex(@"Dicom.Client.*.log");


            foreach (FileInfo fi in source.GetFiles())
            {
                // Skips NodeInfoRegistration.json and any file whose name contains a match of the
                // unanchored pattern, whose dots match any character, so Dicom.Client.agent.log is
                // skipped and Agent.log is copied.
                if (fi.Name != "NodeInfoRegistration.json" && !log.IsMatch(fi.Name))
                {
                    var msg = $@"Copying {target.FullName}\{fi.Name}";
                    Log.Information(msg);
                    EventAggregator.EventAggregator.GetInstance().SendMessage(new AddLogMessage()
                    {
                        Type = TypeMessage.Information,
                        Message = msg,
                        Date = DateTime.Now
                    });

                    // Overwrites an existing target file. A copy failure throws out of CopyAll and
                    // leaves the files already copied in place.
                    fi.CopyTo(Path.Combine(target.ToString(), fi.Name), true);
                }
            }



            // Each subfolder is created in the target and filled by a recursive call, so the same
            // file filters apply at every depth.
            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
                CopyAll(diSourceSubDir, nextTargetSubDir);
            }
        }

        /// <summary>
        /// Unlike CopyAll, this method copies only the files directly in source and never descends
        /// into subfolders.
        /// </summary>
        public static void UpdateAll(DirectoryInfo source, DirectoryInfo target)
        {
            //Controllo se non sono la stessa cartella
            if (source.FullName.ToLower() == target.FullName.ToLower())
                return;


            //Controllo se non esiste la cartella di destinazione
            if (!Directory.Exists(target.FullName))
            {
                Directory.CreateDirectory(target.FullName);
            }

            //Lista file da non aggiornare
            var exclude = new List<string>()
            {
                "Agent.exe.config",
                "remoting.config",
                "service.config",
                "NodeInfoRegistration.json",
                "local.nodes.xml",
                "WSTasks.xml",


            };

            foreach (FileInfo fi in source.GetFiles())
            {
                var isFileEscluded =  exclude.Contains(fi.Name);
                if (!isFileEscluded)
                {
                    var msg = $@"Copying {target.FullName}\{fi.Name}";
                    Log.Information(msg);
                    EventAggregator.EventAggregator.GetInstance().SendMessage(new AddLogMessage()
                    {
                        Type = TypeMessage.Information,
                        Message = msg,
                        Date = DateTime.Now
                    });
                    try
                    {
                        fi.CopyTo(Path.Combine(target.ToString(), fi.Name), true);
                    }
                    catch (Exception ex)
                    {
                        Log.Information(ex.Message);
                        EventAggregator.EventAggregator.GetInstance().SendMessage(new AddLogMessage()
                        {
                            Type = TypeMessage.Error,
                            Message = ex.Message,
                            Date = DateTime.Now
                        });
                        // After the error is reported it is rethrown, which ends the loop: files
                        // copied earlier stay updated and later ones are not copied.
                        throw;
                    }
                    
                }
            }
        }
    }
}
