// Stand-in for Windows (see README): security identifiers and the audit rules (SACLs) of files,
// folders and registry keys. The framework's Windows ACL and principal assemblies throw off
// Windows; these types keep each object's audit rules in the machine description instead:
// "audit_rules": { "<file or folder path, or full registry key path>": [{identity, rights,
// inheritance, propagation, flags}] }.
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using WindowsHost;

namespace System.Security.Principal
{
    public enum WellKnownSidType { NullSid = 0, WorldSid = 1, LocalSystemSid = 22, BuiltinAdministratorsSid = 26 }

    public class SecurityIdentifier
    {
        static readonly Dictionary<WellKnownSidType, string> wellKnown = new Dictionary<WellKnownSidType, string>
        {
            { WellKnownSidType.NullSid, "S-1-0-0" }, { WellKnownSidType.WorldSid, "S-1-1-0" },
            { WellKnownSidType.LocalSystemSid, "S-1-5-18" }, { WellKnownSidType.BuiltinAdministratorsSid, "S-1-5-32-544" }
        };

        /// <summary>
        /// Any string is kept as the SID, where .NET throws on a malformed SDDL form.
        /// </summary>
        public SecurityIdentifier(string sddlForm) { Value = sddlForm; }
        /// <summary>
        /// domainSid is ignored, and a type outside these four throws KeyNotFoundException.
        /// </summary>
        public SecurityIdentifier(WellKnownSidType sidType, SecurityIdentifier domainSid) { Value = wellKnown[sidType]; }

        public string Value { get; }
        public override string ToString() => Value;
    }
}

namespace System.Security.AccessControl
{
    [Flags]
    public enum FileSystemRights { ReadData = 1, WriteData = 2, AppendData = 4, ReadExtendedAttributes = 8, WriteExtendedAttributes = 16, ExecuteFile = 32, DeleteSubdirectoriesAndFiles = 64, ReadAttributes = 128, WriteAttributes = 256, Delete = 65536, ReadPermissions = 131072, ChangePermissions = 262144, TakeOwnership = 524288, Synchronize = 1048576, FullControl = 2032127 }

    [Flags]
    public enum RegistryRights { QueryValues = 1, SetValue = 2, CreateSubKey = 4, EnumerateSubKeys = 8, Notify = 16, CreateLink = 32, Delete = 65536, ReadPermissions = 131072, WriteKey = 131078, ReadKey = 131097, ChangePermissions = 262144, TakeOwnership = 524288, FullControl = 983103 }

    /// <summary>One audit rule as the description keeps it.</summary>
    public abstract class AuditRuleEntry
    {
        protected AuditRuleEntry(SecurityIdentifier identity, string rights, InheritanceFlags inheritance, PropagationFlags propagation, AuditFlags flags)
        {
            Json = new JObject
            {
                { "identity", identity.Value }, { "rights", rights }, { "inheritance", inheritance.ToString() },
                { "propagation", propagation.ToString() }, { "flags", flags.ToString() }
            };
        }

        internal JObject Json { get; }
    }

    public sealed class FileSystemAuditRule : AuditRuleEntry
    {
        public FileSystemAuditRule(SecurityIdentifier identity, FileSystemRights rights, InheritanceFlags inheritance, PropagationFlags propagation, AuditFlags flags)
            : base(identity, rights.ToString(), inheritance, propagation, flags) { }
    }

    public sealed class RegistryAuditRule : AuditRuleEntry
    {
        public RegistryAuditRule(SecurityIdentifier identity, RegistryRights rights, InheritanceFlags inheritance, PropagationFlags propagation, AuditFlags flags)
            : base(identity, rights.ToString(), inheritance, propagation, flags) { }
    }

    /// <summary>The audit rules of one object, read from and written back to the description.</summary>
    public abstract class ObjectAuditSecurity
    {
        readonly string objectName;
        readonly List<JObject> rules;

        protected ObjectAuditSecurity(string objectName)
        {
            this.objectName = objectName;
            rules = (Machine.Section<JObject>("audit_rules")[objectName] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
        }

        protected void Add(AuditRuleEntry rule)
        {
            if (!rules.Any(r => JToken.DeepEquals(r, rule.Json))) rules.Add(rule.Json);
        }

        internal void Persist(string name)
        {
            Machine.Section<JObject>("audit_rules")[name ?? objectName] = new JArray(rules);
            Machine.Save();
        }
    }

    public sealed class FileSecurity : ObjectAuditSecurity
    {
        internal FileSecurity(string path) : base(path) { }
        public void AddAuditRule(FileSystemAuditRule rule) => Add(rule);
    }

    public sealed class DirectorySecurity : ObjectAuditSecurity
    {
        internal DirectorySecurity(string path) : base(path) { }
        public void AddAuditRule(FileSystemAuditRule rule) => Add(rule);
    }

    public sealed class RegistrySecurity : ObjectAuditSecurity
    {
        internal RegistrySecurity(string keyName) : base(keyName) { }
        public void AddAuditRule(RegistryAuditRule rule) => Add(rule);
    }
}

namespace System.IO
{
    /// <summary>The ACL calls .NET holds for files and folders, over the description's audit rules.</summary>
    public static class FileSystemAclExtensions
    {
        /// <summary>
        /// Returns the audit rules without a privilege check, whereas the parameterless .NET call
        /// reads the access, owner and group sections and not the audit rules.
        /// </summary>
        public static FileSecurity GetAccessControl(this FileInfo fileInfo)
        {
            if (!fileInfo.Exists) throw new FileNotFoundException("Could not find file '" + fileInfo.FullName + "'.", fileInfo.FullName);
            return new FileSecurity(fileInfo.FullName);
        }

        public static void SetAccessControl(this FileInfo fileInfo, FileSecurity fileSecurity) => fileSecurity.Persist(fileInfo.FullName);

        public static DirectorySecurity GetAccessControl(this DirectoryInfo directoryInfo)
        {
            if (!directoryInfo.Exists) throw new DirectoryNotFoundException("Could not find a part of the path '" + directoryInfo.FullName + "'.");
            return new DirectorySecurity(directoryInfo.FullName);
        }

        public static void SetAccessControl(this DirectoryInfo directoryInfo, DirectorySecurity directorySecurity) => directorySecurity.Persist(directoryInfo.FullName);
    }
}

namespace Microsoft.Win32
{
    public enum RegistryKeyPermissionCheck { Default, ReadSubTree, ReadWriteSubTree }

    public partial class RegistryKey
    {
        /// <summary>
        /// rights is ignored, and only ReadWriteSubTree makes the key writable.
        /// </summary>
        public RegistryKey OpenSubKey(string name, RegistryKeyPermissionCheck permissionCheck, RegistryRights rights)
            => OpenSubKey(name, permissionCheck == RegistryKeyPermissionCheck.ReadWriteSubTree);

        public RegistrySecurity GetAccessControl() => new RegistrySecurity(Name);

        public void SetAccessControl(RegistrySecurity registrySecurity) => registrySecurity.Persist(Name);
    }
}
