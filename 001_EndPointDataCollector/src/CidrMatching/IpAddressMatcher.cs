using CidrMatching;
using System;
using System.Diagnostics.Eventing.Reader;
using System.IO.Compression;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Management;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace CidrMatching
{
    static class IpAddressMatcher
    {
        public static bool MatchesAddressOrCidr(IPAddress address, string addressOrCidr)
        {
            bool flag = false;
            // A slash means prefix form. Otherwise the entry must equal the address's text form
            // exactly, untrimmed.
            if ((addressOrCidr.Contains("/")))
            {
                string[] values = addressOrCidr.Trim().Split('/');
                Int32 i = BitConverter.ToInt32(address.GetAddressBytes(), 0);
                Int32 j = BitConverter.ToInt32(IPAddress.Parse(values[0]).GetAddressBytes(), 0);
                Int32 prefixLength = Int32.Parse(values[1]);
                // C# uses only the low five bits of a shift count, so /0 would shift by 0 and give
                // an all-ones mask. For /24, -1 << 8 is 0xFFFFFF00, swapped to network order to
                // match the raw address bytes.
                Int32 k = prefixLength == 0 ? 0 : IPAddress.HostToNetworkOrder(-1 << (32 - prefixLength));
                flag = ((i & k) == (j & k));
            }
            else
                flag = (address.ToString() == addressOrCidr);
            return flag;
        }
    }
}
