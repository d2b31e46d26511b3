using System;
using System.Linq;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime.Hosting;

namespace EPiServer.Migration
{
    /// <summary>
    /// Persist class that stores the migration workflow in memory and dispose when migration is done.
    /// </summary>
    /// <remarks>
    /// By default Workflow runtime validates it's configuration upon creation. 
    /// Since MigrationWorkflowHost creates the runtime everytime it is about to start, it forces the persist service to validate it's configuration 
    /// With the default persist service (SqlPersistService) this would require that the migration database is configured even if you are to migrate from and to the same database.
    /// Since the normal SqlPersistService doesn't have a contructor to tell it not to validate it's configuration, we need to create our own.
    /// </remarks>
    internal class MigrationWorkflowPersistenceService : WorkflowPersistenceService
    {
        private object _lock = new object();

        /// <summary>
        /// Holds a single serialized form. Every save, whether a root instance or a completed
        /// context, replaces whatever was stored before.
        /// </summary>
        private byte[] _workflow;
        /// <summary>
        /// Serializes/clones and stores the workflow activity in memory
        /// </summary>        
        private void Save(Activity activity)
        {
            lock (_lock)
            {
                _workflow = GetDefaultSerializedForm(activity);
            }
        }
        /// <summary>
        /// Load a workflow stored in memory
        /// </summary>        
        private Activity Load(Activity outerActivity)
        {
            // Uses the same lock as Save and the Workflow property, so a restore never reads the
            // field while it is being replaced.
            lock (_lock)
            {
                return RestoreFromDefaultSerializedForm(_workflow, outerActivity);
            }
        }

        /// <summary>
        /// Gets or sets the workflow as an serialized binary array.
        /// </summary>
        /// <value>The workflow.</value>
        public byte[] Workflow
        {
            get
            {
                lock (_lock)
                {
                    return _workflow;
                }
            }
            // Lets the host supply or replace the serialized bytes directly. The next load
            // restores from whatever was set here.
            set
            {
                lock (_lock)
                {
                    _workflow = value;
                }
            }
        }

        protected override Activity LoadCompletedContextActivity(Guid scopeId, Activity outerActivity)
        {
            return Load(outerActivity);
        }

        protected override Activity LoadWorkflowInstanceState(Guid instanceId)
        {
            // There is no outer activity for the root instance, so null is passed to the restore.
            return Load(null);
        }

        protected override void SaveCompletedContextActivity(Activity activity)
        {
            Save(activity);
        }

        protected override void SaveWorkflowInstanceState(Activity rootActivity, bool unlock)
        {
            // The unlock flag is ignored because this service keeps no locks.
            Save(rootActivity);
        }

        protected override bool UnloadOnIdle(Activity activity)
        {
            // Returning false keeps idle workflows in memory, so the runtime never unloads them.
            return false;
        }

        /// <summary>
        /// Nothing is locked by this service, so there is nothing to release.
        /// </summary>
        protected override void UnlockWorkflowInstanceState(Activity rootActivity)
        {
        }
    }
}
