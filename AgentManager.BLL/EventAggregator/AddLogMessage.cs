using System;

namespace AgentManager.BLL.EventAggregator
{
    /// <summary>
    /// A line for the log that the library reports.
    /// </summary>
    public class AddLogMessage
    {
        public TypeMessage Type { get; set; }
        public string Message { get; set; }
        public DateTime Date { get; set; }
    }

    public enum TypeMessage
    {
        Information,
        Success,
        Warning,
        Error
    }
}
