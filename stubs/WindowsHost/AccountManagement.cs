// Stand-in for Windows local accounts (System.DirectoryServices.AccountManagement on the machine
// context): the users are the machine description's "local_users" section, the objects
// Get-LocalUser outputs ({ "Name", "FullName", "SID", "Enabled", "PasswordLastSet", "LastLogon",
// ... }; "Lockout" and "AccountLockoutTime" as Win32_UserAccount has them). A local account has no
// UPN, given name, surname or distinguished name.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using WindowsHost;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Machine = 0, Domain = 1, ApplicationDirectory = 2 }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType) { ContextType = contextType; }

        public ContextType ContextType { get; }

        public void Dispose() { }
    }

    public class UserPrincipal : IDisposable
    {
        readonly JObject item;

        UserPrincipal(JObject item) { this.item = item; }

        /// <summary>The local account whose name or SID is the identity (names compare without case), or null.</summary>
        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            var user = Machine.Section<JArray>("local_users").OfType<JObject>().FirstOrDefault(u =>
                string.Equals((string)u["Name"], identityValue, StringComparison.OrdinalIgnoreCase) ||
                string.Equals((string)u["SID"], identityValue, StringComparison.OrdinalIgnoreCase));
            return user == null ? null : new UserPrincipal(user);
        }

        public string SamAccountName => (string)item["Name"];
        public SecurityIdentifier Sid => new SecurityIdentifier((string)item["SID"]);
        public bool? Enabled => (bool?)item["Enabled"];
        public string DisplayName => (string)item["FullName"];
        public string UserPrincipalName => null;
        public string GivenName => null;
        public string Surname => null;
        public string DistinguishedName => null;
        public DateTime? LastLogon => Date("LastLogon");
        public DateTime? LastPasswordSet => Date("PasswordLastSet");
        public DateTime? AccountLockoutTime => Date("AccountLockoutTime");

        public bool IsAccountLockedOut() => (bool?)item["Lockout"] ?? false;

        /// <summary>The account's WinNT directory entry, its properties those of the description.</summary>
        public object GetUnderlyingObject() => new DirectoryEntry(item, ContextType.Machine);

        DateTime? Date(string name)
        {
            string text = (string)item[name];
            return string.IsNullOrEmpty(text) ? (DateTime?)null : DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        public void Dispose() { }
    }
}

namespace System.DirectoryServices
{
    public partial class DirectoryEntry
    {
        /// <summary>A local account's entry (the WinNT provider's), with the description's properties.</summary>
        internal DirectoryEntry(JObject item, AccountManagement.ContextType context)
        {
            Properties = new PropertyCollection();
            foreach (var p in item.Properties())
            {
                if (p.Value.Type != JTokenType.Null) Properties.Values[p.Name] = new PropertyValueCollection { Machine.ToValue(p.Value) };
            }
        }

        public PropertyCollection Properties { get; }
    }

    public class PropertyCollection
    {
        internal readonly Dictionary<string, PropertyValueCollection> Values = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        public bool Contains(string propertyName) => Values.ContainsKey(propertyName);

        public PropertyValueCollection this[string propertyName] => Values.TryGetValue(propertyName, out var v) ? v : new PropertyValueCollection();
    }

    public class PropertyValueCollection : List<object>
    {
    }
}
