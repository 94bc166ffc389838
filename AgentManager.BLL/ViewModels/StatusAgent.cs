namespace AgentManager.BLL.ViewModels
{
    /// <summary>
    /// State of an agent copy as shown in the list.
    /// </summary>
    public enum StatusAgent
    {
        NotCompleted,
        Running,
        Stopped
    }
}
