using ArpCacheCollection;

namespace WindowsArtifactCollection
{
	// The artifact types that have no collector of their own: each runs its embedded script
	// v2.scripts.<table>.ps1 and saves and sends the rows as the ARP cache collector does; the
	// fields listed make up the entry id after hostname and asset guid.

	class OfficeMruCollector : ArpCacheCollector
	{
		public OfficeMruCollector()
		{
			name = "Windows Office MRU";
			tableName = "forensics_windows_office_mru";
			keyFields = new[] { "user_sid", "office_version", "application", "mru_type", "path", "last_opened" };
		}
	}

	class HotfixCollector : ArpCacheCollector
	{
		public HotfixCollector()
		{
			name = "Windows Hotfixes";
			tableName = "forensics_windows_hotfixes";
			keyFields = new[] { "hotfix_id", "description", "installed_on" };
		}
	}

	class ShimCacheCollector : ArpCacheCollector
	{
		public ShimCacheCollector()
		{
			name = "Windows Shimcache";
			tableName = "forensics_windows_shimcache";
			keyFields = new[] { "path", "last_modified" };
		}
	}

	class DnsCacheCollector : ArpCacheCollector
	{
		public DnsCacheCollector()
		{
			name = "Windows DNS Cache";
			tableName = "forensics_windows_dnscache";
			keyFields = new[] { "entry", "record_name", "record_type", "data" };
		}
	}

	class PrefetchFilesCollector : ArpCacheCollector
	{
		public PrefetchFilesCollector()
		{
			name = "Windows Prefetch Files";
			tableName = "forensics_windows_prefetch_files";
			keyFields = new[] { "file_name", "creation_time", "last_write_time" };
		}
	}

	class AmcacheCollector : ArpCacheCollector
	{
		public AmcacheCollector()
		{
			name = "Windows Amcache";
			tableName = "forensics_windows_amcache";
			keyFields = new[] { "file_id", "path", "link_date" };
		}
	}

	class PnpDevicesCollector : ArpCacheCollector
	{
		public PnpDevicesCollector()
		{
			name = "Windows PnP Devices";
			tableName = "forensics_windows_pnpdevices";
			keyFields = new[] { "instance_id", "status" };
		}
	}
}
