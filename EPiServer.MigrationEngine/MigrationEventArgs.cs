using EPiServer.BaseLibrary;
using EPiServer.Migration.ObjectStore462;

namespace EPiServer.Migration
{
	#region Delegates

	/// <summary>
	/// Handler for migration events
	/// </summary>
	public delegate void MigrationEventHandler(object sender, MigrationEventArgs e);

	/// <summary>
	/// Handler for custom object store migration events for specific objects
	/// </summary>
	public delegate void CustomObjectStoreObjectEventHandler(ISession session, ItemInfo item, MigrationEventArgs e);

    /// <summary>
    /// Handler for migration error events
    /// </summary>
    public delegate void MigrationErrorHandler(object sender, MigrationErrorEventArgs e);

	#endregion

	/// <summary>
	/// Types of migration states
	/// </summary>
    public enum MigrationState
    {
        /// <summary>
        /// The source web.config file is not validated, nothing has been migrated
        /// </summary>
        NotValidated,
        /// <summary>
        /// The source web.config file is validated, nothing has been migrated
        /// </summary>
        Validated,
        /// <summary>
        /// Migration is running
        /// </summary>
        Running,
        /// <summary>
        /// Migration is completed
        /// </summary>
        Complete,
        /// <summary>
        /// Migration is being stopped
        /// </summary>
        Stopping,
        /// <summary>
        /// Migration is stopped
        /// </summary>
        Stopped,
        /// <summary>
        /// Migration is in error state
        /// </summary>
        Error
    }

	/// <summary>
	/// Types of log levels
	/// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// An error
        /// </summary>
        Error,
        /// <summary>
        /// A warning
        /// </summary>
        Warning,
        /// <summary>
        /// Information, actions done
        /// </summary>
        Information
    }

	/// <summary>
	/// Types of profiles
	/// </summary>
    public enum TypeOfProfile
    {
        /// <summary>
        /// Generic profile not related to any EPiServer property
        /// </summary>
        BasicProfile = 0,
        /// <summary>
        /// Profile holding contact information about a contact
        /// </summary>
        EPiRelatedProfile = 1,
        /// <summary>
        /// Profile holding subscription information about a contact
        /// </summary>
        SubscriptionProfile = 2
    }
}
