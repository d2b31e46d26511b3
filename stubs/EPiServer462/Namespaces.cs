// Stand-in for the CMS library (4.62): namespaces the object store reader imports but takes nothing from.
namespace EPiServer.Implementation.StoreEntries
{
	internal static class NamespaceMarker
	{
	}
}

namespace EPiServer.BaseLibrary.QueryEngine
{
	internal static class NamespaceMarker
	{
	}
}
