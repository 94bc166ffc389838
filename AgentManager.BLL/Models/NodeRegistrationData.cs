/*
 * Carries what one node registration yields: the addresses and ports the node is to use, its name,
 * guid, licence and PartitaIva, and whether it succeeded.
 */
namespace AgentManager.BLL.Models
{
    /// <summary>
    /// Result of AgentRegisterService.StartRegistrationAsync.
    /// </summary>
    public class NodeRegistrationData
    {
        public string DirectoryAddress { get; set; }
        public string NodeName { get; set; }
        public int CommunicationPort { get; set; }
        public int WebServerPort { get; set; }
        public bool IsSuccess { get; set; }
        public string NodeLicense { get; set; }
        public string NodeGuid { get; set; }
        public string PartitaIva { get; set; }
        public bool IsEnabledAutomaticRegistration { get; set; }
        public string InfoRegistration { get; set; }
    }
}
