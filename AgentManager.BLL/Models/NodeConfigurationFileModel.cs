/*
 * Plain property bag for one installation folder; ConfigurationInfoManager reads it from there and
 * writes it back.
 */
namespace AgentManager.BLL.Models
{
    /// <summary>
    /// Node settings kept in Agent.exe.config.
    /// </summary>
    public class NodeConfigurationFileModel
    {
        public string DirectoryWS { get; set; }
        public string NodeName { get; set; }
        public string DicomServer { get; set; }
        public string DicomEndPoint { get; set; }
        /// <summary>
        /// An int, so it is 0 when not set.
        /// </summary>
        public int DeleteOldFilesAction_Override_OlderThan_InDays { get; set; }
    }
}
