/*
 * Checks an address against a CIDR block by masking both addresses to the prefix length, or
 * against a plain address by exact text match.
 */
using System;
using System.Linq;
using System.Net;

namespace IpAddressMatching
{
    static class IpRangeMatcher
    {
        //check if ip in given cidr range
        public static bool IsAddressInRange(IPAddress ipAddress, string cidr)
        {
            bool result = false;
            if (cidr.Contains("/"))
            {
                string[] parts = cidr.Trim().Split('/');

                int ipAddr = BitConverter.ToInt32(ipAddress.GetAddressBytes(), 0);
                int cidrAddr = BitConverter.ToInt32(IPAddress.Parse(parts[0]).GetAddressBytes(), 0);
                int prefixLength = int.Parse(parts[1]);
                // For example, with /24, -1 << 8 keeps the top 24 bits, and the conversion to
                // network order lines them up with the raw address bytes; a prefix of 0 matches
                // any address.
                int mask = prefixLength <= 0 ? 0 : IPAddress.HostToNetworkOrder(-1 << (32 - prefixLength));

                result = ((ipAddr & mask) == (cidrAddr & mask));
            }
            else
            {
                result = ipAddress.ToString() == cidr;
            }
            return result;
        }
    }
}
