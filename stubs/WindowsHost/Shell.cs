// Stand-in for the Windows shell property store (Microsoft.WindowsAPICodePack.Shell, see README): a
// file's system properties come from the file itself (dates, size, type, the version resource of a
// .NET assembly); its document properties (title, author, owner, company ...) from the machine
// description's "shell_properties" section, { "<file path>": { "<property name>": value } }, with the
// property names of the Windows property system (e.g. "System.Author"); the content type from the
// registry's HKEY_CLASSES_ROOT\<extension> "Content Type", as on Windows.
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using WindowsHost;

namespace Microsoft.WindowsAPICodePack.Shell.PropertySystem
{
    public interface IShellProperty
    {
        object ValueAsObject { get; }
    }

    /// <summary>A property of the Windows property system, by its canonical name.</summary>
    public sealed class PropertyKey
    {
        public PropertyKey(string canonicalName) { CanonicalName = canonicalName; }
        public string CanonicalName { get; }
    }

    public static class SystemProperties
    {
        public static class System
        {
            public static PropertyKey DateCreated => new PropertyKey("System.DateCreated");
            public static PropertyKey DateAccessed => new PropertyKey("System.DateAccessed");
            public static PropertyKey DateModified => new PropertyKey("System.DateModified");
            public static PropertyKey Size => new PropertyKey("System.Size");
            public static PropertyKey Title => new PropertyKey("System.Title");
            public static PropertyKey Subject => new PropertyKey("System.Subject");
            public static PropertyKey Author => new PropertyKey("System.Author");
            public static PropertyKey FileOwner => new PropertyKey("System.FileOwner");
            public static PropertyKey Company => new PropertyKey("System.Company");
            public static PropertyKey ContentType => new PropertyKey("System.ContentType");
            public static PropertyKey IsDeleted => new PropertyKey("System.IsDeleted");
            public static PropertyKey Keywords => new PropertyKey("System.Keywords");
            public static PropertyKey FileVersion => new PropertyKey("System.FileVersion");
            public static PropertyKey ItemType => new PropertyKey("System.ItemType");
            public static PropertyKey Copyright => new PropertyKey("System.Copyright");
            public static PropertyKey FileDescription => new PropertyKey("System.FileDescription");

            public static class Document
            {
                public static PropertyKey LastAuthor => new PropertyKey("System.Document.LastAuthor");
                public static PropertyKey Manager => new PropertyKey("System.Document.Manager");
            }
        }
    }
}

namespace Microsoft.WindowsAPICodePack.Shell
{
    using Microsoft.WindowsAPICodePack.Shell.PropertySystem;

    public partial class ShellFile
    {
        readonly FileInfo file;

        ShellFile(FileInfo file) { this.file = file; }

        public static ShellFile FromFilePath(string path)
        {
            var file = new FileInfo(path);
            if (!file.Exists) throw new FileNotFoundException("The file was not found.", path);
            return new ShellFile(file);
        }

        public string Path => file.FullName;

        public ShellProperties Properties => new ShellProperties(this);

        internal object Value(string name)
        {
            var described = Machine.Section<JObject>("shell_properties")[file.FullName]?[name];
            if (described != null) return Machine.ToValue(described);
            switch (name)
            {
                case "System.DateCreated": return file.CreationTime;
                case "System.DateAccessed": return file.LastAccessTime;
                case "System.DateModified": return file.LastWriteTime;
                case "System.Size": return (ulong)file.Length;
                case "System.ItemType": return file.Extension;
                case "System.IsDeleted": return false;
                case "System.ContentType":
                    return Microsoft.Win32.Registry.GetValue(@"HKEY_CLASSES_ROOT\" + file.Extension, "Content Type", null);
                case "System.FileVersion": return Version().FileVersion;
                case "System.Copyright": return Version().LegalCopyright;
                case "System.FileDescription": return Version().FileDescription;
                default: return null;
            }
        }

        FileVersionInfo Version() => FileVersionInfo.GetVersionInfo(file.FullName);
    }

    public partial class ShellProperties
    {
        readonly ShellFile file;

        internal ShellProperties(ShellFile file) { this.file = file; }

        public IShellProperty GetProperty(PropertyKey key) => new ShellProperty(file.Value(key.CanonicalName));
    }

    sealed class ShellProperty : IShellProperty
    {
        public ShellProperty(object value) { ValueAsObject = value; }
        public object ValueAsObject { get; }
    }
}
