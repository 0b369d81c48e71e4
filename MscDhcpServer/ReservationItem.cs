using System;
using System.Net;

namespace MscDhcpServerLib
{
    /// <summary>
    /// The static address, subnet mask and default gateway handed to one device.
    /// </summary>
    public class ReservationItem
    {
        public IPAddress staticIp;
        public IPAddress subnetMask;
        public IPAddress gateway;

        public ReservationItem(IPAddress staticIp, IPAddress subnetMask, IPAddress gateway)
        {
            this.staticIp = staticIp;
            this.subnetMask = subnetMask;
            this.gateway = gateway;
        }
    }
}
