using System.Collections.Generic;

namespace AgentManager.BLL.Models
{
    /// <summary>
    /// Content of NodeInfoRegistration.json. The folder lists start empty, so a file that lacks
    /// them still loads with both lists set.
    /// </summary>
    public class NodeInfoRegistrationModel
    {
        public string FileName { get; set; }
        public string NodeGuid { get; set; }
        public string NodeName { get; set; }
        public string PartitaIva { get; set; }
        public string NodeLicense { get; set; }
        public List<LinkedFolders> FoldersIn { get; set; } = new List<LinkedFolders>();
        public List<LinkedFolders> FoldersOut { get; set; } = new List<LinkedFolders>();
    }
}
