// Stand-in for the CMS library (4.62 and 5.2, one source): a folder of the versioning file store.
using System;
using EPiServer.Implementation;

#if CMS462
namespace EPiServer.FileSystem.Handler.VersioningStore
#else
namespace EPiServer.Web.Hosting.Versioning.Store
#endif
{
	[Serializable]
	public partial class DirectoryItem : DefaultItem
	{
	}
}
