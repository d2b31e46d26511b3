using System;
using System.IO;

namespace EPiServer.Migration.Tests
{
	/// <summary>
	/// Writes a source (4.x) and a target (5.x) site folder with the web.config files the engine
	/// reads, in a new temporary folder.
	/// </summary>
	internal class TestSites
	{
		public readonly string Root = Path.Combine(Path.GetTempPath(), "migration-tests-" + Guid.NewGuid().ToString("N"));

		public string SourceConfig { get { return Path.Combine(Root, "source", "web.config"); } }
		public string TargetConfig { get { return Path.Combine(Root, "target", "web.config"); } }

		/// <param name="appSettings">extra appSettings add elements of the source</param>
		/// <param name="fileSystem">the source's unifiedFileSystem children (handlers, mappings)</param>
		public TestSites(string appSettings, string fileSystem)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(SourceConfig));
			Directory.CreateDirectory(Path.GetDirectoryName(TargetConfig));
			File.WriteAllText(SourceConfig,
				"<configuration><appSettings>" +
				"<add key='EPsConnection' value='Data Source=127.0.0.1,1;Initial Catalog=Old;User ID=u;Password=p;Connect Timeout=2' />" +
				appSettings +
				"</appSettings><episerver><unifiedFileSystem>" + fileSystem + "</unifiedFileSystem></episerver></configuration>");
			File.WriteAllText(TargetConfig,
				"<configuration><episerver xmlns='http://EPiServer.Configuration.EPiServerSection'>" +
				"<sites><site><siteSettings siteUrl='http://127.0.0.1:1/' pageStartId='1' pageRootId='1' pageWastebasketId='2' indexingDelayAfterPublish='00:00:20' /></site></sites>" +
				"<virtualPath><providers /></virtualPath></episerver></configuration>");
			File.WriteAllText(Path.Combine(Root, "target", "connectionStrings.config"),
				"<connectionStrings><add name='EPiServerDB' connectionString='Data Source=new' /></connectionStrings>");
		}

		public string SourcePath(string relative)
		{
			return Path.Combine(Path.GetDirectoryName(SourceConfig), relative);
		}
	}
}
