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
                byte[] i = address.GetAddressBytes();
                byte[] j = IPAddress.Parse(values[0]).GetAddressBytes();
                Int32 prefixLength = Int32.Parse(values[1]);
                // Every byte of the address is compared under its part of the prefix: all eight
                // bits inside it, the leading bits in the byte where it ends, none after it. For
                // /20 the third byte's mask is 0xF0. Addresses of two families never match.
                flag = (i.Length == j.Length);
                for (Int32 b = 0; flag && b < i.Length; b++)
                {
                    Int32 k = (0xFF00 >> Math.Min(Math.Max(prefixLength - 8 * b, 0), 8)) & 0xFF;
                    flag = ((i[b] & k) == (j[b] & k));
                }
            }
            else
                flag = (address.ToString() == addressOrCidr);
            return flag;
        }
    }
}
