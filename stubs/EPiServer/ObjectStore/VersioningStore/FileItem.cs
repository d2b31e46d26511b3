// Stand-in for the CMS library (4.62 and 5.2, one source): a file of the versioning file store; the engine copies its fields by name.
using System;
using EPiServer.Implementation;

#if CMS462
namespace EPiServer.FileSystem.Handler.VersioningStore
#else
namespace EPiServer.Web.Hosting.Versioning.Store
#endif
{
	[Serializable]
	public partial class FileItem : DefaultItem
	{
		private DateTime _created;
		private string _createdBy;
		private int _versionCounter;
		private DateTime _changed;
		private string _changedBy;
		private bool _pendingIndexing;
		private FileRevision _defaultRevision;
		private FileRevision _checkedoutRevision;

		public DateTime Created
		{
			get { return _created; }
		}

		public string CreatedBy
		{
			get { return _createdBy; }
		}

		public FileRevision DefaultRevision
		{
			get { return _defaultRevision; }
			set { _defaultRevision = value; }
		}

		public FileRevision CheckedoutRevision
		{
			get { return _checkedoutRevision; }
			set { _checkedoutRevision = value; }
		}
	}
}
