using System.IO;
using System.Reflection;

namespace EPiServer.Migration
{
	/// <summary>
	/// Represents the migration context made available to migration extensions
	/// </summary>
	public class MigrationContext
	{
		/// <summary>
		/// Each context owns its own events object, so handlers attached to one context are not
		/// seen by another.
		/// </summary>
		private MigrationEvents _events = new MigrationEvents();
		private Logger _log = new Logger();

		internal MigrationContext()
		{
		}

		/// <summary>
		/// Gets the location where the sql files are placed
		/// </summary>
		public string SqlFilesLocation
		{
			get 
			{ 
				// The scripts folder is resolved beside the running assembly, not beside either
				// site.
				string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

				// The database flavour follows the source configuration only; the target is not
				// consulted.
				if (ConfigurationHandler.SourceConfig.IsOracle)
					return dir +  "\\DatabaseScripts\\OracleServer\\";

                return dir + "\\DatabaseScripts\\MSSQLServer\\";
			}
		}

		/// <summary>
		/// Gets the EPiServer 4 physical site path
		/// </summary>
		public string EPiServer4SitePath
		{
			// Both site paths are the folder holding the configured file, so they require a loaded
			// configuration handler.
			get { return Path.GetDirectoryName(ConfigurationHandler.SourceConfig.Location); }
		}

		/// <summary>
		/// Gets the EPiServer 5 physical site path
		/// </summary>
		public string EPiServer5SitePath
		{
			get { return Path.GetDirectoryName(ConfigurationHandler.TargetConfig.Location); }
		}

		/// <summary>
		/// Gets the WebConfigHandler instance for the migration being performed
		/// </summary>
		public WebConfigHandler ConfigurationHandler
		{
			// Reads the engine's static handler, which stays null until a Load call builds it and
			// returns to null after Reset.
			get { return MigrationEngine.ConfigurationHandler; }
		}

		/// <summary>
		/// Gets the current MigraitonState of the migration being performed
		/// </summary>
		public MigrationState State
		{
			get { return MigrationEngine.State; }
		}

		/// <summary>
		/// Gets the MigrationEvents instance for the current migration
		/// </summary>
		public MigrationEvents Events
		{
			get { return _events; }
		}

		/// <summary>
		/// Gets the Logger instance for the current migration
		/// </summary>
		public Logger Log
		{
			get { return _log; }
		}
	}
}
