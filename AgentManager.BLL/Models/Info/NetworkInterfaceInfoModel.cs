namespace AgentManager.BLL.Models.Info
{
    /// <summary>
    /// One network adapter; every field is kept as text, enum values by name.
    /// </summary>
    public class NetworkInterfaceInfoModel
    {
        public string Description { get; set; }
        public string Name { get; set; }
        public string Id { get; set; }
        public string OperationalStatus { get; set; }
        public string NetworkInterfaceType { get; set; }
        public string PhysicalAddress { get; set; }
        public string IpAddress { get; set; }
        public string IpAddressFamily { get; set; }
    }
}
