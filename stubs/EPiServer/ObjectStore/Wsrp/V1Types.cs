// Stand-in for the portlet (WSRP 1.0) types of the CMS libraries (4.62 and 5.2, one source); the engine reads and copies these fields by name.
using System;

#if CMS462
namespace ElektroPost.Wsrp.V1.Types
#else
namespace EPiServer.Wsrp.V1.Types
#endif
{
	[Serializable]
	public partial class ServiceDescription
	{
		public PortletDescription[] offeredPortlets;
		public ItemDescription[] userCategoryDescriptions;
		public ItemDescription[] customUserProfileItemDescriptions;
		public ItemDescription[] customWindowStateDescriptions;
		public ItemDescription[] customModeDescriptions;
		public CookieProtocol requiresInitCookie;
		public ModelDescription registrationPropertyDescription;
		public ResourceList resourceList;
		public string[] locales;
	}

	[Serializable]
	public partial class PortletDescription
	{
		public string portletHandle;
		public LocalizedString title;
	}

	[Serializable]
	public partial class ItemDescription
	{
		public string itemName;
		public LocalizedString description;
	}

	[Serializable]
	public partial class LocalizedString
	{
		public string lang;
		public string value;
	}

	[Serializable]
	public partial class ModelDescription
	{
		public string[] propertyNames;
	}

	[Serializable]
	public partial class ResourceList
	{
		public string[] resourceNames;
	}

	public enum CookieProtocol
	{
		none,
		perUser,
		perGroup
	}

#if !CMS462
	public partial class UserContext
	{
	}

	public partial class MarkupType
	{
	}

	public partial class PortletContext
	{
	}
#endif
}
