/*
 * Sends the requests that FileSystemHandler and MigrationWorkflow send to the two pages deployed
 * on a TargetSiteHost, and checks the XML reports the pages answer with and the files and database
 * rows they leave behind. One host serves every test in the class through IClassFixture, so the
 * tests use separate folder names and row ids. Additions that would change other tests, such as
 * the exclusion list and the trigger, are removed in finally. Conversions run in the background:
 * the first POST answers starting, and Poll repeats the POST until the status is final.
 * NativeFolder builds the folders and the form for the file-system page, and Text reads one
 * element of a report.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using System.Xml;
using Xunit;

namespace EPiServer.Migration.Tests
{
	/// <summary>
	/// The two site pages in the stand-in target site, called over HTTP as FileSystemHandler and
	/// MigrationWorkflow call them.
	/// </summary>
	public class SitePagesTests : IClassFixture<TargetSiteHost>
	{
		private const string FileSystemPage = "ConvertNativeFileSystem.aspx";
		private const string LinksPage = "ConvertLinks.aspx";
		/// <summary>
		/// The GUID given to page 30 in the robot-link test; its N format builds the permanent link
		/// expected there.
		/// </summary>
		private const string Guid30 = "3a0f6a56-3c1e-4c53-9a2b-6c0b7f5e0a30";
		private readonly TargetSiteHost _site;

		public SitePagesTests(TargetSiteHost site)
		{
			_site = site;
		}

		/// <summary>
		/// One POST starts the conversion, and polling must find it completed with five converted
		/// paths. The files must be copied with their content, and b.txt's metadata row must be
		/// written into its version summary.
		/// </summary>
		[Fact]
		public void ConvertNativeFileSystemCopiesANativeFolderWithItsMetadataIntoTheVersioningProvider()
		{
			string form = NativeFolder("copy", "a.txt", "Sub/b.txt", "Sub/Deep/c.txt");
			// Path id 1 ties the Author property to b.txt's virtual path under /Global/copy/.
			_site.Sql("INSERT INTO tblUnifiedPath VALUES (1, '/Global/copy/Sub/b.txt'); INSERT INTO tblUnifiedPathProperty VALUES (1, 'Author', 'Anna')");

			// The first POST answers before any work is done.
			Assert.Equal("starting", Text(_site.Request(FileSystemPage, form), "status"));
			XmlDocument report = _site.Poll(FileSystemPage, form);

			Assert.Equal("completed", Text(report, "status"));
			Assert.Equal("5", Text(report, "convertedPaths"));
			string sub = Path.Combine(_site.Site, "VPP", "Global", "copy", "Sub");
			Assert.Equal("Sub/b.txt", File.ReadAllText(Path.Combine(sub, "b.txt")));
			// Metadata lands in summary.xml in a folder named after the file under .versions.
			Assert.Contains("<item key=\"Author\">Anna</item>", File.ReadAllText(Path.Combine(sub, ".versions", "b.txt", "summary.xml")));
			// A form with only vppRoot gets a report whose description names the three required
			// fields.
			Assert.Equal("nativePath, vppRoot and targetPath must be given", Text(_site.Request(FileSystemPage, "vppRoot=%7E%2FGlobal%2F"), "description"));
		}

		[Fact]
		public void ExcludedFoldersAreNotConverted()
		{
			string form = NativeFolder("excluded", "Keep/a.txt", "Skip/b.txt");
			string config = Path.Combine(_site.Site, "excludedFolders.config");
			// The exclusion list is placed in the site root, and its entries are paths below the
			// VPP root.
			File.WriteAllText(config, "<folders><folder>Global/Excluded/Skip</folder></folders>");
			try
			{
				Assert.Equal("completed", Text(_site.Poll(FileSystemPage, form), "status"));
			}
			finally
			{
				// Deleted in finally so the list can't exclude folders from later conversions on
				// the shared site.
				File.Delete(config);
			}
			string vpp = Path.Combine(_site.Site, "VPP", "Global", "excluded");
			Assert.True(File.Exists(Path.Combine(vpp, "Keep", "a.txt")));
			Assert.False(File.Exists(Path.Combine(vpp, "Skip", "b.txt")));
		}

		/// <summary>
		/// Ten failed files are tolerated, but the eleventh stops the run. A following conversion
		/// with ten failing files completes, so the failure count starts over for each conversion.
		/// </summary>
		[Fact]
		public void TheEleventhFailedFileStopsAConversionAndTheNextConversionCountsAfresh()
		{
			string[] eleven = Enumerable.Range(1, 11).Select(i => "f" + i + ".txt").ToArray();
			// Ids from 100 keep these rows apart from other tests' rows: fail11 uses 100-110 and
			// fail10 uses 111-121.
			int id = 100;
			foreach (string folder in new[] { "fail11", "fail10" })
			{
				foreach (string file in eleven)
				{
					// A NULL metadata value can't be read as a string, so the file fails.
					_site.Sql("INSERT INTO tblUnifiedPath VALUES (@p0, @p1); INSERT INTO tblUnifiedPathProperty VALUES (@p0, 'Author', NULL)", id++, "/Global/" + folder + "/" + file);
				}
			}

			// All eleven files of fail11 fail, so the report ends stopped.
			Assert.Equal("stopped", Text(_site.Poll(FileSystemPage, NativeFolder("fail11", eleven)), "status"));
			// Only ten fail10 files are on disk; if the count carried over from fail11, this run
			// would stop too.
			XmlDocument report = _site.Poll(FileSystemPage, NativeFolder("fail10", eleven.Take(10).ToArray()));

			Assert.Equal("completed", Text(report, "status"));
		}

		/// <summary>
		/// A stop is sent while 2000 files are converting; the run must halt partway and copy
		/// nothing more afterwards.
		/// </summary>
		[Fact]
		public void AStopSentAsTheEngineSendsItStopsARunningConversion()
		{
			string form = NativeFolder("stop", Enumerable.Range(1, 2000).Select(i => "f" + i + ".txt").ToArray());
			string vpp = Path.Combine(_site.Site, "VPP", "Global", "stop");

			Assert.Equal("starting", Text(_site.Request(FileSystemPage, form), "status"));
			// Lets the background conversion copy some files before the stop.
			Thread.Sleep(500);
			// Sent as a GET with stop=true and no form, which the page answers with stopped.
			Assert.Equal("stopped", Text(_site.Request(FileSystemPage + "?stop=true", null), "status"));
			Thread.Sleep(500);
			// The files are counted after a pause and again a second later; equal counts show
			// copying ended at the stop.
			int converted = Directory.GetFiles(vpp).Length;
			Thread.Sleep(1000);

			// Between 1 and 1999 means some files were copied but not all.
			Assert.InRange(converted, 1, 1999);
			Assert.Equal(converted, Directory.GetFiles(vpp).Length);
			// Removes the progress file the stopped run left, so later tests on the shared site
			// don't find it.
			File.Delete(Path.Combine(_site.Site, "convertingFileSystem.xml"));
		}

		/// <summary>
		/// Long-string definitions (type 2) listed in props become type 3 and are reported,
		/// unlisted ones keep type 2, and page names become URL segments.
		/// </summary>
		[Fact]
		public void ConvertLinksTurnsTheListedLongStringPropertiesIntoXhtmlStringsAndGivesPagesUrlSegments()
		{
			// Page type 10 has two long-string properties, Body (10) and Notes (11), and props
			// lists only 10.
			_site.Sql("INSERT INTO tblPageType VALUES (10, 'Article', '/Templates/Article.aspx');" +
				"INSERT INTO tblPageDefinition VALUES (10, 10, 2, 'Body'), (11, 10, 2, 'Notes');" +
				"INSERT INTO tblPage VALUES (20, 10, 1, 1, NULL);" +
				"INSERT INTO tblPageLanguage VALUES (20, 1, 'News & Events', '/Templates/Article.aspx?id=20', NULL, NULL)");

			XmlDocument report = _site.Poll(LinksPage, "props=10");

			Assert.Equal("completed", Text(report, "status"));
			Assert.Equal(new[] { "Body on pagetype Article" }, report.SelectNodes("/report/convertedProperties/converted").Cast<XmlNode>().Select(n => n.InnerText));
			// Definition 10 was listed, so it becomes 3, while Notes keeps 2.
			Assert.Equal(new object[] { 3, 2 }, _site.Sql("SELECT fkPageDefinitionTypeID FROM tblPageDefinition WHERE pkID IN (10, 11) ORDER BY pkID").Rows.Cast<System.Data.DataRow>().Select(r => r[0]));
			// The page name 'News & Events' becomes the segment news-events.
			Assert.Equal("news-events", _site.Sql("SELECT URLSegment FROM tblPageLanguage WHERE fkPageID = 20").Rows[0][0]);
		}

		/// <summary>
		/// A trigger aborts updates to any definition named Summary, so both Summary properties
		/// fail. The failure must be logged to MigrateLinksErrors.txt, while Abstract is still
		/// converted and the run completes.
		/// </summary>
		[Fact]
		public void PropertiesWhoseTypeCannotBeChangedAreLoggedAndTheOthersStillConverted()
		{
			_site.Sql("INSERT INTO tblPageType VALUES (11, 'Report', '/Templates/Report.aspx'), (12, 'Memo', '/Templates/Memo.aspx');" +
				"INSERT INTO tblPageDefinition VALUES (14, 11, 2, 'Summary'), (15, 12, 2, 'Summary'), (16, 12, 2, 'Abstract');" +
				"CREATE TRIGGER SummaryLocked BEFORE UPDATE ON tblPageDefinition WHEN OLD.Name = 'Summary' BEGIN SELECT RAISE(ABORT, 'locked'); END");
			try
			{
				XmlDocument report = _site.Poll(LinksPage, "props=14,15,16");

				Assert.Equal("completed", Text(report, "status"));
				Assert.Contains("Abstract on pagetype Memo", report.SelectNodes("/report/convertedProperties/converted").Cast<XmlNode>().Select(n => n.InnerText));
				Assert.Contains("Failed to convert property Summary to XhtmlString", File.ReadAllText(Path.Combine(_site.Site, "MigrateLinksErrors.txt")));
			}
			finally
			{
				// Dropped in finally because it would otherwise block definition updates in later
				// tests on the shared database.
				_site.Sql("DROP TRIGGER SummaryLocked");
			}
		}

		/// <summary>
		/// Robot-style links such as /Templates/Page____31.aspx become id query links, or permanent
		/// links for a page with a GUID, in page rows, work pages and properties. A URL that can't
		/// be read stays as it was and is logged.
		/// </summary>
		[Fact]
		public void RobotLinksBecomePageLinksOrPermanentLinksAndOneThatCannotBeReadIsLeftAndLogged()
		{
			// Page 30 gets Guid30 through @p0 and page 31 has none; definition 12 holds a link on
			// page 30, and 13 holds HTML on work page 130.
			_site.Sql("INSERT INTO tblPageDefinition VALUES (12, 1, 4, 'Link'), (13, 1, 3, 'Text');" +
				"INSERT INTO tblPage VALUES (30, 1, 1, 1, @p0), (31, 1, 1, 1, NULL);" +
				"INSERT INTO tblPageLanguage VALUES (30, 1, 'Thirty', '/Templates/Page____30.aspx', 'thirty', 130), (31, 1, 'Thirty one', '/Templates/Page____31.aspx?mode=print', 'thirty-one', 131);" +
				"INSERT INTO tblWorkPage VALUES (130, 30, 1, 'Thirty', 'http://bad host/Templates/Page____31.aspx', 'thirty'), (131, 31, 1, 'Thirty one', '/Templates/Page____31.aspx', 'thirty-one');" +
				"INSERT INTO tblProperty VALUES (12, 30, 1, '/Templates/Page____31.aspx', NULL);" +
				"INSERT INTO tblWorkProperty VALUES (130, 13, NULL, '<a href=\"/Templates/Page____30.aspx\">x</a>')", Guid30);

			// With props empty, the only changes checked are the rewritten links.
			Assert.Equal("completed", Text(_site.Poll(LinksPage, "props="), "status"));

			// Links to page 30 become ~/link/ plus its GUID as 32 hex digits without dashes.
			string permanent30 = "~/link/" + new Guid(Guid30).ToString("N") + ".aspx";
			Assert.Equal(permanent30, _site.Sql("SELECT LinkURL FROM tblPageLanguage WHERE fkPageID = 30").Rows[0][0]);
			// Page 31 has no GUID, so its link becomes Page.aspx?id=31, with the old query
			// mode=print kept after the id.
			Assert.Equal("/Templates/Page.aspx?id=31&mode=print", _site.Sql("SELECT LinkURL FROM tblPageLanguage WHERE fkPageID = 31").Rows[0][0]);
			Assert.Equal("/Templates/Page.aspx?id=31", _site.Sql("SELECT LinkURL FROM tblWorkPage WHERE pkID = 131").Rows[0][0]);
			Assert.Equal("/Templates/Page.aspx?id=31", _site.Sql("SELECT String FROM tblProperty WHERE fkPageDefinitionID = 12").Rows[0][0]);
			Assert.Equal("<a href=\"" + permanent30 + "\">x</a>", _site.Sql("SELECT LongString FROM tblWorkProperty WHERE fkPageDefinitionID = 13").Rows[0][0]);
			// The space in the host makes this URL unreadable, so it is left untouched.
			Assert.Equal("http://bad host/Templates/Page____31.aspx", _site.Sql("SELECT LinkURL FROM tblWorkPage WHERE pkID = 130").Rows[0][0]);
			Assert.Contains("Failed to convert http://bad host/Templates/Page____31.aspx from robotlink", File.ReadAllText(Path.Combine(_site.Site, "MigrateLinksErrors.txt")));
		}

		/// <summary>
		/// A progress file left by a stopped run is picked up. Its two converted Article properties
		/// and its failure for page 7 appear in the final report, and its counter 1,1,1 is reported
		/// as 3.
		/// </summary>
		[Fact]
		public void AStoppedLinkConversionContinuesFromItsProgressFile()
		{
			File.WriteAllText(Path.Combine(_site.Site, "convertingLinks.xml"),
				"<progress><status>stopped</status><description>aborted</description><ispagesdone>True</ispagesdone><ConvertedProperties>1,1,1</ConvertedProperties>" +
				"<convertedpagetypes><pagetype><name>Article</name><properties>Body,Notes</properties></pagetype></convertedpagetypes>" +
				"<failedconversions><pagetype><name>News</name><failedProperties><pageid>7</pageid><property>Teaser</property></failedProperties></pagetype></failedconversions></progress>");

			XmlDocument report = _site.Poll(LinksPage, "props=");

			Assert.Equal("completed", Text(report, "status"));
			Assert.Equal("3", Text(report, "ConvertedProperties"));
			Assert.Equal(new[] { "Body on pagetype Article", "Notes on pagetype Article" }, report.SelectNodes("/report/convertedProperties/converted").Cast<XmlNode>().Select(n => n.InnerText));
			Assert.Equal("Failed to convert property Teaser on pagetype News due to page 7", report.SelectSingleNode("/report/failedconversions/failed").InnerText);
		}

		// A native folder with the given files (relative paths) in the site's temporary folder, and an
		// empty folder of that name under the versioning provider; gives the form that converts it.
		private string NativeFolder(string name, params string[] files)
		{
			// Each test passes its own name, so its native folder is kept apart from the others in
			// the shared site folder.
			string native = Path.Combine(_site.Site, "native", name);
			foreach (string file in files)
			{
				// Parents are created first, so nested paths like Sub/Deep/c.txt work; each file's
				// content is its relative path, which the copy test reads back.
				Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(native, file)));
				File.WriteAllText(Path.Combine(native, file), file);
			}
			string vpp = Path.Combine(_site.Site, "VPP", "Global");
			// targetPath is the Global folder, while vppRoot names the subfolder created here.
			Directory.CreateDirectory(Path.Combine(vpp, name));
			// Each value is URL-encoded because the paths contain slashes and characters that form
			// encoding must escape.
			return string.Format("vppRoot={0}&nativePath={1}&targetPath={2}", HttpUtility.UrlEncode("~/Global/" + name + "/"), HttpUtility.UrlEncode(native), HttpUtility.UrlEncode(vpp));
		}

		private static string Text(XmlDocument report, string element)
		{
			// A missing element makes SelectSingleNode return null, so reading InnerText throws
			// and the test fails.
			return report.SelectSingleNode("/report/" + element).InnerText;
		}
	}
}
