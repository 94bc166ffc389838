/*
 * Holds a header string, an installation path string and an integer index as plain settable
 * values, with no validation or logic.
 */
namespace AgentManager.BLL.EventAggregator
{
    public class ChangeSelectedAgentMessage
    {
        public string Header { get; set; }

        public string PathInstallation { get; set; }

        public int Index { get; set; }
    }
}
