using System;
using System.Net;
using System.Net.NetworkInformation;

namespace MscDhcpServerLib
{
    /// <summary>
    /// Carries a device's MAC and, for a confirmation, the addresses it was acknowledged.
    /// </summary>
    public class DHCPReportEvents : EventArgs
    {
        public PhysicalAddress MACAddress;
        public IPAddress IPAddress;
        public IPAddress subnetMask;
        public IPAddress defGateway;

        public DHCPReportEvents(PhysicalAddress MACAddress, IPAddress IPAddress, IPAddress subnetMask, IPAddress defGateway)
        {
            this.MACAddress = MACAddress;
            this.IPAddress = IPAddress;
            this.subnetMask = subnetMask;
            this.defGateway = defGateway;
        }
    }
}
