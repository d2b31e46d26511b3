/*
 * Unit tests that write small source and target web.config files to disk and assert how the
 * migration engine reads and rewrites them. Source configs come from TestSites and are parsed by
 * WebConfig4, whose ValidateFileSystem returns error strings while filling its FileSystems
 * dictionary. Target configs are written by Target, opened as WebConfigCMS, edited through its
 * methods and then checked with XPath queries. The Collection attribute puts these tests in one
 * xUnit collection so they do not run in parallel with each other, which matters because one test
 * swaps the static MigrationEngine.ConfigurationHandler and restores it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using EPiServer.Core;
using Xunit;

namespace EPiServer.Migration.Tests
{
	/// <summary>
	/// The rules by which the engine reads the old site's web.config and rewrites the new one.
	/// </summary>
	[Collection("MigrationEngine")]
	public class WebConfigTests
	{
		/// <summary>
		/// Handler type strings that the assertions below expect to be classified as Native and
		/// Versioning; any other type string is classified Unknown.
		/// </summary>
		private const string Native = "EPiServer.FileSystem.Handler.NativeFileSystem,EPiServer";
		private const string Versioning = "EPiServer.FileSystem.Handler.VersioningFileSystem,EPiServer";
		/// <summary>
		/// Default namespace of the episerver section, so XPath queries into it need the epi prefix
		/// registered by Ns.
		/// </summary>
		private const string Epi = "http://EPiServer.Configuration.EPiServerSection";

		/// <summary>
		/// Builds one handler element: virtualShare is "true" only when custom settings are given,
		/// and pageDirectory uses capitalised True/False. For example, Handler("Upload", Native,
		/// true, null) yields virtualShare='false', pageDirectory='True' and an empty body, because
		/// string.Format writes null as empty.
		/// </summary>
		private static string Handler(string name, string type, bool pageDirectory, string custom)
		{
			return string.Format("<handler virtualName='{0}' virtualShare='{1}' pageDirectory='{2}' type='{3}'>{4}</handler>",
				name, custom != null ? "true" : "false", pageDirectory ? "True" : "False", type, custom);
		}

		private static WebConfig4 Source(TestSites sites)
		{
			return new WebConfig4(sites.SourceConfig);
		}

		private static WebConfigCMS Target(string episerver, string rest)
		{
			// The empty site only supplies a target path; its config file is overwritten on the
			// next line.
			TestSites sites = new TestSites(string.Empty, string.Empty);
			// Only the episerver element gets the namespace; rest is placed as its unqualified
			// siblings under configuration.
			File.WriteAllText(sites.TargetConfig, "<configuration><episerver xmlns='" + Epi + "'>" + episerver + "</episerver>" + rest + "</configuration>");
			return new WebConfigCMS(sites.TargetConfig);
		}

		private static XmlNamespaceManager Ns(XmlDocument doc)
		{
			// XPath 1.0 ignores default namespaces, so without this prefix mapping "add" would
			// match nothing inside the episerver section.
			XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
			ns.AddNamespace("epi", Epi);
			return ns;
		}

		[Fact]
		public void ValidateFileSystemMapsHandlersAndMappingsByType()
		{
			// Three maps (simple, page-directory, foreign type) and four handlers, where Broken is
			// a versioning handler whose customSettings has neither PhysicalPath nor FilePath.
			TestSites sites = new TestSites(string.Empty,
				"<mappings><map type='EPiServer.FileSystem.Mapping.SimpleMapping,EPiServer' fromPath='/a/' toPath='/b/' />" +
				"<map type='EPiServer.FileSystem.Mapping.PageDirectoryMapping,EPiServer' fromPath='/c/' toPath='/d/' />" +
				"<map type='Other.Mapping,Other' fromPath='/e/' toPath='/f/' /></mappings><handlers>" +
				Handler("Upload", Native, true, null) +
				Handler("Documents", Versioning, false, "<customSettings PhysicalPath='/nonexistent/documents' MaxVersions='5' />") +
				Handler("Custom", "Other.FileSystem,Other", false, "<customSettings />") +
				Handler("Broken", Versioning, false, "<customSettings />") + "</handlers>");
			WebConfig4 config = Source(sites);

			IList<string> errors = config.ValidateFileSystem();

			Assert.Equal(FileSystemType.Native, config.FileSystems["Upload"].FileSystemType);
			// The lowercase key still finds "Upload", so lookups ignore case; a handler without
			// custom settings is rooted in a source folder named after its virtualName.
			Assert.Equal(sites.SourcePath("Upload"), config.FileSystems["upload"].PhysicalRoot);
			Assert.Equal(FileSystemType.Versioning, config.FileSystems["Documents"].FileSystemType);
			Assert.Equal(FileSystemType.Unknown, config.FileSystems["Custom"].FileSystemType);
			// A handler whose location cannot be resolved is left out of the dictionary and
			// reported as an error instead.
			Assert.False(config.FileSystems.ContainsKey("Broken"));
			// Maps are keyed "Mapping" plus their position in document order, so the foreign third
			// map becomes Mapping2 with type Unknown.
			Assert.Equal(FileSystemType.Mapping, config.FileSystems["Mapping0"].FileSystemType);
			Assert.Equal(FileSystemType.PageMapping, config.FileSystems["Mapping1"].FileSystemType);
			Assert.Equal(FileSystemType.Unknown, config.FileSystems["Mapping2"].FileSystemType);
			// The exact list shows that directory existence is checked for Upload and Documents in
			// handler order before Broken is reported, and that the foreign Custom handler adds no
			// error.
			Assert.Equal(new[]
			{
				string.Format("Mapped file system directory '{0}' does not exist. If it is a IIS virtual directory move folder inside application root before migration.", sites.SourcePath("Upload")),
				string.Format("Mapped file system directory '{0}' does not exist. If it is a IIS virtual directory move folder inside application root before migration.", new DirectoryInfo("/nonexistent/documents").FullName),
				"Could not map Broken to a physical location. Misses PhysicalPath/FilePath",
			}, errors);
		}

		[Fact]
		public void ValidateFileSystemAddsASeparateUploadFolderAsThePageDirectory()
		{
			// The upload folder Files has no handler of its own, while Global points at a FilePath
			// of backslash Global.
			TestSites sites = new TestSites("<add key='EPsUploadDir' value='~/Files/' />", "<handlers>" + Handler("Global", Native, false, "<customSettings FilePath='\\Global' />") + "</handlers>");
			WebConfig4 config = Source(sites);

			IList<string> errors = config.ValidateFileSystem();

			Assert.Contains("Could not locate physical root for 'Global'. If it is a IIS virtual directory move folder inside application root before migration.", errors);
			Assert.Contains("Could not locate physical root for 'Files'. If it is a IIS virtual directory move folder inside application root before migration.", errors);
			// The handler created for the upload folder satisfies the rule that one handler must
			// be the page directory.
			Assert.DoesNotContain("No UFS handler was set to handle page files. One must have pageDirectory=true", errors);
			FileSystemMapping upload = config.FileSystems["Files"];
			Assert.Equal(FileSystemType.Native, upload.FileSystemType);
			Assert.Equal("True", upload.ConfigNode.Attributes["pageDirectory"].Value);
			Assert.Equal(sites.SourcePath("Files"), upload.PhysicalRoot);
		}

		[Fact]
		public void ValidateFileSystemRequiresAPageDirectoryOfAKnownType()
		{
			// A handler list with no pageDirectory entry fails the page directory rule.
			WebConfig4 none = Source(new TestSites(string.Empty, "<handlers>" + Handler("Global", Native, false, null) + "</handlers>"));
			Assert.Contains("No UFS handler was set to handle page files. One must have pageDirectory=true", none.ValidateFileSystem());

			// A page directory whose type is neither native nor versioning gives its own error.
			WebConfig4 unknown = Source(new TestSites(string.Empty, "<handlers>" + Handler("Pages", "Other.FileSystem,Other", true, null) + "</handlers>"));
			Assert.Contains("Could not determine type of file system for pageDirectory Pages. Supported types are NativeFileSystem and VersioningFileSystem.", unknown.ValidateFileSystem());

			// The upload folder is a handler of its own, without the optional pageDirectory: that handler becomes the page directory.
			TestSites sites = new TestSites("<add key='EPsUploadDir' value='/Upload/' />", "<handlers><handler virtualName='Upload' virtualShare='false' type='" + Native + "' /></handlers>");
			WebConfig4 upload = Source(sites);
			Assert.DoesNotContain("No UFS handler was set to handle page files. One must have pageDirectory=true", upload.ValidateFileSystem());
			// The missing pageDirectory attribute is added to the existing handler node with the
			// value "True".
			Assert.Equal("True", upload.FileSystems["Upload"].ConfigNode.Attributes["pageDirectory"].Value);
		}

		[Fact]
		public void SourceSettingsHaveTheirFallbacksAndDefaults()
		{
			// Only the start page is configured, so the other settings take their defaults: root
			// 1, waste basket 2, root directory "/" and not Oracle.
			WebConfig4 plain = Source(new TestSites("<add key='EPnStartPage' value='7' />", string.Empty));
			Assert.Equal(7, plain.StartPage);
			Assert.Equal(1, plain.RootPage);
			Assert.Equal(2, plain.WasteBasket);
			Assert.Equal("/", plain.RootDir);
			Assert.False(plain.IsOracle);

			TestSites sites = new TestSites("<add key='EPnRootID' value='4' /><add key='EPnWastebasketID' value='5' /><add key='EPsRootDir' value='/site/' /><add key='EPsDatabaseClient' value='Oracle' />", string.Empty);
			// The start page appears only inside an Enterprise/appSettings block inserted before
			// unifiedFileSystem, so reading it must fall back to that block to get 9.
			string xml = File.ReadAllText(sites.SourceConfig).Replace("<unifiedFileSystem>", "<Enterprise><appSettings><add key='EPnStartPage' value='9' /></appSettings></Enterprise><unifiedFileSystem>");
			File.WriteAllText(sites.SourceConfig, xml);
			WebConfig4 configured = Source(sites);
			Assert.Equal(9, configured.StartPage);
			Assert.Equal(4, configured.RootPage);
			Assert.Equal(5, configured.WasteBasket);
			Assert.Equal("/site/", configured.RootDir);
			Assert.True(configured.IsOracle);

			// With no start page setting anywhere, the lambda throws EPiServerException.
			Assert.Throws<EPiServerException>(() => Source(new TestSites(string.Empty, string.Empty)).StartPage);
		}

		[Fact]
		public void ClearUnifiedVppsRemovesUnifiedProvidersAndTheirStaticFileLocations()
		{
			// One non-unified provider, one versioning provider with a matching Documents
			// location, and a nameless mapping provider.
			WebConfigCMS target = Target(
				"<virtualPath><providers>" +
				"<add name='App' virtualPath='~/App_Themes/' type='EPiServer.Web.Hosting.VirtualPathNonUnifiedProvider,EPiServer' />" +
				"<add name='SiteDocuments' virtualName='Documents' virtualPath='~/Documents/' type='EPiServer.Web.Hosting.VirtualPathVersioningProvider,EPiServer' />" +
				"<add name='Nameless' type='EPiServer.Web.Hosting.VirtualPathMappingProvider,EPiServer' /></providers></virtualPath>",
				"<location path='Documents'><staticFile /></location><location path='App_Themes'><staticFile /></location>");

			target.ClearUnifiedVpps();

			XmlNodeList providers = target.VppRootNode.SelectNodes("epi:add", Ns(target.WebConfigXml));
			// Only the non-unified provider survives; the location for the removed Documents
			// provider goes while the App_Themes location stays.
			Assert.Equal(1, providers.Count);
			Assert.Equal("App", providers[0].Attributes["name"].Value);
			Assert.Null(target.WebConfigXml.DocumentElement.SelectSingleNode("location[@path='Documents']"));
			Assert.NotNull(target.WebConfigXml.DocumentElement.SelectSingleNode("location[@path='App_Themes']"));
		}

		[Fact]
		public void StaticFileMappingsFollowTheDocumentsLocationOrTheIisShape()
		{
			// An existing Documents location with a custom handler serves as the template for new
			// mappings.
			WebConfigCMS copied = Target(string.Empty, "<location path='Documents'><system.web><httpHandlers><add path='*' verb='*' type='Custom' /></httpHandlers></system.web></location>");
			copied.AddStaticFileMapping("Global");
			// The second call adds nothing, so there is one Global location afterwards.
			copied.AddStaticFileMapping("Global");
			Assert.Equal(1, copied.WebConfigXml.DocumentElement.SelectNodes("location[@path='Global']").Count);
			// The new location copies the Documents handler, and the Documents location itself
			// stays in place.
			Assert.Equal("Custom", copied.WebConfigXml.DocumentElement.SelectSingleNode("location[@path='Global']/system.web/httpHandlers/add").Attributes["type"].Value);
			Assert.Equal("Documents", copied.WebConfigXml.DocumentElement.SelectSingleNode("location[@path='Documents']").Attributes["path"].Value);

			// Without a system.webServer element the template takes the system.web/httpHandlers
			// shape, with path Documents.
			XmlNode iis6 = Target(string.Empty, string.Empty).StaticFileLocationTemplate;
			Assert.Equal("Documents", iis6.Attributes["path"].Value);
			XmlNodeList handlers6 = iis6.SelectNodes("system.web/httpHandlers/add");
			Assert.Equal(new[] { "*", "WebResource.axd" }, new[] { handlers6[0].Attributes["path"].Value, handlers6[1].Attributes["path"].Value });
			Assert.Equal("EPiServer.Web.StaticFileHandler, EPiServer", handlers6[0].Attributes["type"].Value);
			Assert.Equal("true", handlers6[0].Attributes["validate"].Value);
			Assert.Equal("-1.0:0:0", iis6.SelectSingleNode("staticFile").Attributes["expirationTime"].Value);

			// A system.webServer element switches the template to named handlers under
			// system.webServer/handlers, without the validate attribute.
			XmlNode iis7 = Target(string.Empty, "<system.webServer><modules /></system.webServer>").StaticFileLocationTemplate;
			XmlNodeList handlers7 = iis7.SelectNodes("system.webServer/handlers/add");
			Assert.Equal(new[] { "wildcard", "webresources" }, new[] { handlers7[0].Attributes["name"].Value, handlers7[1].Attributes["name"].Value });
			Assert.Null(handlers7[0].Attributes["validate"]);
		}

		[Fact]
		public void AccessAndCharacterChecksAreBypassedAndReset()
		{
			WebConfigCMS target = Target(
				"<virtualPath><providers>" +
				"<add virtualName='Upload' bypassAccessCheck='true' type='EPiServer.Web.Hosting.VirtualPathVersioningProvider,EPiServer' />" +
				"<add virtualName='Failed' bypassAccessCheck='true' type='EPiServer.Web.Hosting.VirtualPathVersioningProvider,EPiServer' /></providers></virtualPath>",
				string.Empty);
			XmlNamespaceManager ns = Ns(target.WebConfigXml);

			// Names in the list are skipped, so Failed keeps bypassAccessCheck true while every
			// other provider is reset to false.
			target.ResetBypassAccessCheck(new List<string> { "Failed" });
			Assert.Equal("false", target.VppRootNode.SelectSingleNode("epi:add[@virtualName='Upload']", ns).Attributes["bypassAccessCheck"].Value);
			Assert.Equal("true", target.VppRootNode.SelectSingleNode("epi:add[@virtualName='Failed']", ns).Attributes["bypassAccessCheck"].Value);

			target.BypassIllegalCharactersCheck();
			// The bypass writes an empty illegalCharactersRegex on the parent of the providers
			// node, and the reset removes the attribute.
			Assert.Equal(string.Empty, target.VppRootNode.ParentNode.Attributes["illegalCharactersRegex"].Value);
			target.ResetIllegalCharactersCheck();
			Assert.Null(target.VppRootNode.ParentNode.Attributes["illegalCharactersRegex"]);
		}

		[Fact]
		public void LazyIndexerDelayDefaultsToTwentySeconds()
		{
			// Site template whose placeholder receives the siteSettings attributes.
			const string Site = "<sites><site><siteSettings {0} /></site></sites>";
			Assert.Equal(TimeSpan.FromSeconds(20), Target(string.Format(Site, string.Empty), string.Empty).LazyIndexerDelay);
			// An unparseable delay falls back to the same twenty seconds as a missing one.
			Assert.Equal(TimeSpan.FromSeconds(20), Target(string.Format(Site, "indexingDelayAfterPublish='soon'"), string.Empty).LazyIndexerDelay);

			WebConfigCMS target = Target(string.Format(Site, "indexingDelayAfterPublish='00:00:20'"), string.Empty);
			// The setter round-trips a value far above the default.
			target.LazyIndexerDelay = TimeSpan.FromDays(2);
			Assert.Equal(TimeSpan.FromDays(2), target.LazyIndexerDelay);
		}

		[Fact]
		public void TargetConnectionStringFollowsTheSourceDatabaseType()
		{
			// The engine's handler is static, so it is saved here and put back in finally for the
			// tests that follow.
			WebConfigHandler saved = MigrationEngine.ConfigurationHandler;
			try
			{
				// The lowercase "oracle" client name still makes the source count as Oracle.
				TestSites sites = new TestSites("<add key='EPsDatabaseClient' value='oracle' />", string.Empty);
				string connections = Path.Combine(Path.GetDirectoryName(sites.TargetConfig), "connectionStrings.config");
				// connectionStrings.config sits next to the target web.config and holds one SQL
				// entry and two Oracle entries.
				File.WriteAllText(connections, "<connectionStrings><add name='EPiServerDB' connectionString='sql' /><add name='EPiServerDB_oracle' connectionString='oracle' /><add name='OraAspNetConString' connectionString='aspnet' /></connectionStrings>");
				WebConfigCMS target = new WebConfigCMS(sites.TargetConfig);
				MigrationEngine.ConfigurationHandler = new WebConfigHandler(Source(sites), target);

				// Because the source is Oracle, the getter reads EPiServerDB_oracle rather than
				// EPiServerDB.
				Assert.Equal("oracle", target.ConnectionString);
				// The setter writes to the file on disk, which the reload below checks: both
				// Oracle entries change and the SQL entry is untouched.
				target.ConnectionString = "migrated";

				XmlDocument written = new XmlDocument();
				written.Load(connections);
				Assert.Equal("sql", written.SelectSingleNode("/connectionStrings/add[@name='EPiServerDB']").Attributes["connectionString"].Value);
				Assert.Equal("migrated", written.SelectSingleNode("/connectionStrings/add[@name='EPiServerDB_oracle']").Attributes["connectionString"].Value);
				Assert.Equal("migrated", written.SelectSingleNode("/connectionStrings/add[@name='OraAspNetConString']").Attributes["connectionString"].Value);
			}
			finally
			{
				MigrationEngine.ConfigurationHandler = saved;
			}
		}
	}
}
