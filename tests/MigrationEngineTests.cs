using System.Linq;
using Xunit;

namespace EPiServer.Migration.Tests
{
	[Collection("MigrationEngine")]
	public class MigrationEngineTests
	{
		[Fact]
		public void LoadReportsSourceFileSystemFoldersThatDoNotExist()
		{
			TestSites sites = new TestSites(string.Empty,
				"<handlers><handler virtualName='Upload' virtualShare='false' pageDirectory='True' type='EPiServer.FileSystem.Handler.NativeFileSystem,EPiServer' /></handlers>");

			ValidationResult result = MigrationEngine.Load(sites.SourceConfig, sites.TargetConfig, true);

			Assert.False(result.Valid);
			Assert.Contains(result.SourceErrors, e => e.StartsWith("Mapped file system directory '") && e.Contains(sites.SourcePath("Upload")) && e.Contains("does not exist"));
			Assert.Equal(MigrationState.NotValidated, MigrationEngine.State);
		}
	}
}
