// Stand-in for the CMS library (5.2): namespaces the migration engine imports without naming a type of
// them; each holds an empty marker so that the imports resolve.
namespace EPiServer.Security { internal static class NamespaceMarker { } }
namespace EPiServer.Web { internal static class NamespaceMarker { } }
namespace EPiServer.Web.Hosting { internal static class NamespaceMarker { } }
namespace EPiServer.Web.PropertyControls { internal static class NamespaceMarker { } }
namespace EPiServer.DataAbstraction { internal static class NamespaceMarker { } }
namespace EPiServer.Data { internal static class NamespaceMarker { } }
namespace EPiServer.Enterprise { internal static class NamespaceMarker { } }
