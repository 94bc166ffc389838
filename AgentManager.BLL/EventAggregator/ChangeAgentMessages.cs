namespace AgentManager.BLL.EventAggregator
{
    /// <summary>
    /// New info text (service display name and description) of the agent at Index.
    /// </summary>
    public class ChangeInfoAgentMessage
    {
        public string Info { get; set; }
        public int Index { get; set; }
    }

    /// <summary>
    /// New status of the agent at Index, a StatusAgent value as int.
    /// </summary>
    public class ChangeStatusAgentMessage
    {
        public int Status { get; set; }
        public int Index { get; set; }
    }
}
