namespace AgentManager.BLL.Models
{
    /// <summary>
    /// Name and address of this machine, as AgentRegisterService.GetInfoMachine finds them.
    /// </summary>
    public class InfoMachine
    {
        public string PcName { get; set; }
        public string InternalIp { get; set; }
        public string ErrorMessage { get; set; }
    }
}
