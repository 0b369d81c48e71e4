using System;
using System.Net.NetworkInformation;

namespace MR51eAssignAddress
{
    /// <summary>
    /// A device found in programming mode, known by its MAC address.
    /// </summary>
    public class AddressAssignment
    {
        public PhysicalAddress MACAddress;

        public AddressAssignment(PhysicalAddress MACAddr)
        {
            MACAddress = MACAddr;
        }
    }
}
