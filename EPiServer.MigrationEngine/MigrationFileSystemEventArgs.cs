namespace EPiServer.Migration
{
	/// <summary>
	/// Event arguments for migrating a file system that the migration does not know.
	/// </summary>
	public class MigrationFileSystemEventArgs : MigrationEventArgs
	{
		private string _virtualName;
		private FileSystemMapping _ufsMapping;
		/// <summary>
		/// Handled starts false and is only set by a subscriber. Fire_MigrateUnknownFileSystem
		/// stops calling further handlers once it is true.
		/// </summary>
		private bool _handled;

		/// <summary>
		/// Both values are stored as given, without any null check.
		/// </summary>
		public MigrationFileSystemEventArgs(MigrationContext context, string virtualName, FileSystemMapping ufsMapping)
			: base(context)
		{
			_virtualName = virtualName;
			_ufsMapping = ufsMapping;
		}

		public FileSystemMapping UFSMapping
		{
			get { return _ufsMapping; }
			set { _ufsMapping = value; }
		}

		public string VirtualName
		{
			get { return _virtualName; }
			set { _virtualName = value; }
		}

		public bool Handled
		{
			get { return _handled; }
			set { _handled = value; }
		}
	}
}
