/*
 * Derives a lowercase, GUID-formatted identifier for this machine from an IPv4 address and a MAC
 * address of the first up, non-loopback interface, plus the machine name. GetMachineId joins the
 * three with underscores. HashToGuid lowercases that text, hashes it and turns 16 digest bytes
 * into a GUID, so the same inputs always give the same id. HashToGuid swallows exceptions and
 * returns an empty string if both hashing steps fail.
 */
using System;
using System.Text;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;

class MachineIdentity
{
    public static string HashToGuid(string value)
    {
        string result = string.Empty;

        byte[] hash = null;

        try
        {
            using (var md5 = MD5.Create())
            {
                hash = md5.ComputeHash(Encoding.UTF8.GetBytes(value.ToLower()));
            }
            // An MD5 digest is exactly 16 bytes, the length the Guid(byte[]) constructor requires.
            result = new Guid(hash).ToString().ToLower();
        }
        catch (Exception ex) { var _ = ex.Message; }

        try
        {
            using (var sha256 = SHA256.Create())
            {
                hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(value.ToLower()));
            }

            // SHA-256 gives 32 bytes, so only the first 16 are used; when this step succeeds it
            // replaces the MD5-based result.
            result = new Guid(hash.Take(16).ToArray()).ToString().ToLower();
        }
        catch (Exception ex) { var _ = ex.Message; }

        return result;
    }
    public static string GetMachineId()
    {
        // Null if no interface qualifies or the first one has no IPv4 unicast address; null
        // concatenates as empty, giving for example "_A1B2C3D4E5F6_HOST".
        var ipAddress = NetworkInterface.GetAllNetworkInterfaces().Where(nic => nic != null && nic.OperationalStatus == OperationalStatus.Up && !(nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)).Select(nic => nic.GetIPProperties().UnicastAddresses).FirstOrDefault()
                            ?.Where(xx => xx != null && xx.Address != null && xx.Address.AddressFamily == AddressFamily.InterNetwork)?.FirstOrDefault()?.Address?.ToString();

        string macAddress = NetworkInterface.GetAllNetworkInterfaces().Where(nic => nic.OperationalStatus == OperationalStatus.Up && !(nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)).Select(nic => nic.GetPhysicalAddress().ToString()).FirstOrDefault();
        string machineName = Environment.MachineName;

        // The id changes whenever any of the three parts changes, for example when the interface
        // gets a new IP address.
        var machineId = HashToGuid(ipAddress + "_" + macAddress + "_" + machineName);

        return machineId;
    }
}
