namespace AgentManager.BLL.Models
{
    /// <summary>
    /// Outcome of AgentRegisterService.CheckFolders; Message tells the first rule that failed.
    /// </summary>
    public class FolderCheckResult
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
    }
}
