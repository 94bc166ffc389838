/*
 * Holds only a machine's name, as one text property.
 */
namespace AgentManager.BLL.Models.Info
{
    public class MachineInfoModel
    {
        public string MachineName { get; set; }
    }
}
