namespace EPiServer.Migration
{
	using System;
	using System.ComponentModel;
	using System.ComponentModel.Design;
	using System.Workflow.ComponentModel.Compiler;
	using System.Workflow.ComponentModel.Serialization;
	using System.Workflow.ComponentModel;
	using System.Workflow.ComponentModel.Design;
	using System.Workflow.Runtime;
	using System.Workflow.Activities;
	using System.Workflow.Activities.Rules;

	public partial class MigrationWorkflow
	{
		#region Designer generated code
		
		/// <summary>
		/// This method is required for Visual Studio support
		/// </summary>
		private void InitializeComponent()
		{
            this.CanModifyActivities = true;
            this.createMissingTemplateFilesActivity = new MigrationStepActivity();
            this.migrateLinksActivity = new MigrationStepActivity();
            this.migrateFilesActivity = new MigrationStepActivity();
            this.transactionScopeActivity6 = new System.Workflow.ComponentModel.TransactionScopeActivity();
            this.transactionScopeActivity4 = new System.Workflow.ComponentModel.TransactionScopeActivity();
            this.transactionScopeActivity3 = new System.Workflow.ComponentModel.TransactionScopeActivity();
            this.updateIndexingService = new MigrationStepActivity();
            this.updateEnterpriseActivity = new MigrationStepActivity();
            this.sequenceActivity3 = new System.Workflow.Activities.SequenceActivity();
            this.sequenceActivity1 = new System.Workflow.Activities.SequenceActivity();
            this.updateWebConfigActivity = new MigrationStepActivity();
            this.finalizeSchemaActivity = new MigrationStepActivity();
            this.migrateDbDataActivity = new MigrationStepActivity();
            this.regSqlActivity = new MigrationStepActivity();
            this.faultHandlersActivity1 = new System.Workflow.ComponentModel.FaultHandlersActivity();
            this.cancellationHandlerActivity1 = new System.Workflow.ComponentModel.CancellationHandlerActivity();
            this.transactionScopeActivity9 = new System.Workflow.ComponentModel.TransactionScopeActivity();
            this.transactionScopeActivity5 = new System.Workflow.ComponentModel.TransactionScopeActivity();
            this.parallelActivity1 = new System.Workflow.Activities.ParallelActivity();
            this.registerWorkflowDBscripts = new MigrationStepActivity();
            this.transactionScopeActivity7 = new System.Workflow.ComponentModel.TransactionScopeActivity();
            this.transactionScopeActivity2 = new System.Workflow.ComponentModel.TransactionScopeActivity();
            this.transactionScopeActivity1 = new System.Workflow.ComponentModel.TransactionScopeActivity();
            this.updateObjectStoreActivity = new MigrationStepActivity();
            this.migrateProfilingActivity = new MigrationStepActivity();
            this.migrateRolesActivity = new MigrationStepActivity();
            this.migrateUsersActivity = new MigrationStepActivity();
            this.transactionScopeActivity8 = new System.Workflow.ComponentModel.TransactionScopeActivity();
            // 
            // createMissingTemplateFilesActivity
            // 
            this.createMissingTemplateFilesActivity.Name = "createMissingTemplateFilesActivity";
            this.createMissingTemplateFilesActivity.ExecuteCode += new System.EventHandler(this.CreateMissingTemplateFiles);
            // 
            // migrateLinksActivity
            // 
            this.migrateLinksActivity.Name = "migrateLinksActivity";
            this.migrateLinksActivity.ExecuteCode += new System.EventHandler(this.MigrateLinks);
            // 
            // migrateFilesActivity
            // 
            this.migrateFilesActivity.Name = "migrateFilesActivity";
            this.migrateFilesActivity.ExecuteCode += new System.EventHandler(this.MigrateFiles);
            // 
            // transactionScopeActivity6
            // 
            this.transactionScopeActivity6.Activities.Add(this.createMissingTemplateFilesActivity);
            this.transactionScopeActivity6.Name = "transactionScopeActivity6";
            this.transactionScopeActivity6.TransactionOptions.IsolationLevel = System.Transactions.IsolationLevel.Serializable;
            this.transactionScopeActivity6.TransactionOptions.TimeoutDuration = System.TimeSpan.Parse("10:00:00");
            // 
            // transactionScopeActivity4
            // 
            this.transactionScopeActivity4.Activities.Add(this.migrateLinksActivity);
            this.transactionScopeActivity4.Name = "transactionScopeActivity4";
            this.transactionScopeActivity4.TransactionOptions.IsolationLevel = System.Transactions.IsolationLevel.Serializable;
            this.transactionScopeActivity4.TransactionOptions.TimeoutDuration = System.TimeSpan.Parse("5.00:00:00");
            // 
            // transactionScopeActivity3
            // 
            this.transactionScopeActivity3.Activities.Add(this.migrateFilesActivity);
            this.transactionScopeActivity3.Name = "transactionScopeActivity3";
            this.transactionScopeActivity3.TransactionOptions.IsolationLevel = System.Transactions.IsolationLevel.Serializable;
            this.transactionScopeActivity3.TransactionOptions.TimeoutDuration = System.TimeSpan.Parse("5.00:00:00");
            // 
            // updateIndexingService
            // 
            this.updateIndexingService.Name = "updateIndexingService";
            this.updateIndexingService.ExecuteCode += new System.EventHandler(this.EnableIndexingService);
            // 
            // updateEnterpriseActivity
            // 
            this.updateEnterpriseActivity.Name = "updateEnterpriseActivity";
            this.updateEnterpriseActivity.ExecuteCode += new System.EventHandler(this.UpdateEnterpriseSettings);
            // 
            // sequenceActivity3
            // 
            this.sequenceActivity3.Activities.Add(this.transactionScopeActivity6);
            this.sequenceActivity3.Name = "sequenceActivity3";
            // 
            // sequenceActivity1
            // 
            this.sequenceActivity1.Activities.Add(this.transactionScopeActivity3);
            this.sequenceActivity1.Activities.Add(this.transactionScopeActivity4);
            this.sequenceActivity1.Name = "sequenceActivity1";
            // 
            // updateWebConfigActivity
            // 
            this.updateWebConfigActivity.Name = "updateWebConfigActivity";
            this.updateWebConfigActivity.ExecuteCode += new System.EventHandler(this.UpdateWebConfig);
            // 
            // finalizeSchemaActivity
            // 
            this.finalizeSchemaActivity.Name = "finalizeSchemaActivity";
            this.finalizeSchemaActivity.ExecuteCode += new System.EventHandler(this.FinalizeDbSchema);
            // 
            // migrateDbDataActivity
            // 
            this.migrateDbDataActivity.Name = "migrateDbDataActivity";
            this.migrateDbDataActivity.ExecuteCode += new System.EventHandler(this.MigrateDbData);
            // 
            // regSqlActivity
            // 
            this.regSqlActivity.Name = "regSqlActivity";
            this.regSqlActivity.ExecuteCode += new System.EventHandler(this.regSql);
            // 
            // faultHandlersActivity1
            // 
            this.faultHandlersActivity1.Name = "faultHandlersActivity1";
            // 
            // cancellationHandlerActivity1
            // 
            this.cancellationHandlerActivity1.Name = "cancellationHandlerActivity1";
            // 
            // transactionScopeActivity9
            // 
            this.transactionScopeActivity9.Activities.Add(this.updateIndexingService);
            this.transactionScopeActivity9.Name = "transactionScopeActivity9";
            this.transactionScopeActivity9.TransactionOptions.IsolationLevel = System.Transactions.IsolationLevel.Serializable;
            this.transactionScopeActivity9.TransactionOptions.TimeoutDuration = System.TimeSpan.Parse("00:10:00");
            // 
            // transactionScopeActivity5
            // 
            this.transactionScopeActivity5.Activities.Add(this.updateEnterpriseActivity);
            this.transactionScopeActivity5.Name = "transactionScopeActivity5";
            this.transactionScopeActivity5.TransactionOptions.IsolationLevel = System.Transactions.IsolationLevel.RepeatableRead;
            this.transactionScopeActivity5.TransactionOptions.TimeoutDuration = System.TimeSpan.Parse("01:00:00");
            // 
            // parallelActivity1
            // 
            this.parallelActivity1.Activities.Add(this.sequenceActivity1);
            this.parallelActivity1.Activities.Add(this.sequenceActivity3);
            this.parallelActivity1.Name = "parallelActivity1";
            // 
            // registerWorkflowDBscripts
            // 
            this.registerWorkflowDBscripts.Name = "registerWorkflowDBscripts";
            this.registerWorkflowDBscripts.ExecuteCode += new System.EventHandler(this.registerWorkflowScripts);
            // 
            // transactionScopeActivity7
            // 
            this.transactionScopeActivity7.Activities.Add(this.updateWebConfigActivity);
            this.transactionScopeActivity7.Name = "transactionScopeActivity7";
            this.transactionScopeActivity7.TransactionOptions.IsolationLevel = System.Transactions.IsolationLevel.Serializable;
            this.transactionScopeActivity7.TransactionOptions.TimeoutDuration = System.TimeSpan.Parse("01:00:00");
            // 
            // transactionScopeActivity2
            // 
            this.transactionScopeActivity2.Activities.Add(this.finalizeSchemaActivity);
            this.transactionScopeActivity2.Name = "transactionScopeActivity2";
            this.transactionScopeActivity2.TransactionOptions.IsolationLevel = System.Transactions.IsolationLevel.Serializable;
            this.transactionScopeActivity2.TransactionOptions.TimeoutDuration = System.TimeSpan.Parse("10:00:00");
            // 
            // transactionScopeActivity1
            // 
            this.transactionScopeActivity1.Activities.Add(this.migrateDbDataActivity);
            this.transactionScopeActivity1.Name = "transactionScopeActivity1";
            this.transactionScopeActivity1.TransactionOptions.IsolationLevel = System.Transactions.IsolationLevel.Serializable;
            this.transactionScopeActivity1.TransactionOptions.TimeoutDuration = System.TimeSpan.Parse("5.00:00:00");
            // 
            // updateObjectStoreActivity
            // 
            this.updateObjectStoreActivity.Name = "updateObjectStoreActivity";
            this.updateObjectStoreActivity.ExecuteCode += new System.EventHandler(this.UpdateObjectStore);
            // 
            // migrateProfilingActivity
            // 
            this.migrateProfilingActivity.Name = "migrateProfilingActivity";
            this.migrateProfilingActivity.ExecuteCode += new System.EventHandler(this.MigrateProfiling);
            // 
            // migrateRolesActivity
            // 
            this.migrateRolesActivity.Name = "migrateRolesActivity";
            this.migrateRolesActivity.ExecuteCode += new System.EventHandler(this.MigrateRoles);
            // 
            // migrateUsersActivity
            // 
            this.migrateUsersActivity.Name = "migrateUsersActivity";
            this.migrateUsersActivity.ExecuteCode += new System.EventHandler(this.MigrateUsers);
            // 
            // transactionScopeActivity8
            // 
            this.transactionScopeActivity8.Activities.Add(this.regSqlActivity);
            this.transactionScopeActivity8.Name = "transactionScopeActivity8";
            this.transactionScopeActivity8.TransactionOptions.IsolationLevel = System.Transactions.IsolationLevel.Serializable;
            this.transactionScopeActivity8.TransactionOptions.TimeoutDuration = System.TimeSpan.Parse("01:00:00");
            // 
            // MigrationWorkflow
            // 
            this.Activities.Add(this.transactionScopeActivity8);
            this.Activities.Add(this.migrateUsersActivity);
            this.Activities.Add(this.migrateRolesActivity);
            this.Activities.Add(this.migrateProfilingActivity);
            this.Activities.Add(this.updateObjectStoreActivity);
            this.Activities.Add(this.transactionScopeActivity1);
            this.Activities.Add(this.transactionScopeActivity2);
            this.Activities.Add(this.transactionScopeActivity7);
            this.Activities.Add(this.registerWorkflowDBscripts);
            this.Activities.Add(this.parallelActivity1);
            this.Activities.Add(this.transactionScopeActivity5);
            this.Activities.Add(this.transactionScopeActivity9);
            this.Activities.Add(this.cancellationHandlerActivity1);
            this.Activities.Add(this.faultHandlersActivity1);
            this.Name = "MigrationWorkflow";
            this.Initialized += new System.EventHandler(this.MigrationInitialized);
            this.Completed += new System.EventHandler(this.MigrationCompleted);
            this.CanModifyActivities = false;

        }

		#endregion

        private MigrationStepActivity createMissingTemplateFilesActivity;

        private MigrationStepActivity migrateLinksActivity;

        private MigrationStepActivity migrateFilesActivity;

        private System.Workflow.ComponentModel.TransactionScopeActivity transactionScopeActivity6;

        private System.Workflow.ComponentModel.TransactionScopeActivity transactionScopeActivity4;

        private System.Workflow.ComponentModel.TransactionScopeActivity transactionScopeActivity3;

        private MigrationStepActivity updateIndexingService;

        private MigrationStepActivity updateEnterpriseActivity;

        private System.Workflow.Activities.SequenceActivity sequenceActivity3;

        private System.Workflow.Activities.SequenceActivity sequenceActivity1;

        private MigrationStepActivity updateWebConfigActivity;

        private MigrationStepActivity finalizeSchemaActivity;

        private MigrationStepActivity migrateDbDataActivity;

        private MigrationStepActivity regSqlActivity;

        private System.Workflow.ComponentModel.FaultHandlersActivity faultHandlersActivity1;

        private System.Workflow.ComponentModel.CancellationHandlerActivity cancellationHandlerActivity1;

        private System.Workflow.ComponentModel.TransactionScopeActivity transactionScopeActivity9;

        private System.Workflow.ComponentModel.TransactionScopeActivity transactionScopeActivity5;

        private System.Workflow.Activities.ParallelActivity parallelActivity1;

        private MigrationStepActivity registerWorkflowDBscripts;

        private System.Workflow.ComponentModel.TransactionScopeActivity transactionScopeActivity7;

        private System.Workflow.ComponentModel.TransactionScopeActivity transactionScopeActivity2;

        private System.Workflow.ComponentModel.TransactionScopeActivity transactionScopeActivity1;

        private MigrationStepActivity updateObjectStoreActivity;

        private MigrationStepActivity migrateProfilingActivity;

        private MigrationStepActivity migrateRolesActivity;

        private MigrationStepActivity migrateUsersActivity;

        private System.Workflow.ComponentModel.TransactionScopeActivity transactionScopeActivity8;

    }
}
