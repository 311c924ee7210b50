using System;

namespace DrariLioBridge.Common.Nddu
{
    /// <summary>
    /// A network reader as described by its answer to the NDDU lookup
    /// ("NDDU ip=... mac=... type=... dhcp=..."). A field missing from the answer stays null
    /// (false for SupportsDhcp).
    /// </summary>
    public class Device
    {
        public string Ipv4Address { get; internal set; }
        public string MacAddress { get; internal set; }
        public string Type { get; internal set; }
        public bool SupportsDhcp { get; internal set; }
    }
}
