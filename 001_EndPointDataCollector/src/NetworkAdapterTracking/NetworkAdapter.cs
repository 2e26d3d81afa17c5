using System.Collections.Generic;
using System.Management;
using Newtonsoft.Json.Linq;

namespace NetworkAdapterTracking
{
    /// <summary>
    /// An enabled network adapter as the tracking job and the isolator see it: its
    /// Win32_NetworkAdapter row, its Win32_NetworkAdapterConfiguration row and WMI object, its id
    /// (the GUID trimmed and lower-cased), the sensitive and blocked flags and its log entries by
    /// reason.
    /// </summary>
    internal class NetworkAdapter
    {
        public JObject config;
        public Dictionary<string, JObject> logs = new Dictionary<string, JObject>();

        JObject adapter;
        ManagementObject configObject;
        ManagementObject adapterObject;
        string configText;
        string adapterText;
        string id;
        bool sensitive;
        bool blocked;
        JObject job;

        public void c0jg5XRov9(JObject value) { adapter = value; }
        public JObject oUogbicrTF() { return adapter; }
        public void UbXpxgegP6(ManagementObject value) { configObject = value; }
        public ManagementObject NKNpeLmvya() { return configObject; }
        public void W26gzDZpKX(ManagementObject value) { adapterObject = value; }
        public void hnhgywstSB(string value) { configText = value; }
        public void NmKgayoMXK(string value) { adapterText = value; }
        public void XcbpRvgeuo(string value) { id = value; }
        public string PdHpOTFXbv() { return id; }
        public void goXpDASKos(bool value) { sensitive = value; }
        public bool S8bpcEstGt() { return sensitive; }
        public void VW8ppW8qAW(bool value) { blocked = value; }
        public bool qnjpgZtGR3() { return blocked; }
        public void J2JpKJdLOX(JObject value) { job = value; }
    }
}

namespace gyEjJH7FxuXqgXurCMU
{
    /// <summary>The isolator's name for the same adapter; its members hand on to NetworkAdapter's.</summary>
    internal class AdapterContext : NetworkAdapterTracking.NetworkAdapter
    {
        public void MFp7EFopZr(JObject value) => c0jg5XRov9(value);
        public JObject ufW7PQ6uRN() => oUogbicrTF();
        public void V6w70eIDdx(ManagementObject value) => UbXpxgegP6(value);
        public ManagementObject LnL7aRnIC4() => NKNpeLmvya();
        public void MBF7yoD6VQ(ManagementObject value) => W26gzDZpKX(value);
        public void dED7AbFDlo(string value) => hnhgywstSB(value);
        public void zNZ7rT0nNZ(string value) => NmKgayoMXK(value);
        public void yLONRn1Ydn(string value) => XcbpRvgeuo(value);
        public string UeRNlmo7Oj() => PdHpOTFXbv();
        public void XrF7Ml2SSA(bool value) => goXpDASKos(value);
        public void GmANVDbqhG(JObject value) => J2JpKJdLOX(value);
    }
}
