/*
 * Reads the migration configuration section, which holds an optional extension provider collection
 * and an optional command timeout.
 */
using System.Configuration;

namespace EPiServer.Migration
{
	/// <summary>
	/// Configuration section for the migration.
	/// </summary>
	public class MigrationSection : ConfigurationSection
	{
		/// <summary>
		/// IsDefaultCollection lets the provider add/remove elements sit directly inside the
		/// section.
		/// </summary>
		[ConfigurationProperty("extensions", IsDefaultCollection = true, IsRequired = false)]
		public ProviderSettingsCollection Extensions
		{
			get { return (ProviderSettingsCollection)base["extensions"]; }
		}

		/// <summary>
		/// Falls back to 30 when the attribute is omitted.
		/// </summary>
		[ConfigurationProperty("commandTimeout", IsRequired = false, DefaultValue = 30)]
		public int CommandTimeout
		{
			get { return (int)base["commandTimeout"]; }
		}
	}
}
