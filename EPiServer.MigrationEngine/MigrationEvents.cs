/*
 * Exposes public events that outside code can subscribe to around each stage of a migration and
 * around step activities, with internal Fire_ methods that the migration code calls to raise them.
 * Each Fire_ method forwards its arguments unchanged and does nothing when no handler is
 * subscribed. Fire_MigrateUnknownFileSystem is the only one that returns a result: it stops at the
 * first subscriber that marks the shared arguments as handled.
 */
using System;
using EPiServer.BaseLibrary;

namespace EPiServer.Migration
{
	/// <summary>
	/// Events raised during the different stages of a migration.
	/// </summary>
	public class MigrationEvents
	{
		/// <summary>
		/// Each Before/After event has its own Fire_ method below, so a subscriber hears a stage
		/// only when the engine calls that method. This class enforces no order between a Before
		/// event and its After event.
		/// </summary>
		public event MigrationEventHandler BeforeMigration;
		public event MigrationEventHandler AfterMigration;
		/// <summary>
		/// The three step-activity events share StepActivityEventHandler, so one handler method can
		/// be attached to start, notify and completed alike.
		/// </summary>
		public event StepActivityEventHandler StepActivityStart;
		public event StepActivityEventHandler StepActivityNotify;
		public event StepActivityEventHandler StepActivityCompleted;
		public event MigrationEventHandler BeforeUpdateWebConfig;
		public event MigrationEventHandler AfterUpdateWebConfig;
		public event MigrationEventHandler BeforeDataBaseMigration;
		public event MigrationEventHandler AfterDataBaseMigrated;
		public event MigrationEventHandler BeforeDbSchemaFinalized;
		public event MigrationEventHandler AfterDbSchemaFinalized;
		public event MigrationEventHandler BeforeFileMigration;
		public event MigrationEventHandler AfterFileMigration;
		public event MigrationEventHandler BeforeLinkMigration;
		public event MigrationEventHandler AfterLinkMigration;
		public event MigrationEventHandler BeforeCreatingMissingFile;
		public event MigrationEventHandler AfterCreatingMissingFile;
		public event MigrationEventHandler BeforeObjectStoreMigration;
		public event MigrationEventHandler AfterObjectStoreMigrated;
		/// <summary>
		/// Unlike the other events, this one carries the session and the detected item instead of a
		/// sender; see Fire_WhenCustomObjectDetected.
		/// </summary>
		public event CustomObjectStoreObjectEventHandler CustomObjectDetected;
		/// <summary>
		/// Subscribers cooperate through the Handled flag on the shared arguments, so they do not
		/// all necessarily run; this event is raised only through Fire_MigrateUnknownFileSystem.
		/// </summary>
		public event EventHandler<MigrationFileSystemEventArgs> MigrateCustomFileSystem;

		/// <summary>
		/// Like the other void Fire_ methods here, this invokes the multicast delegate, so handlers
		/// run in subscription order on the caller's thread. An exception from one handler stops
		/// the remaining handlers and propagates to the caller.
		/// </summary>
		internal void Fire_ActivityStepStart(object sender, StepActivityEventArgs e)
		{
			if (StepActivityStart != null)
				StepActivityStart(sender, e);
		}

		internal void Fire_ActivityStepNotify(object sender, StepActivityEventArgs e)
		{
			if (StepActivityNotify != null)
				StepActivityNotify(sender, e);
		}

		internal void Fire_ActivityStepCompleted(object sender, StepActivityEventArgs e)
		{
			if (StepActivityCompleted != null)
				StepActivityCompleted(sender, e);
		}

		internal void Fire_BeforeMigration(object sender, MigrationEventArgs e)
		{
			if (BeforeMigration != null)
				BeforeMigration(sender, e);
		}

		internal void Fire_AfterMigration(object sender, MigrationEventArgs e)
		{
			if (AfterMigration != null)
				AfterMigration(sender, e);
		}

		internal void Fire_BeforeUpdateWebConfig(object sender, MigrationEventArgs e)
		{
			if (BeforeUpdateWebConfig != null)
				BeforeUpdateWebConfig(sender, e);
		}

		internal void Fire_AfterUpdateWebConfig(object sender, MigrationEventArgs e)
		{
			if (AfterUpdateWebConfig != null)
				AfterUpdateWebConfig(sender, e);
		}

		internal void Fire_BeforeObjectStoreMigration(object sender, MigrationEventArgs e)
		{
			if (BeforeObjectStoreMigration != null)
				BeforeObjectStoreMigration(sender, e);
		}

		internal void Fire_AfterObjectStoreMigrated(object sender, MigrationEventArgs e)
		{
			if (AfterObjectStoreMigrated != null)
				AfterObjectStoreMigrated(sender, e);
		}

		internal void Fire_BeforeDataBaseMigration(object sender, MigrationEventArgs e)
		{
			if (BeforeDataBaseMigration != null)
				BeforeDataBaseMigration(sender, e);
		}

		internal void Fire_AfterDataBaseMigrated(object sender, MigrationEventArgs e)
		{
			if (AfterDataBaseMigrated != null)
				AfterDataBaseMigrated(sender, e);
		}

		internal void Fire_BeforeDbSchemaFinalized(object sender, MigrationEventArgs e)
		{
			if (BeforeDbSchemaFinalized != null)
				BeforeDbSchemaFinalized(sender, e);
		}

		internal void Fire_AfterDbSchemaFinalized(object sender, MigrationEventArgs e)
		{
			if (AfterDbSchemaFinalized != null)
				AfterDbSchemaFinalized(sender, e);
		}

		internal void Fire_BeforeFileMigration(object sender, MigrationEventArgs e)
		{
			if (BeforeFileMigration != null)
				BeforeFileMigration(sender, e);
		}

		internal void Fire_AfterFileMigration(object sender, MigrationEventArgs e)
		{
			if (AfterFileMigration != null)
				AfterFileMigration(sender, e);
		}

		internal void Fire_BeforeLinkMigration(object sender, MigrationEventArgs e)
		{
			if (BeforeLinkMigration != null)
				BeforeLinkMigration(sender, e);
		}

		internal void Fire_AfterLinkMigration(object sender, MigrationEventArgs e)
		{
			if (AfterLinkMigration != null)
				AfterLinkMigration(sender, e);
		}

		internal void Fire_BeforeCreatingMissingFile(object sender, MigrationEventArgs e)
		{
			if (BeforeCreatingMissingFile != null)
				BeforeCreatingMissingFile(sender, e);
		}

		internal void Fire_AfterCreatingMissingFile(object sender, MigrationEventArgs e)
		{
			if (AfterCreatingMissingFile != null)
				AfterCreatingMissingFile(sender, e);
		}

		/// <summary>
		/// Passes session and item where the others pass a sender, matching the three-parameter
		/// CustomObjectStoreObjectEventHandler signature.
		/// </summary>
		internal void Fire_WhenCustomObjectDetected(ISession session, ItemInfo item, MigrationEventArgs e)
		{
			if (CustomObjectDetected != null)
				CustomObjectDetected(session, item, e);
		}

		/// <summary>
		/// Lets each subscriber try to migrate an unknown file system until one of them handles it.
		/// </summary>
		/// <returns>True if a subscriber handled the file system</returns>
		internal bool Fire_MigrateUnknownFileSystem(object sender, MigrationFileSystemEventArgs e)
		{
			// With no subscribers, control falls straight through to returning false, so the file
			// system stays unhandled.
			if (MigrateCustomFileSystem != null)
			{
				foreach (Delegate handler in MigrateCustomFileSystem.GetInvocationList())
				{
					// Each handler gets the caller's sender. DynamicInvoke runs by reflection, so an
					// exception thrown by a handler arrives wrapped in a TargetInvocationException.
					handler.DynamicInvoke(new object[] { sender, e });
					// All handlers share the same e, so a handler that sets Handled ends the loop.
					// For example, with three subscribers where the second sets it, the third
					// never runs and true is returned. Handled is not reset first, so if it is
					// already true on entry, the first handler still runs and the method returns
					// true.
					if (e.Handled)
						return e.Handled;
				}
			}
			// Reached when there are no subscribers or when every handler left Handled false.
			return false;
		}
	}
}
