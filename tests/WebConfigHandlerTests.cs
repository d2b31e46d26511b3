/*
 * Builds WebConfigHandler objects over fresh TestSites and checks how the source site's
 * file-system handlers and mappings become virtual path provider elements, location elements and
 * site settings in the target web.config. Handler rewrites the target config with one existing
 * provider, SiteDocuments, and its location element, so a test can see them removed, and sets
 * PhysicalVppRoot to a folder the test chooses. Provider finds a provider element by name in the
 * EPiServer namespace. The CreateVppMappings test swaps its handler into MigrationEngine and
 * listens to the engine's custom file-system event, putting both back in finally. Sharing the
 * MigrationEngine collection keeps this class from running alongside the engine tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Xunit;

namespace EPiServer.Migration.Tests
{
	/// <summary>
	/// How the old site's file systems become virtual path providers of the new site.
	/// </summary>
	[Collection("MigrationEngine")]
	public class WebConfigHandlerTests
	{
		/// <summary>
		/// Provider elements are in this namespace, not the empty one, so XPath lookups must bind a
		/// prefix to it.
		/// </summary>
		private const string Epi = "http://EPiServer.Configuration.EPiServerSection";

		private static WebConfigHandler Handler(TestSites sites, string vppRoot)
		{
			// Replaces the target config TestSites wrote with one that already has a provider and
			// a location.
			File.WriteAllText(sites.TargetConfig,
				"<configuration><episerver xmlns='" + Epi + "'><sites><site><siteSettings siteUrl='http://127.0.0.1:1/' pageFolderVirtualPathProvider='' /></site></sites>" +
				"<virtualPath><providers><add name='SiteDocuments' virtualName='Documents' virtualPath='~/Documents/' type='EPiServer.Web.Hosting.VirtualPathVersioningProvider,EPiServer' /></providers></virtualPath></episerver>" +
				"<location path='Documents'><staticFile /></location></configuration>");
			WebConfigHandler handler = new WebConfigHandler(new WebConfig4(sites.SourceConfig), new WebConfigCMS(sites.TargetConfig));
			// Set after construction, so paths are worked out against the test's folder.
			handler.TargetConfig.PhysicalVppRoot = vppRoot;
			return handler;
		}

		private static XmlElement Provider(WebConfigHandler handler, string name)
		{
			// Binds the prefix on the document's own NameTable, so the lookup below can resolve
			// it.
			XmlNamespaceManager ns = new XmlNamespaceManager(handler.TargetConfig.WebConfigXml.NameTable);
			ns.AddNamespace("epi", Epi);
			// Gives null when no provider has that name, which the tests use to check removal.
			return (XmlElement)handler.TargetConfig.VppRootNode.SelectSingleNode("epi:add[@name='" + name + "']", ns);
		}

		/// <summary>
		/// A file system inside the source site goes under the VPP root by its virtual name. One
		/// outside it gets a _Converted folder beside it, numbered when that name is taken.
		/// </summary>
		[Fact]
		public void GetPhysicalPathPlacesFileSystemsInsideOrBesideAndNumbersTakenFolders()
		{
			TestSites sites = new TestSites(string.Empty, string.Empty);
			string vppRoot = Path.Combine(sites.Root, "vpp");
			WebConfigHandler handler = Handler(sites, vppRoot);
			XmlDocument doc = new XmlDocument();
			XmlElement node = doc.CreateElement("handler");
			node.SetAttribute("virtualName", "Upload");

			// The source's own Upload folder maps to vppRoot/Upload.
			Assert.Equal(Path.Combine(vppRoot, "Upload"), handler.GetPhysicalPath(new FileSystemMapping(node, FileSystemType.Native, sites.SourcePath("Upload"), string.Empty)));

			string outside = Path.Combine(sites.Root, "shared", "Files");
			// The shared/Files folder lies outside the source site, so it converts to
			// Files_Converted beside itself.
			Assert.Equal(outside + "_Converted", handler.GetPhysicalPath(new FileSystemMapping(node, FileSystemType.Native, outside, string.Empty)));

			Directory.CreateDirectory(outside + "_Converted");
			Directory.CreateDirectory(outside + "_Converted_1");
			// With _Converted and _Converted_1 both present, the next free name is _Converted_2.
			Assert.Equal(outside + "_Converted_2", handler.GetPhysicalPath(new FileSystemMapping(node, FileSystemType.Native, outside, string.Empty)));
		}

		[Fact]
		public void GetDefaultVppElementDescribesTheFileSystem()
		{
			TestSites sites = new TestSites(string.Empty, string.Empty);
			WebConfigHandler handler = Handler(sites, Path.Combine(sites.Root, "vpp"));
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<handler virtualName='Docs'><customSettings MaxVersions='3' /></handler>");

			// A versioning file system named Docs whose customSettings give MaxVersions 3.
			XmlElement element = handler.GetDefaultVPPElement(new FileSystemMapping(doc.DocumentElement, FileSystemType.Versioning, sites.SourcePath("Docs"), string.Empty), "Provider,Assembly");

			Assert.Equal(Epi, element.NamespaceURI);
			Assert.Equal("true", element.GetAttribute("showInFileManager"));
			Assert.Equal("Docs", element.GetAttribute("virtualName"));
			Assert.Equal("~/Docs/", element.GetAttribute("virtualPath"));
			Assert.Equal("false", element.GetAttribute("bypassAccessCheck"));
			// The provider name is Site plus the virtual name.
			Assert.Equal("SiteDocs", element.GetAttribute("name"));
			Assert.Equal("Provider,Assembly", element.GetAttribute("type"));
			Assert.Equal(Path.Combine(sites.Root, "vpp", "Docs"), element.GetAttribute("physicalPath"));
			// customSettings' MaxVersions comes across as the maxVersions attribute.
			Assert.Equal("3", element.GetAttribute("maxVersions"));
		}

		/// <summary>
		/// Converts native, versioning and custom handlers and both mapping types in one call. Only
		/// the custom handler a subscriber claims gets converted.
		/// </summary>
		[Fact]
		public void CreateVppMappingsConvertsEveryKindOfRoot()
		{
			TestSites sites = new TestSites(string.Empty,
				"<mappings><map type='EPiServer.FileSystem.Mapping.SimpleMapping,EPiServer' fromPath='Old' toPath='/New/' />" +
				"<map type='EPiServer.FileSystem.Mapping.PageDirectoryMapping,EPiServer' fromPath='/Pages' toPath='~/PageFiles/' /></mappings><handlers>" +
				"<handler virtualName='Upload' virtualShare='false' pageDirectory='True' type='EPiServer.FileSystem.Handler.NativeFileSystem,EPiServer' />" +
				"<handler virtualName='Docs' virtualShare='false' type='EPiServer.FileSystem.Handler.VersioningFileSystem,EPiServer' />" +
				"<handler virtualName='Custom' virtualShare='false' pageDirectory='False' type='Other.FileSystem,Other' />" +
				"<handler virtualName='Ignored' virtualShare='false' pageDirectory='False' type='Other.FileSystem,Other' /></handlers>");
			WebConfigHandler handler = Handler(sites, Path.Combine(sites.Root, "vpp"));
			WebConfigHandler saved = MigrationEngine.ConfigurationHandler;
			List<string> offered = new List<string>();
			EventHandler<MigrationFileSystemEventArgs> custom = delegate(object sender, MigrationFileSystemEventArgs e)
			{
				offered.Add(e.VirtualName);
				// Claims only Custom, so Ignored is offered but never converted.
				e.Handled = e.VirtualName == "Custom";
			};
			MigrationEngine.ConfigurationHandler = handler;
			MigrationEngine.CurrentContext.Events.MigrateCustomFileSystem += custom;
			try
			{
				handler.CreateVppMappings();
			}
			finally
			{
				MigrationEngine.CurrentContext.Events.MigrateCustomFileSystem -= custom;
				MigrationEngine.ConfigurationHandler = saved;
			}

			// The existing SiteDocuments provider is removed.
			Assert.Null(Provider(handler, "SiteDocuments"));
			XmlElement upload = Provider(handler, "SiteUpload");
			// The native page-directory file system bypasses access checks, is hidden from the
			// file manager and is made the page folder provider.
			Assert.Equal("true", upload.GetAttribute("bypassAccessCheck"));
			Assert.Equal("false", upload.GetAttribute("showInFileManager"));
			Assert.Equal("SiteUpload", handler.TargetConfig.SiteSettingsNode.Attributes["pageFolderVirtualPathProvider"].Value);
			Assert.Equal(FileSystemType.Native, handler.TargetConfig.FileSystems["Upload"].FileSystemType);
			XmlElement docs = Provider(handler, "SiteDocs");
			Assert.Equal("false", docs.GetAttribute("bypassAccessCheck"));
			Assert.Equal("true", docs.GetAttribute("showInFileManager"));
			Assert.Equal(FileSystemType.Versioning, handler.TargetConfig.FileSystems["Docs"].FileSystemType);
			// Mappings are named Mapping plus their index in source order.
			XmlElement mapping = Provider(handler, "Mapping0");
			Assert.Equal("EPiServer.Web.Hosting.VirtualPathMappingProvider,EPiServer.Legacy4", mapping.GetAttribute("type"));
			// Old becomes ~/Old/ and /New/ becomes ~/New/: each path is given a ~/ start and a
			// trailing slash.
			Assert.Equal("~/Old/", mapping.GetAttribute("fromPath"));
			Assert.Equal("~/New/", mapping.GetAttribute("toPath"));
			XmlElement pageMapping = Provider(handler, "Mapping1");
			Assert.Equal("EPiServer.Web.Hosting.VirtualPathPageMappingProvider,EPiServer.Legacy4", pageMapping.GetAttribute("type"));
			Assert.Equal("~/Pages/", pageMapping.GetAttribute("fromPath"));
			Assert.Equal("~/PageFiles/", pageMapping.GetAttribute("toPath"));
			// Only handlers of an unknown type reach the event, in source order.
			Assert.Equal(new[] { "Custom", "Ignored" }, offered);
			XmlElement root = handler.TargetConfig.WebConfigXml.DocumentElement;
			// Location elements are written for Upload and the claimed Custom, but not for
			// Ignored, and the old Documents one is gone.
			Assert.NotNull(root.SelectSingleNode("location[@path='Upload']"));
			Assert.NotNull(root.SelectSingleNode("location[@path='Custom']"));
			Assert.Null(root.SelectSingleNode("location[@path='Ignored']"));
			Assert.Null(root.SelectSingleNode("location[@path='Documents']"));
		}
	}
}
