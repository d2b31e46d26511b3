namespace EPiServer.Migration
{
    /// <summary>
    /// Interface defining methods a class implementing extension to the migration engine must implement
    /// </summary>
    public interface IMigrationExtension
    {
        /// <summary>
        /// Called when the migration context is initialized. Implementing classes must register handlers for events here.
        /// </summary>
        /// <param name="context"></param>
        void Initialize(MigrationContext context);
    }
}
