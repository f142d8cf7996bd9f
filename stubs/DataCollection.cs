// Stand-in for the data-collection library's print queue record (Hp.DataCollection), which
// cannot be had here. Queues come from state.json "queues".
namespace Hp.DataCollection
{
    public class PrintQueue
    {
        public string FriendlyName { get; set; } = "";
        public string ContainerID { get; set; } = "";
        public string BaseContainerID { get; set; }
        public string PortName { get; set; }
        public string PortNamePnPData { get; set; } = "";
        public string PortIpv4Address { get; set; }
        public string PortIpv6Address { get; set; }
        public string PortIpAddress => PortIpv4Address ?? PortIpv6Address;
        public string DriverName { get; set; }
        public string ModelName { get; set; }
        public string ModelNumber { get; set; }
        public string Manufacturer { get; set; }
        public string SerialNumber { get; set; }
        public string FirmwareVersion { get; set; }
        public string WsdPortXAddrs { get; set; }
        public string WsdDiscoveryModelName { get; set; }
        public string WsdDiscoveryUUID { get; set; }
        public string LocationInfo { get; set; }
        public string Status { get; set; }
        public string DiagInfo { get; set; }
        /// <summary>Device info as "KEY=value;" pairs (UUID, MDL, MFG, SPT, LEDMCDM, PN, SERIES).</summary>
        public string DevInfo { get; set; } = "";
        public string DeviceNodeStatus { get; set; }
        public bool Present { get; set; } = true;
        public bool IsDefault { get; set; }
        public bool IsRoamQueue { get; set; }
        public bool IsPsaQueue { get; set; }
        public bool IsNetworkConnected { get; set; }
        public int numJobsStuckInQueue { get; set; }
        public int JobsCount { get; set; }
        public int FirstJobID { get; set; }
    }
}
