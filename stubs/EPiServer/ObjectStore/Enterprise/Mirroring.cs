// Stand-in for the CMS library (5.2): the mirroring items kept in the object store.
using System;
using EPiServer.Implementation;

namespace EPiServer.Enterprise.Mirroring
{
	[Serializable]
	public partial class MirroringInfo : DefaultItem
	{
	}

	[Serializable]
	public partial class DestinationInfo : DefaultItem
	{
	}

	[Serializable]
	public partial class MirrorLookupInfo : DefaultItem
	{
	}

	public partial class ContentPackage
	{
	}
}
