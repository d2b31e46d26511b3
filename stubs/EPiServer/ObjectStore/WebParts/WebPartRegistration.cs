// Stand-in for the CMS library (5.2): the web part registrations kept in the object store; the engine copies the old ones' fields into these by name.
using System;
using EPiServer.Implementation;

namespace EPiServer.WebParts.UI.Admin
{
	[Serializable]
	public partial class WebPartRegistrationData : DefaultItem
	{
	}

	[Serializable]
	public partial class WebPartRegistrationParameter : DefaultItem
	{
	}
}
