using System;

namespace MR51eAssignAddress
{
    /// <summary>
    /// Classful address class of a static IP, which decides its default mask and gateway.
    /// </summary>
    public enum IpAddressClass
    {
        AddrClassNone,
        AddrClassA,
        AddrClassB,
        AddrClassC
    }
}
