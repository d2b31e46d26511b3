namespace EPiServer.Migration
{
	/// <summary>
	/// Lists the known file system types
	/// </summary>
	public enum FileSystemType
	{
		/// <summary>
		/// Simple type that just maps files between physical and virtual locations
		/// </summary>
		Native,
		/// <summary>
		/// Provides versioning of files within category (year/month/day) and link tracking
		/// </summary>
		Versioning,
		/// <summary>
		/// Mapping to another location
		/// </summary>
		Mapping,
		/// <summary>
		/// Mapping one or more pages to another location
		/// </summary>
		PageMapping,
		/// <summary>
		/// Custom implementation not handled by migration of file systems
		/// </summary>
		Unknown
	}
}
