/*
 * Tests whether an address equals a literal address string or falls within a CIDR block. The
 * wrapper classes below forward to this test.
 */
using System;
using System.Net;

namespace Networking
{
    internal static class IpRange
    {
        public static bool IsInRange(IPAddress c, string d)
        {
            bool match = false;
            // A null range string throws here.
            if (d.Contains("/")) // Is masked with Slash
            {
                String[] subnet = d.Trim().Split('/'); // subnet in CIDR, ex "192.168.1.15/24"
                int yourAddress = BitConverter.ToInt32(c.GetAddressBytes(), 0);
                int subnetAddress = BitConverter.ToInt32(IPAddress.Parse(subnet[0]).GetAddressBytes(), 0);
                int prefixLength = int.Parse(subnet[1]);
                // The mask is built in host order and then swapped to network order so it lines up
                // with the address bytes; for /24 it keeps the first three bytes. A /0 prefix
                // gives mask 0, so every address matches.
                int mask = prefixLength == 0 ? 0 : IPAddress.HostToNetworkOrder(-1 << (32 - prefixLength));
                match = ((yourAddress & mask) == (subnetAddress & mask));
            }
            else // Doesn't have a slash
            {
                // Without a prefix, the match compares text exactly, so differently written forms
                // of the same address do not match.
                match = c.ToString().Equals(d);
            }
            return match;
        }
    }
}

/// <summary>The address-or-prefix match under the names the network jobs call; hands on to IpRange.</summary>
static partial class IpAddressMatcher
{
    public static bool a2beKTwyNa(System.Net.IPAddress address, string range) => Networking.IpRange.IsInRange(address, range);
}

namespace NetworkHelpers
{
    static partial class IpRangeChecker
    {
        public static bool XaZ9msumyk(System.Net.IPAddress address, string range) => Networking.IpRange.IsInRange(address, range);
    }
}
