/*
 * Plain data holder for motherboard identification and status text; every property starts as null
 * until assigned.
 */
namespace AgentsDashboard.Models.Info
{
    public class MotherBoardInfoModel
    {
        public string SerialNumber { get; set; } = null;
        public string Description { get; set; } = null;
        public string Manufacturer { get; set; } = null;
        public string Product { get; set; } = null;
        public string Status { get; set; } = null;
    }
}
