/*
 * Checks engine rules the migration steps rely on: the unknown-file-system event stops at the
 * first handler that sets Handled, enterprise appSettings groups become target site elements,
 * handled file roots round-trip through a comma-separated string, and CopyFields pairs fields
 * between unrelated types while a MigratingInstance hook can redirect or cancel them. The engine
 * state these tests touch (ConfigurationHandler, HandledFileRoots and MigratingInstance) is
 * static, so each test restores it in a finally block. The MigrationEngine collection keeps xUnit
 * from running these tests in parallel with other tests of that collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Xunit;

namespace EPiServer.Migration.Tests
{
	/// <summary>
	/// Rules of the engine that the migration steps rest on.
	/// </summary>
	[Collection("MigrationEngine")]
	public class EngineRulesTests
	{
		[Fact]
		public void UnknownFileSystemIsOfferedUntilOneHandlerHandlesIt()
		{
			MigrationEvents events = new MigrationEvents();
			List<string> called = new List<string>();
			events.MigrateCustomFileSystem += delegate { called.Add("first"); };
			events.MigrateCustomFileSystem += delegate(object sender, MigrationFileSystemEventArgs e) { called.Add("second"); e.Handled = true; };
			events.MigrateCustomFileSystem += delegate { called.Add("third"); };

			// Fire gives true because the second handler set Handled, and the list shows the third
			// handler was never offered the event.
			Assert.True(events.Fire_MigrateUnknownFileSystem(this, new MigrationFileSystemEventArgs(new MigrationContext(), "Custom", null)));
			Assert.Equal(new[] { "first", "second" }, called);
			// With no handler attached nothing sets Handled, so Fire gives false.
			Assert.False(new MigrationEvents().Fire_MigrateUnknownFileSystem(this, new MigrationFileSystemEventArgs(new MigrationContext(), "Custom", null)));
		}

		[Fact]
		public void EnterpriseAppSettingsBecomeTargetSites()
		{
			TestSites sites = new TestSites("<add key='EPsCacheListeners' value='net.tcp://remote/' />", string.Empty);
			// Adds an Enterprise section before unifiedFileSystem holding two appSettings groups,
			// each with a host URL and a start page; the first group (host first, page 3) matches
			// the one site already in the target config.
			File.WriteAllText(sites.SourceConfig, File.ReadAllText(sites.SourceConfig).Replace("<unifiedFileSystem>",
				"<Enterprise><appSettings><add key='EPsHostUrl' value='http://first/' /><add key='EPnStartPage' value='3' /></appSettings>" +
				"<appSettings><add key='EPsHostUrl' value='http://second.example/' /><add key='EPnStartPage' value='30' /></appSettings></Enterprise><unifiedFileSystem>"));
			File.WriteAllText(sites.TargetConfig,
				"<configuration><episerver xmlns='http://EPiServer.Configuration.EPiServerSection'><sites><site applicationId='first'>" +
				"<siteSettings siteUrl='http://first/cms/' uiUrl='http://first/cms/ui/' utilUrl='/util/' pageStartId='3' enableEvents='false' />" +
				"</site></sites></episerver><system.web><httpModules /></system.web></configuration>");
			// ConfigurationHandler is static, so it is saved here and put back in the finally
			// block to leave other tests unaffected.
			WebConfigHandler saved = MigrationEngine.ConfigurationHandler;
			MigrationEngine.ConfigurationHandler = new WebConfigHandler(new WebConfig4(sites.SourceConfig), new WebConfigCMS(sites.TargetConfig));
			LanguageSetting languages = new LanguageSetting();
			// Two language branches in the source database make the site multi-language.
			typeof(LanguageSetting).GetField("_isMultiLanguage", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(languages, true);
			try
			{
				new EnterpriseSetting().UpdateWebConfig(true);
				languages.SetShowGlobalizationUserInterface();
				MigrationEngine.ConfigurationHandler.TargetConfig.Save();
			}
			finally
			{
				MigrationEngine.ConfigurationHandler = saved;
			}

			XmlDocument target = new XmlDocument();
			target.Load(sites.TargetConfig);
			XmlNamespaceManager ns = new XmlNamespaceManager(target.NameTable);
			ns.AddNamespace("epi", "http://EPiServer.Configuration.EPiServerSection");
			XmlNodeList site = target.SelectNodes("//epi:sites/epi:site", ns);
			// The existing site is kept and the second group adds one, so two site elements are
			// expected.
			Assert.Equal(2, site.Count);
			XmlElement first = (XmlElement)site[0].SelectSingleNode("epi:siteSettings", ns);
			Assert.Equal("siteShortName0", first.GetAttribute("siteShortName"));
			Assert.Equal("true", first.GetAttribute("enableRemoteEvents"));
			Assert.Equal("true", first.GetAttribute("uiShowGlobalizationUserInterface"));
			Assert.Equal("*", ((XmlElement)site[0].SelectSingleNode("epi:siteHosts/epi:add", ns)).GetAttribute("name"));
			XmlElement second = (XmlElement)site[1].SelectSingleNode("epi:siteSettings", ns);
			// GetAttribute gives an empty string for a missing attribute, so the added site is
			// expected to carry no applicationId.
			Assert.Equal(string.Empty, ((XmlElement)site[1]).GetAttribute("applicationId"));
			Assert.Equal("siteShortName1", second.GetAttribute("siteShortName"));
			// The added site takes the second group's host with the paths the first site uses; its
			// utilUrl is expected to be absolute although the first site's was written relative.
			Assert.Equal("http://second.example/cms/", second.GetAttribute("siteUrl"));
			Assert.Equal("http://second.example/cms/ui/", second.GetAttribute("uiUrl"));
			Assert.Equal("http://second.example/util/", second.GetAttribute("utilUrl"));
			Assert.Equal("30", second.GetAttribute("pageStartId"));
			Assert.Equal("true", second.GetAttribute("enableEvents"));
			Assert.Equal("true", second.GetAttribute("uiShowGlobalizationUserInterface"));
			// The cast needs the second site to have a siteHosts add element, but that element is
			// expected to have no name, while the first site's takes the wildcard.
			Assert.Equal(string.Empty, ((XmlElement)site[1].SelectSingleNode("epi:siteHosts/epi:add", ns)).GetAttribute("name"));
			Assert.NotNull(target.SelectSingleNode("configuration/system.web/httpModules/add[@name='EventSubscriberHostModule']"));
		}

		[Fact]
		public void HandledFileRootsAreStoredCommaSeparated()
		{
			List<string> saved = new List<string>(FileSystemHandler.HandledFileRoots);
			try
			{
				FileSystemHandler.HandledFileRoots.Clear();
				// An empty list stores as an empty string, and reading that back gives no roots
				// rather than one empty entry.
				Assert.Equal(string.Empty, FileSystemHandler.HandledFileRootsStorageFormat);
				FileSystemHandler.HandledFileRootsStorageFormat = string.Empty;
				Assert.Empty(FileSystemHandler.HandledFileRoots);

				FileSystemHandler.HandledFileRootsStorageFormat = "Upload,Global";
				Assert.Equal(new[] { "Upload", "Global" }, FileSystemHandler.HandledFileRoots);
				Assert.Equal("Upload,Global", FileSystemHandler.HandledFileRootsStorageFormat);
			}
			finally
			{
				// HandledFileRoots is a static list, so the entries from before the test are put
				// back.
				FileSystemHandler.HandledFileRoots.Clear();
				FileSystemHandler.HandledFileRoots.AddRange(saved);
			}
		}

		[Fact]
		public void CopyFieldsMatchesFieldsByNameAndTypeNameAndLetsHandlersTakeOver()
		{
			Old.Item source = new Old.Item();
			New.Item target = new New.Item();
			ObjectStoreHandler.MigratingInstanceHandler hook = delegate(object sender, ObjectStoreHandler.MigrateInstanceEventArgs args)
			{
				if (args.SourceFieldName == "_pageId")
				{
					args.TargetFieldName = "_pageGuid";
					args.NewInstance = new Guid("11111111-2222-3333-4444-555555555555");
					args.Handled = true;
				}
				// Cancel is set on every call and is true only for _secret, which is why
				// target._secret stays null.
				args.Cancel = args.SourceFieldName == "_secret";
			};
			ObjectStoreHandler.MigratingInstance += hook;
			try
			{
				ObjectStoreHandler.CopyFields(source, target, null, new MigrationContext());
			}
			finally
			{
				// MigratingInstance is a static event, so the hook is detached even if CopyFields
				// throws.
				ObjectStoreHandler.MigratingInstance -= hook;
			}

			Assert.Equal("name", target._name);
			// _count stays 0 because the source field is int and the target field long, so a field
			// whose type differs is left unset, not converted.
			Assert.Equal(0L, target._count);
			// _stamp is filled although Old.Stamp and New.Stamp are different types in different
			// namespaces that share the name Stamp; the target, null before, now holds an object
			// with the copied _by.
			Assert.Equal("created by", target._stamp._by);
			// The source _pageId has no target field of that name; the hook renamed it to
			// _pageGuid and supplied the value.
			Assert.Equal(new Guid("11111111-2222-3333-4444-555555555555"), target._pageGuid);
			Assert.Null(target._secret);
			// Array elements are copied one by one in order, each into a New.Stamp.
			Assert.Equal(new[] { "first", "second" }, target._stamps.Select(stamp => stamp._by));
		}
	}

	namespace Old
	{
		internal class Stamp
		{
			internal string _by = "created by";
		}

		internal class Item
		{
			internal string _name = "name";
			internal int _count = 4;
			internal Stamp _stamp = new Stamp();
			internal int _pageId = 12;
			internal string _secret = "secret";
			internal Stamp[] _stamps = { new Stamp { _by = "first" }, new Stamp { _by = "second" } };
		}
	}

	namespace New
	{
		public class Stamp
		{
			internal string _by;
		}

		internal class Item
		{
			internal string _name;
			internal long _count;
			internal Stamp _stamp;
			internal Guid _pageGuid;
			internal string _secret;
			internal Stamp[] _stamps;
		}
	}
}
