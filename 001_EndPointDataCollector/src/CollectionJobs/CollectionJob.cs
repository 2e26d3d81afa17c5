/*
 * Holds one collection job: its name, source path, a page value and empty record and failure
 * lists, all set at construction. Run passes the job itself and its page to the supplied callback,
 * which can fill the lists in place, since the getters return the stored list instances.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace CollectionJobs
{
	internal class CollectionJob
	{
		public CollectionJob(Action<CollectionJob, string> fktoCall, string page, string name, string sourcePath)
		{
			this.callback = fktoCall;
			this.page = page;
			this.Name = name;
			this.SetSourcePath(sourcePath);
			this.SetRecords(new List<JObject>());
			this.SetFailures(new List<string>());
		}

		public void Run()
		{
			this.callback(this, this.page);
		}

		public string GetSourcePath()
		{
			return this.sourcePath;
		}

		private void SetSourcePath(string value)
		{
			this.sourcePath = value;
		}

		public string Name
		{
			get
			{
				return this.name;
			}
			private set
			{
				this.name = value;
			}
		}

		public List<JObject> GetRecords()
		{
			return this.records;
		}

		private void SetRecords(List<JObject> value)
		{
			this.records = value;
		}

		public List<string> GetFailures()
		{
			return this.failures;
		}

		private void SetFailures(List<string> value)
		{
			this.failures = value;
		}

		private Action<CollectionJob, string> callback;

		private string page;

		private string sourcePath;

		private string name;

		private List<JObject> records;

		private List<string> failures;
	}
}
