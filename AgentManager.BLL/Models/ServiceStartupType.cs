namespace AgentManager.BLL.Models
{
    /// <summary>
    /// Start types of an agent copy's Windows service, as WindowsServiceManager maps them.
    /// </summary>
    public enum ServiceStartupType
    {
        Automatic,
        Manual
    }
}
