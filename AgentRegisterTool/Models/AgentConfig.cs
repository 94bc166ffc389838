/*
 * Holds the settings that Program reads from the JSON file named on the command line, validates,
 * and then uses to clone, register and install an agent.
 */
namespace AgentRegisterTool.Models
{
    class AgentConfig
    {
        // mandatory
        public string NodeLicense { get; set; }
        public string FolderIn { get; set; }
        public string FolderOut1 { get; set; }
        public string FolderOut2 { get; set; }

        //opzionali
        public string ServiceDisplayName { get; set; } = "NodeAgent";
        public string ServiceDescription { get; set; }
        public string ServiceStartupType { get; set; }
        public string AccountName { get; set; }
        public string Password { get; set; }
    }
}
