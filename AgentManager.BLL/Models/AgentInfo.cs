namespace AgentManager.BLL.Models
{
    /// <summary>
    /// A copy made by Duplicator: its folder name, its folder and its number.
    /// </summary>
    public class AgentInfo
    {
        public string Header { get; set; }
        public string PathInstallation { get; set; }
        public int Index { get; set; }
    }
}
