namespace AgentManager.BLL.Models
{
    /// <summary>
    /// Web server port and service account kept in service.config.
    /// </summary>
    public class NodeServiceFileModel
    {
        public int Port { get; set; }
        public string AccountName { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// Remoting port kept in remoting.config.
    /// </summary>
    public class NodeRemotingFileModel
    {
        public int Port { get; set; }
    }
}
