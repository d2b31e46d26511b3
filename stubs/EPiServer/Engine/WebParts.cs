// Stand-in for the CMS library (5.2): the web part registrations the object store migration copies into.
using System;

namespace EPiServer.WebParts.UI.Admin
{
	/// <summary>A registered web part; the migration fills it field by field from the old store.</summary>
	[Serializable]
	public partial class WebPartRegistrationData
	{
	}

	/// <summary>A parameter of a registered web part; filled the same way.</summary>
	[Serializable]
	public partial class WebPartRegistrationParameter
	{
	}
}
