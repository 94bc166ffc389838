namespace AgentManager.BLL.Models
{
    /// <summary>
    /// A client folder paired with its standard (service) folder.
    /// </summary>
    public class LinkedFolders
    {
        public TypeFolder Type { get; set; }
        public string ClientFolder { get; set; }
        public string StandardFolder { get; set; }
    }

    public enum TypeFolder
    {
        None,
        Export,
        Notification
    }
}
