// Stand-in for the CMS library (4.62 and 5.2, one source): a revision of a versioning file store file; the engine copies its fields by name.
using System;
using System.Collections;
using EPiServer.Implementation;

#if CMS462
namespace EPiServer.FileSystem.Handler.VersioningStore
#else
namespace EPiServer.Web.Hosting.Versioning.Store
#endif
{
	[Serializable]
	public partial class FileRevision : DefaultItem
	{
		private DateTime _created;
		private string _createdBy;
		private long _length;
		private string _comments;
		private Hashtable _summary;

		public DateTime Created
		{
			get { return _created; }
			set { _created = value; }
		}

		public string CreatedBy
		{
			get { return _createdBy; }
			set { _createdBy = value; }
		}

		public Hashtable Summary
		{
			get { return _summary; }
			set { _summary = value; }
		}
	}
}
