/*
 * Derives a machine identifier by joining an active non-loopback interface's IPv4 address, a
 * network adapter's MAC address and the machine name, then hashing that text into a GUID-formatted
 * string. The result changes whenever any of the three parts changes, for example when the IP
 * address changes.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace DeviceIdentity
{
    internal class MachineIdentity
    {

        /// <summary>
        /// Returns the first 16 bytes of the SHA-256 digest of the lowercased UTF-8 text, formatted
        /// as a lowercase Guid string. The MD5-based value is kept only if the SHA-256 step throws,
        /// and a null text returns an empty string. new Guid(bytes) reorders the first 8 bytes, so
        /// the string is not the digest's hex in order.
        /// </summary>
        static public string HashToGuid(string text)
        {
            string guid = string.Empty;

            byte[] hash = null;
            try
            {
                using (var hasher = MD5.Create())
                {
                    hash = hasher.ComputeHash(Encoding.UTF8.GetBytes( text.ToLower()));
                }
                guid = new Guid(hash).ToString().ToLower();
            }
            catch (Exception ex)
            {
                var msg = ex.Message;
            }

            try
            {
                using (var hasher = SHA256.Create())
                {
                    hash = hasher.ComputeHash(Encoding.UTF8.GetBytes(text.ToLower()));
                }
                guid = new Guid(hash.Take(16).ToArray()).ToString().ToLower();
            }
            catch (Exception ex)
            {
                var msg = ex.Message;
            }
            return guid;
        }

        public static string GetMachineId()
        {
            string ipAddress;
            // Only the first interface that is up and not loopback is examined. If it has no IPv4
            // address, ip is null even when another interface has one.
            var unicastAddresses = NetworkInterface.GetAllNetworkInterfaces().Where(nic => nic != null &&
                                                                             nic.OperationalStatus == OperationalStatus.Up &&
                                                           nic.NetworkInterfaceType != NetworkInterfaceType.Loopback).Select(nic => nic.GetIPProperties().UnicastAddresses).FirstOrDefault();
            if (unicastAddresses == null)
            {
                ipAddress = null;
            }
            else
            {
                var ipv4Addresses = unicastAddresses.Where(xx => xx != null &&
                                  xx.Address != null &&
                                  xx.Address.AddressFamily == AddressFamily.InterNetwork);
                if (ipv4Addresses == null)
                {
                    ipAddress = null;
                }
                else
                {
                    ipAddress = ipv4Addresses.FirstOrDefault()?.Address?.ToString();
                }
            }
            string ip = ipAddress;

            // The MAC comes from a separate query with the same filter. PhysicalAddress.ToString
            // gives uppercase hex with no separators.
            string macAddress = NetworkInterface.GetAllNetworkInterfaces().Where(nic => nic.OperationalStatus == OperationalStatus.Up &&
                                  nic.NetworkInterfaceType != NetworkInterfaceType.Loopback).Select(nic => nic.GetPhysicalAddress().ToString()).FirstOrDefault();

            string machineName = Environment.MachineName;

            // Null parts concatenate as empty text, so with no IPv4 address on a machine named PC
            // the input is _<mac>_PC. HashToGuid lowercases the text, so the MAC's case does not
            // affect the result.
            return HashToGuid(ip + "_" + macAddress + "_" + machineName);
        }
    }
}
