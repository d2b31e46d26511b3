/*
 * Runs a site migration as a Windows Workflow Foundation sequential workflow whose steps are the
 * private handlers below; InitializeComponent attaches each handler to a MigrationStepActivity and
 * fixes the run order. The steps run in this order: membership registration, users, roles,
 * profiles, object store, database data, schema finalization, web.config update and workflow
 * persistence scripts. Next, files and then links run in a ParallelActivity branch beside the
 * creation of missing template files, and enterprise settings and indexing come last. Nine steps
 * sit in their own TransactionScopeActivity, all Serializable except the RepeatableRead enterprise
 * scope, with timeouts from ten minutes to five days. All handlers share state through the static
 * MigrationEngine.CurrentContext and ConfigurationHandler, and the Initialized and Completed
 * events bracket the run with the BeforeMigration and AfterMigration notifications.
 */
namespace EPiServer.Migration
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Workflow.ComponentModel;
    using System.Workflow.ComponentModel.Compiler;
    using System.Workflow.ComponentModel.Serialization;
    using System.Workflow.Runtime;
    using System.Workflow.Activities;
    using System.Workflow.Activities.Rules;
    using System.Xml;
    using System.Web;
    using System.Net;
    using System.Runtime.InteropServices;
    using System.Diagnostics;
    using System.IO;
    using System.Data;
    using System.Data.Common;
    using System.Security.Principal;
    using System.Reflection;
    using System.Threading;
    using EPiServer;
    using EPiServer.Security;
    using EPiServer.Enterprise;
    using EPiServer.Web.Hosting;
    using EPiServer.Core;
    using EPiServer.Web;
    using EPiServer.Data;
    using EPiServer.Web.PropertyControls;
    using EPiServer.Configuration;
    using System.Web.Profile;
    using EPiServer.Implementation;
    using EPiServer.Migration.TemplateFiles;

    /// <summary>
    /// Represents a state of the migration process 
    /// </summary>
    public enum RequestStatus
    {
        /// <summary>
        /// Request completed sucessfully
        /// </summary>
        complete,
        
        /// <summary>
        /// Request failed
        /// </summary>
        failed,
        
        /// <summary>
        /// Request is in progress
        /// </summary>
        inprogress
    }
    
    /// <summary>
    /// Activity steps for the migration 
    /// </summary>
    public partial class MigrationWorkflow : SequentialWorkflowActivity
    {
        /// <summary>
        /// Physical root for virtual path providers. It is null until set and is read only by
        /// MigrateFiles, which copies it onto the target configuration when the run is not a new
        /// migration.
        /// </summary>
        internal string _physicalVppRoot;
        /// <summary>
        /// Starts empty. MakeConvertLinksRequest URL-encodes it into the props field of every link
        /// conversion request, so an empty value sends props= with nothing after it.
        /// </summary>
        internal string _propertiesToConvert = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="MigrationWorkflow"/> class.
        /// </summary>
        public MigrationWorkflow()
        {
            // Builds the activity tree and event wiring from the designer part. The tree cannot
            // change once this returns, because InitializeComponent ends by setting
            // CanModifyActivities to false.
            InitializeComponent();
        }
       
        /// <summary>
        /// Gets or sets the properties to convert.
        /// </summary>
        /// <value>The properties to convert.</value>
        public string PropertiesToConvert
        {
            get { return _propertiesToConvert; }
            set { _propertiesToConvert = value; }
        }

        /// <summary>
        /// Gets or sets the physical VPP root.
        /// </summary>
        /// <value>The physical VPP root.</value>
        public string PhysicalVppRoot
        {
            get { return _physicalVppRoot; }
            set { _physicalVppRoot = value; }
        }


        #region workflow steps

        /// <summary>
        /// Migrate all database data
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void MigrateDbData(object sender, EventArgs e)
        {
            // The generic step-start event comes before the step-specific BeforeDataBaseMigration
            // event, the same pairing the other data steps use.
            MigrationEngine.CurrentContext.Events.Fire_ActivityStepStart(this, new StepActivityEventArgs(MigrationEngine.CurrentContext, "Start Migrating database"));
            MigrationEngine.CurrentContext.Events.Fire_BeforeDataBaseMigration(this, new MigrationEventArgs(MigrationEngine.CurrentContext));
            MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, "Migrating database data...");

            // The DataAccess is built from the source site's configuration, and every script below
            // is executed through it.
            DataAccess dataAccess = DataAccess.CreateInstance(MigrationEngine.CurrentContext.ConfigurationHandler.SourceConfig);

            //pre-convert user/group sids in multi-value access rights properties
            dataAccess.ExecuteSqlFile(new StreamReader(MigrationEngine.CurrentContext.SqlFilesLocation + "UpdateSidProperties.sql"));

            // Drop custom procedures in 4.62
            dataAccess.ExecuteSqlFile(new StreamReader(MigrationEngine.CurrentContext.SqlFilesLocation + "DropProcedures.sql"));

            // The scripts run in the order written. Each path is SqlFilesLocation joined directly
            // to the file name, so that location must end with a path separator.
            dataAccess.ExecuteSqlFile(new StreamReader(MigrationEngine.CurrentContext.SqlFilesLocation + "MigrateData.sql"));
            // For each match of dataAccess.PlaceHolder in UpdateTables.sql, the delegate returns
            // the source site's RootDir and ignores the matched text itself.
            dataAccess.ExecuteReplaceableSqlFile(new StreamReader(MigrationEngine.CurrentContext.SqlFilesLocation + "UpdateTables.sql"),
                dataAccess.PlaceHolder,
                delegate(Match match)
                {
                    return MigrationEngine.CurrentContext.ConfigurationHandler.SourceConfig.RootDir;
                },
                false);

            // Custom property conversion starts only after all four scripts above have finished.
            // The false argument is passed on unchanged.
            MigrationCustomProperties properties = new MigrationCustomProperties();
            properties.ConvertCustomProperties(false);

            // This clean-up is controlled by a static engine flag. When the flag is off, user
            // entries in the access table keep their domain prefix.
            if (MigrationEngine.DeleteDomainName)
            {
                dataAccess.DeleteDomainPrefixFromTblAccessForUsers();
            }

            // A stop requested during the scripts suppresses only the AfterDataBaseMigrated event
            // and the finished log entry. The step-completed event below is still raised.
            if (MigrationEngine.CurrentContext.State != MigrationState.Stopping)
            {
                MigrationEngine.CurrentContext.Events.Fire_AfterDataBaseMigrated(
                    this,
                    new MigrationEventArgs(MigrationEngine.CurrentContext));

                MigrationEngine.CurrentContext.Log.Write(
                    LogLevel.Information,
                    "Finished migrating database data");
            }

            MigrationEngine.CurrentContext.Events.Fire_ActivityStepCompleted(this, new StepActivityEventArgs(MigrationEngine.CurrentContext, "Complete Migrate database"));
        }


        /// <summary>
        /// Migrates the user.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void MigrateUsers(object sender, EventArgs e)
        {
            // When the MigrateUsers flag is off, the handler does nothing, not even the start and
            // completed events.
            if (MigrationEngine.MigrateUsers)
            {
                MigrationEngine.CurrentContext.Events.Fire_ActivityStepStart(this, new StepActivityEventArgs(MigrationEngine.CurrentContext, "Start Migrating users"));
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, "Migrating users...");

                // Sets the user and group handler's connection string before any user is read.
                // MigrateRoles, which runs next, makes the same call for itself.
                UserAndGroupHandler.SetConnectionString(false);

                // Stays 0 when no membership provider is configured. The step still logs
                // completion with that count and raises its completed event.
                int userCount = 0;

                if (System.Web.Security.Membership.Provider != null)
                {
                    DataAccess dataAccess = DataAccess.CreateInstance(MigrationEngine.CurrentContext.ConfigurationHandler.SourceConfig);

                    using (DbConnection connection = dataAccess.GetConnection)
                    {
                        DbCommand cmd = connection.CreateCommand();
                        cmd.CommandTimeout = dataAccess.CommandTimeout;

                        cmd.CommandText = dataAccess.GetUsersStatement;

                        connection.Open();

                        // Rows are read one at a time. Column 0 holds the user name and column 1
                        // the comment.
                        DbDataReader sourceReader = cmd.ExecuteReader();

                        using (UserAndGroupHandler handler = new UserAndGroupHandler())
                        {
                            while (sourceReader.Read())
                            {
                                // DBNull values become null before they reach MigrateUser. A row
                                // with a null name is passed on, not skipped.
                                string username = sourceReader[0] != DBNull.Value ? sourceReader.GetString(0) : null;
                                string comment = sourceReader[1] != DBNull.Value ? sourceReader.GetString(1) : null;

                                // Only rows that MigrateUser reports as migrated are counted, so
                                // rows it rejects make the logged total smaller than the number of
                                // rows read.
                                if (handler.MigrateUser(username, comment))
                                {
                                    userCount++;
                                }
                            }
                        }
                    }
                }
                
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, string.Format("Finished migrating users. Migrated {0} users", userCount.ToString()));
                MigrationEngine.CurrentContext.Events.Fire_ActivityStepCompleted(this, new StepActivityEventArgs(MigrationEngine.CurrentContext, "Completed migration of users"));
            }
        }

        /// <summary>
        /// Migrates the roles.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void MigrateRoles(object sender, EventArgs e)
        {
            // Gated the same way as MigrateUsers: with the MigrateRoles flag off, no events or log
            // entries are produced.
            if (MigrationEngine.MigrateRoles)
            {
                MigrationEngine.CurrentContext.Events.Fire_ActivityStepStart(this, new StepActivityEventArgs(MigrationEngine.CurrentContext, "Start Migrating roles"));
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, "Migrating Roles...");

                UserAndGroupHandler.SetConnectionString(false);
                // The roles are handled inside UserAndGroupHandler, and the count it returns is
                // used only in the log message.
                int rolecount = UserAndGroupHandler.MigrateRoles();

                MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, string.Format("Finished migrating roles. Migrated {0} roles", rolecount.ToString()));
                MigrationEngine.CurrentContext.Events.Fire_ActivityStepCompleted(this, new StepActivityEventArgs(MigrationEngine.CurrentContext, "Completed migration of roles"));
            }
        }

        /// <summary>
        /// Migrates the profiling.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void MigrateProfiling(object sender, EventArgs e)
        {
            // The start event fires before either check, so listeners get a start and a completion
            // even when nothing is migrated. Both the early return and the normal path raise the
            // completed event.
            MigrationEngine.CurrentContext.Events.Fire_ActivityStepStart(this, new StepActivityEventArgs(MigrationEngine.CurrentContext, "Start Migrating Profiling"));
            // When the profile manager is disabled, the step fires its completed event and returns.
            if (!System.Web.Profile.ProfileManager.Enabled)
            {
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, "Profile Manager is NOT Enabled");
                MigrationEngine.CurrentContext.Events.Fire_ActivityStepCompleted(this, new StepActivityEventArgs(MigrationEngine.CurrentContext, "Completed Migration of Profiling"));
                return;
            }

            // Profile data is moved only when ASP.NET profiles are enabled and the engine's
            // MigrateProfiles flag is also set.
            if (MigrationEngine.MigrateProfiles)
            {
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, "Migrating Profile Properties...");

                MigrateUsersProperty migrateUserProperty = new MigrateUsersProperty();
                // The first pass returns the number of profile property definitions, which is
                // logged as the property total.
                int profileCount = migrateUserProperty.MigrateProfileInfo();

                MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, string.Format("Finished Migrating Profile Properties. Total properties are {0} ", profileCount.ToString()));

                MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, "Migrating Personalize Info such as FirstName, Email and etc....");

                // The second pass reuses profileCount for the number of users whose basic fields
                // were copied. This overwrites the property total, which has already been logged.
                profileCount = migrateUserProperty.MigrateBasicPersonalizeInfo();

                MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, string.Format("Finished Migrating Personalize Info such as FirstName, Email and etc... Total Users are {0} ", profileCount.ToString()));
                // Update the web.Config file here.
                migrateUserProperty.UpdateConfig();
            }
            MigrationEngine.CurrentContext.Events.Fire_ActivityStepCompleted(this, new StepActivityEventArgs(MigrationEngine.CurrentContext, "Completed Migration of Profiling"));
        }

        /// <summary>
        /// Finalize db schema
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void FinalizeDbSchema(object sender, EventArgs e)
        {
            // Follows the MigrateDbData pattern: start event, Before event, log entry, scripts,
            // then the After event guarded by the stop state.
            MigrationEngine.CurrentContext.Events.Fire_ActivityStepStart(this, new StepActivityEventArgs(MigrationEngine.CurrentContext, "Start Finalizing database schema"));
            MigrationEngine.CurrentContext.Events.Fire_BeforeDbSchemaFinalized(this, new MigrationEventArgs(MigrationEngine.CurrentContext));
            MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, "Finalizing database schema...");

            DataAccess dataAccess = DataAccess.CreateInstance(MigrationEngine.CurrentContext.ConfigurationHandler.SourceConfig);
            // The five scripts run in the order listed, each against the schema left by the one
            // before. None of them is skipped on stop, because the stop check comes only after the
            // last.
            dataAccess.ExecuteSqlFile(new StreamReader(MigrationEngine.CurrentContext.SqlFilesLocation + "FinalizeSchema.sql"));
            dataAccess.ExecuteSqlFile(new StreamReader(MigrationEngine.CurrentContext.SqlFilesLocation + "sql_proc.sql"));
            dataAccess.ExecuteSqlFile(new StreamReader(MigrationEngine.CurrentContext.SqlFilesLocation + "UpgradeToSP2.sql"));
            dataAccess.ExecuteSqlFile(new StreamReader(MigrationEngine.CurrentContext.SqlFilesLocation + "UpgradeSP2ToR2.sql"));
            dataAccess.ExecuteSqlFile(new StreamReader(MigrationEngine.CurrentContext.SqlFilesLocation + "FinalizeR2.sql"));

            if (MigrationEngine.CurrentContext.State != MigrationState.Stopping)
            {
                MigrationEngine.CurrentContext.Events.Fire_AfterDbSchemaFinalized(
                    this,
                    new MigrationEventArgs(MigrationEngine.CurrentContext));

                MigrationEngine.CurrentContext.Log.Write(
                    LogLevel.Information,
                    "Finished finalizing database schema");
            }

            MigrationEngine.CurrentContext.Events.Fire_ActivityStepCompleted(this, new StepActivityEventArgs(MigrationEngine.CurrentContext, "Complete Finalizing database schema"));
        }

        /// <summary>
        /// Migrate files
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void MigrateFiles(object sender, EventArgs e)
        {
            MigrationEngine.CurrentContext.Events.Fire_ActivityStepStart(this, new StepActivityEventArgs(MigrationEngine.CurrentContext, "Start Migrating files"));
            MigrationEngine.CurrentContext.Events.Fire_BeforeFileMigration(this, new MigrationEventArgs(MigrationEngine.CurrentContext));
            MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, "Migrating files...");

            // List of FileRoot id's (source nuid) for which migration failed
            // Used to determine what file roots to set ByPassAccessCheck back to false for
            List<string> failedFileRoots = new List<string>();

            // In update mode (NewMigration false), the PhysicalVppRoot supplied to the workflow is
            // written into the target configuration. A new migration leaves the target's own value
            // in place.
            if (!MigrationEngine.ConfigurationHandler.NewMigration)
            {
                //We dont want to suggest static file root in update mode
                XmlNode staticFileTemplate = MigrationEngine.ConfigurationHandler.TargetConfig.StaticFileLocationTemplate;
                MigrationEngine.ConfigurationHandler.TargetConfig.PhysicalVppRoot = PhysicalVppRoot;
            }

            // VPP mappings are created and the illegal-character check is bypassed before Save.
            // The saved target configuration therefore holds both before any file root is
            // converted.
            MigrationEngine.CurrentContext.ConfigurationHandler.CreateVppMappings();

            // Set to true to force check of illegal chars to be ignored
            MigrationEngine.ConfigurationHandler.TargetConfig.BypassIllegalCharactersCheck();

            MigrationEngine.ConfigurationHandler.TargetConfig.Save();


            // Each source file system is looked up in the target configuration under the same key.
            // The target is expected to contain every key the source has.
            foreach (KeyValuePair<string, FileSystemMapping> pair in MigrationEngine.CurrentContext.ConfigurationHandler.SourceConfig.FileSystems)
            {
                // A stop is noticed only between file roots. A root that is already being
                // converted is not interrupted here.
                if (MigrationEngine.CurrentContext.State == MigrationState.Stopping)
                    break;

                // A root already recorded in HandledFileRoots is not converted again, so a second
                // pass in the same process converts only the roots still left.
                if (!FileSystemHandler.HandledFileRoots.Contains(pair.Key))
                {
                    switch (pair.Value.FileSystemType)
                    {
                        // A native root is converted from the source physical root to the target
                        // physical root and the target's virtualPath attribute. A false result
                        // marks the root as failed, and true marks it as handled.
                        case FileSystemType.Native:
                            // Migrate file system
                            if (!FileSystemHandler.ConvertNativeFileSystem(
                                pair.Value.PhysicalRoot,
                                MigrationEngine.CurrentContext.ConfigurationHandler.TargetConfig.FileSystems[pair.Key].PhysicalRoot,
                                MigrationEngine.CurrentContext.ConfigurationHandler.TargetConfig.FileSystems[pair.Key].ConfigNode.Attributes["virtualPath"].Value))
                            {
                                failedFileRoots.Add(pair.Key);
                            }
                            else
                            {
                                FileSystemHandler.HandledFileRoots.Add(pair.Key);
                            }
                            break;

                        // Versioning roots are converted without checking a result and are added
                        // to neither list. They can never trigger the stop below and are never
                        // recorded as handled.
                        case FileSystemType.Versioning:
                            // Migrate versioning file system
                            FileSystemHandler.ConvertVersioningFileSystem(
                                pair.Value.PhysicalRoot,
                                MigrationEngine.CurrentContext.ConfigurationHandler.TargetConfig.FileSystems[pair.Key].PhysicalRoot,
                                pair.Key);
                            break;
                    }
                }
            }

            // Success means no native root failed. The deployed conversion page is then removed
            // and the illegal-character bypass is undone.
            if (failedFileRoots.Count == 0)
            {
                SiteRequestSupport.DeleteDeployedPages("ConvertNativeFileSystem.aspx");

                // Restore the original value for this property
                MigrationEngine.ConfigurationHandler.TargetConfig.ResetIllegalCharactersCheck();
            }
            else
            {
                // Any failed native root stops the whole migration. The warning tells the operator
                // to restart the tool and continue the existing process.
                MigrationEngine.InternalStop();
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Warning, "Failed to convert filesystem therefore migration is stopped. Check that target site is running and then run migration tool again and choose continue existing process");
                // A short pause follows the stop request, as is also done after a failed link
                // conversion.
                Thread.Sleep(100);
            }

            // Restore ByPassAccessCheck to the original value for the file Root where it was changed to true
            MigrationEngine.ConfigurationHandler.ResetByPassAccessCheck(failedFileRoots);
            // Saved again so the restored access-check flags, and the reset illegal-character
            // setting on success, are written to the target configuration.
            MigrationEngine.ConfigurationHandler.TargetConfig.Save();

            // The stop test comes after the access-check reset and save, so those restorations
            // happen even when the step was stopped.
            if (MigrationEngine.CurrentContext.State != MigrationState.Stopping)
            {
                MigrationEngine.CurrentContext.Events.Fire_AfterFileMigration(
                    this,
                    new MigrationEventArgs(MigrationEngine.CurrentContext));

                MigrationEngine.CurrentContext.Log.Write(
                    LogLevel.Information,
                    "Finished migrating files");
            }

            MigrationEngine.CurrentContext.Events.Fire_ActivityStepCompleted(this, new StepActivityEventArgs(MigrationEngine.CurrentContext, "Complete Migrating files"));
        }

        /// <summary>
        /// Migrate soft links.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void MigrateLinks(object sender, EventArgs e)
        {
            MigrationEngine.CurrentContext.Events.Fire_ActivityStepStart(this, new StepActivityEventArgs(MigrationEngine.CurrentContext, "Start Migrating links"));
            MigrationEngine.CurrentContext.Events.Fire_BeforeLinkMigration(this, new MigrationEventArgs(MigrationEngine.CurrentContext));
            MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, "Migrating links");

            // Without IIS running, the step logs an error and returns at once. No page is
            // deployed, the migration is not stopped, and neither AfterLinkMigration nor the
            // step-completed event is raised.
            if (!SiteRequestSupport.IISStarted)
            {
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Error, "Failed to start IIS");
                return;
            }

            // Deploy ConvertLinks page
            SiteRequestSupport.DeployPages("ConvertLinks.aspx", false);

            // Trigger ConvertLinks
            RequestStatus status = RequestStatus.inprogress;
            // Each pass of this loop either sends a stop to the target page or asks it for
            // progress, and only an inprogress result keeps it going. Example: inprogress,
            // inprogress, completed gives three requests and two 30-second waits, about a minute
            // in all.
            do
            {
                // On stop, the target page is told to stop and the loop ends with a failed status.
                if (MigrationEngine.CurrentContext.State == MigrationState.Stopping)
                {
                    StopConvertLinks();
                    status = RequestStatus.failed;
                }
                else
                    status = MakeConvertLinksRequest();

                if (status == RequestStatus.inprogress)
                {
                    // Waits 30 seconds between polls of the target site; the loop ends only on a
                    // "completed" or "stopped" report, a web error or a stop, so a site that keeps
                    // answering with any other status is polled without limit.
                    Thread.Sleep(30000);
                }

            } while (status == RequestStatus.inprogress);

            // On completion the conversion page is removed and LazyIndexerDelay is set to 20
            // seconds. UpdateWebConfig, which runs earlier in the workflow, had set it to two
            // days.
            if (status == RequestStatus.complete)
            {
                SiteRequestSupport.DeleteDeployedPages("ConvertLinks.aspx");

                // Set LazyIndexerDelay to 20 seconds
                MigrationEngine.ConfigurationHandler.TargetConfig.LazyIndexerDelay = new TimeSpan(0, 0, 20);
                MigrationEngine.ConfigurationHandler.TargetConfig.Save();
            }
            else
            {
                // A failed or stopped conversion leaves ConvertLinks.aspx deployed and stops the
                // migration.
                MigrationEngine.InternalStop();
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Warning, "Failed to convert links therefore migration is stopped. Check that target site is running and then run migration tool again and choose continue existing process");
                System.Threading.Thread.Sleep(100);
            }

            // Check error log 
            string logfile = Path.Combine(MigrationEngine.ConfigurationHandler.TargetConfig.SiteLocation, "MigrateLinksErrors.txt");
            // The error file in the target SiteLocation is checked whatever the outcome. Only its
            // existence is tested, and the warning points the operator to it.
            if (new FileInfo(logfile).Exists)
            {
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Warning, string.Format("Some pages failed during migration. See {0} for detailed information", logfile));
            }

            if (MigrationEngine.CurrentContext.State != MigrationState.Stopping)
            {
                MigrationEngine.CurrentContext.Events.Fire_AfterLinkMigration(
                    this,
                    new MigrationEventArgs(MigrationEngine.CurrentContext));

                MigrationEngine.CurrentContext.Log.Write(
                    LogLevel.Information,
                    "Finished migrating links");
            }

            MigrationEngine.CurrentContext.Events.Fire_ActivityStepCompleted(this, new StepActivityEventArgs(MigrationEngine.CurrentContext, "Complete Migrating links"));
        }

        /// <summary>
        /// Requests the link conversion page on the target site and reports its progress.
        /// </summary>
        /// <returns>The status</returns>
        private RequestStatus MakeConvertLinksRequest()
        {
            // SiteUrl is joined directly to the page name, so it must end with a slash.
            string url = MigrationEngine.ConfigurationHandler.TargetConfig.SiteUrl + "ConvertLinks.aspx";

            // URL-encoding keeps characters such as & or = in the property list from splitting the
            // form field. For example, a,b becomes props=a%2cb.
            string postdata = string.Format("props={0}", HttpUtility.UrlEncode(PropertiesToConvert));

            string retvalue = string.Empty;
            try
            {
                // Only a WebException is turned into a failed status. Any other exception
                // propagates out of MigrateLinks to the workflow.
                retvalue = SiteRequestSupport.MakeSitePostRequest(new Uri(url), postdata);
            }
            catch (WebException e)
            {
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Warning, "Failed to migrate links:", e);
                return RequestStatus.failed;
            }

            XmlDocument xmldoc = new XmlDocument();
            // A null resolver keeps the parser from fetching external DTDs or entities referenced
            // by the response.
            xmldoc.XmlResolver = null;
            // The response must be well-formed XML. LoadXml throws on anything else, such as an
            // HTML error page, and that exception is not caught here.
            xmldoc.LoadXml(retvalue);

            // Both /report/status and /report/ConvertedProperties must be present, because
            // InnerText is read without a null check. XPath is case-sensitive, so element names
            // must match the report exactly.
            string status = xmldoc.SelectSingleNode("/report/status").InnerText;
            string convertedCount = xmldoc.SelectSingleNode("/report/ConvertedProperties").InnerText;
            // Failed properties and the description are optional and are logged only when present
            // and non-empty.
            XmlNode failProp = xmldoc.SelectSingleNode("/report/failedProperties");
            if (failProp != null && !String.IsNullOrEmpty(failProp.InnerText))
            {
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, "Failed to save properties " + failProp.InnerText);
            }

            MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, String.Format("Processed links for {0} properties, status {1}", convertedCount, status));

            XmlNode desc = xmldoc.SelectSingleNode("/report/description");
            if (desc != null && !String.IsNullOrEmpty(desc.InnerText))
            {
                // A description starting with softlink: is progress and is logged at information
                // level without the prefix; for example, softlink:Page 5 done logs Page 5 done.
                // Any other description is HTML-decoded and logged as an error, but it does not
                // change the returned status.
                if (desc.InnerText.StartsWith("softlink:"))
                {
                    MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, desc.InnerText.Substring("softlink:".Length));
                }
                else
                {
                    MigrationEngine.CurrentContext.Log.Write(LogLevel.Error, "Failed to convert links, reason:" + HttpUtility.HtmlDecode(desc.InnerText));
                }
            }

            // The status is compared exactly and case-sensitively. Completed gives complete,
            // stopped gives failed, and any other text, including empty, gives inprogress and
            // another poll.
            if (String.Equals(status, "completed"))
            {
                // Per-property details are reported only for the final completed response.
                ReportPropertyConversionStatus(xmldoc);
                return RequestStatus.complete;
            }
            else if (String.Equals(status, "stopped"))
            {
                return RequestStatus.failed;
            }
            else
            {
                return RequestStatus.inprogress;
            }
        }

        /// <summary>
        /// Stops the convert links.
        /// </summary>
        private void StopConvertLinks()
        {
            // Targets the same page as the progress request, with stop=true in the query string.
            string url = MigrationEngine.ConfigurationHandler.TargetConfig.SiteUrl + "ConvertLinks.aspx?stop=true";
            // The request uses the default GET method. GetResponse throws WebException for error
            // status codes, and neither this method nor MigrateLinks catches it.
            HttpWebRequest request = WebRequest.Create(new System.Uri(url)) as HttpWebRequest;

            request.UserAgent = "Mozilla/4.0 (compatible; MSIE 5.5; Windows NT 4.0)";
            // The response is requested only to deliver the stop request; it is closed unread.
            request.GetResponse().Close();
        }
        /// <summary>
        /// Reports the property conversion status.
        /// </summary>
        /// <param name="xml">The XML.</param>
        private void ReportPropertyConversionStatus(XmlDocument xml)
        {
            // Converted names are read from lowercase convertedProperties, a different element
            // from the ConvertedProperties count read in MakeConvertLinksRequest. An empty node
            // list logs nothing.
            XmlNodeList convertedNodes = xml.SelectNodes("/report/convertedProperties/converted");
            foreach (XmlNode converted in convertedNodes)
            {
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, String.Format("Converted property '{0}' from LongString to XHtmlString", converted.InnerText));
            }

            // The text of each failed child is logged as it stands, at information level rather
            // than as an error.
            XmlNodeList failedNodes = xml.SelectNodes("/report/failedconversions/failed");
            foreach (XmlNode failed in failedNodes)
            {
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, failed.InnerText);
            }
        }
        /// <summary>
        /// Migrations initialized
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void MigrationInitialized(object sender, EventArgs e)
        {
            // Runs on the workflow's Initialized event, before any step executes, so
            // BeforeMigration precedes every step event.
            MigrationEngine.CurrentContext.Events.Fire_BeforeMigration(
                this,
                new MigrationEventArgs(MigrationEngine.CurrentContext));

            MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, "Migration Started");

            // A DataAccess is created here only to log the source server and database names.
            DataAccess dataAccess = DataAccess.CreateInstance(MigrationEngine.ConfigurationHandler.SourceConfig);
            MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, string.Format("Migrating database '{0}' on server '{1}'", dataAccess.Database, dataAccess.Server));

            // The version is read from the entry assembly, the executable that started the
            // process, not from this library.
            MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, String.Format("Migration Started, current version of migration tool: {0}", System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString()));
        }

        /// <summary>
        /// Migrations completed
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void MigrationCompleted(object sender, EventArgs e)
        {
            // Runs on the workflow's Completed event, after the final step.
            MigrationEngine.CurrentContext.Log.Write(
                LogLevel.Information,
                "Migration Completed");

            MigrationEngine.CurrentContext.Events.Fire_AfterMigration(this, new MigrationEventArgs(MigrationEngine.CurrentContext));
        }

        /// <summary>
        /// Simulates this instance.
        /// </summary>
        private void Simulate()
        {
            // Checks the migration state once per second for at most five seconds and returns as
            // soon as the state is anything but Running. Example: a stop at 2.5 seconds passes the
            // checks at 0, 1 and 2 seconds and returns on the fourth check.
            for (int i = 0; i < 5; i++)
            {
                //If the migration state has changed during the execution of this method, we need to stop (we just need to put a checkpoint here)
                if (MigrationEngine.CurrentContext.State != MigrationState.Running)
                    return;
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Updates the web.config.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void UpdateWebConfig(object sender, EventArgs e)
        {
            MigrationEngine.CurrentContext.Events.Fire_ActivityStepStart(this, new StepActivityEventArgs(MigrationEngine.CurrentContext, "Start Updating WebConfig"));
            MigrationEngine.CurrentContext.Events.Fire_BeforeUpdateWebConfig(this, new MigrationEventArgs(MigrationEngine.CurrentContext));

            // Location is the target web.config path. The backup name is built by replacing text
            // in that full path.
            FileInfo webconfig = new FileInfo(MigrationEngine.CurrentContext.ConfigurationHandler.TargetConfig.Location);
            // Both casings of the file name are replaced; for example, C:\site\Web.config becomes
            // C:\site\web_old.config.
            string oldWebconfig = webconfig.FullName.Replace("web.config", "web_old.config").Replace("Web.config", "web_old.config");                          
            try
            {
                // CopyTo without overwrite throws IOException when the backup already exists, so
                // the first backup made is kept and later runs leave it untouched.
                webconfig.CopyTo(oldWebconfig);
            }
            catch (System.IO.IOException)
            {
                // Ignore copy failure, sometimes the old web_old.config don't want to be overwritten
            }
			
            // connectionStrings.config is looked for next to web.config. A missing file raises
            // FileNotFoundException, which is an IOException and so is also swallowed below.
            string connectionStringsConfig = Path.Combine(Path.GetDirectoryName(MigrationEngine.CurrentContext.ConfigurationHandler.TargetConfig.Location), "connectionStrings.config");
            FileInfo connStrings = new FileInfo(connectionStringsConfig);
            // For example, C:\site\ConnectionStrings.config becomes
            // C:\site\connectionStrings_old.config.
            string oldConnectionStrings = connStrings.FullName.Replace("connectionStrings.config", "connectionStrings_old.config").Replace("ConnectionStrings.config", "connectionStrings_old.config");
            try
            {
                connStrings.CopyTo(oldConnectionStrings);
            }
            catch (System.IO.IOException)
            {
                // Ignore copy failure, sometimes the old connectionStrings_old.config don't want to be overwritten
            }

            // Set LazyIndexerDelay to "2 Days" so that no indexing occurs
            MigrationEngine.ConfigurationHandler.TargetConfig.LazyIndexerDelay = new TimeSpan(2, 0, 0, 0);
            // The start page, root page, waste basket and connection string are copied from the
            // source settings into the target.
            MigrationEngine.ConfigurationHandler.TargetConfig.StartPage = MigrationEngine.ConfigurationHandler.SourceConfig.StartPage;
            MigrationEngine.ConfigurationHandler.TargetConfig.RootPage = MigrationEngine.ConfigurationHandler.SourceConfig.RootPage;
            MigrationEngine.ConfigurationHandler.TargetConfig.WasteBasket = MigrationEngine.ConfigurationHandler.SourceConfig.WasteBasket;
            MigrationEngine.ConfigurationHandler.TargetConfig.ConnectionString = MigrationEngine.ConfigurationHandler.SourceConfig.ConnectionString;

            // Oracle sources also have the connection string entries in web.config rewritten. SQL
            // Server sources use only the ConnectionString setter above.
            if (MigrationEngine.ConfigurationHandler.SourceConfig.IsOracle)
            {
                MigrationEngine.ConfigurationHandler.TargetConfig.UpdateOracleConnectionStringsInWebConfig(MigrationEngine.ConfigurationHandler.TargetConfig.ConnectionString);
            }

            // A single Save writes the two-day indexer delay together with all the copied
            // settings.
            MigrationEngine.CurrentContext.ConfigurationHandler.TargetConfig.Save();

            // Only the After event depends on the stop state. The web.config changes are saved
            // either way.
            if (MigrationEngine.CurrentContext.State != MigrationState.Stopping)
                MigrationEngine.CurrentContext.Events.Fire_AfterUpdateWebConfig(this, new MigrationEventArgs(MigrationEngine.CurrentContext));

            MigrationEngine.CurrentContext.Events.Fire_ActivityStepCompleted(this, new StepActivityEventArgs(MigrationEngine.CurrentContext, "Complete Updating WebConfig"));
        }

        /// <summary>
        /// Updates the object store.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void UpdateObjectStore(object sender, EventArgs e)
        {
            MigrationEngine.CurrentContext.Events.Fire_ActivityStepStart(this, new StepActivityEventArgs(MigrationEngine.CurrentContext, "Start Updating Object Store"));
            MigrationEngine.CurrentContext.Events.Fire_BeforeObjectStoreMigration(this, new MigrationEventArgs(MigrationEngine.CurrentContext));
            MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, "Migrating Object Store...");

            // The whole object store update is done by ObjectStoreHandler, which receives the
            // shared context.
            ObjectStoreHandler.Update(MigrationEngine.CurrentContext);

            if (MigrationEngine.CurrentContext.State != MigrationState.Stopping)
            {
                MigrationEngine.CurrentContext.Events.Fire_AfterObjectStoreMigrated(
                    this,
                    new MigrationEventArgs(MigrationEngine.CurrentContext));

                MigrationEngine.CurrentContext.Log.Write(
                    LogLevel.Information,
                    "Finished migrating Object Store");
            }

            MigrationEngine.CurrentContext.Events.Fire_ActivityStepCompleted(this, new StepActivityEventArgs(MigrationEngine.CurrentContext, "Complete Updating Object Store"));
        }

        /// <summary>
        /// Creates the missing template files.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void CreateMissingTemplateFiles(object sender, EventArgs e)
        {
            MigrationEngine.CurrentContext.Events.Fire_ActivityStepStart(this, new StepActivityEventArgs(MigrationEngine.CurrentContext, "Start Creating Missing Template Files"));
            MigrationEngine.CurrentContext.Events.Fire_BeforeCreatingMissingFile(this, new MigrationEventArgs(MigrationEngine.CurrentContext));
            MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, "Creating missing template files...");

            // Runs in a ParallelActivity branch beside the files-then-links sequence, inside its
            // own ten-hour serializable scope.
            MissingTemplateFileCreator.CreateMissingTemplateFiles(MigrationEngine.CurrentContext);

            if (MigrationEngine.CurrentContext.State != MigrationState.Stopping)
            {
                MigrationEngine.CurrentContext.Events.Fire_AfterCreatingMissingFile(
                    this,
                    new MigrationEventArgs(MigrationEngine.CurrentContext));

                MigrationEngine.CurrentContext.Log.Write(
                    LogLevel.Information,
                    "Finished creating missing template files");
            }

            MigrationEngine.CurrentContext.Events.Fire_ActivityStepCompleted(this, new StepActivityEventArgs(MigrationEngine.CurrentContext, "Complete Creating Missing Template Files"));
        }

        #endregion

        #region sql registration

        /// <summary>
        /// regSql
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void regSql(object sender, EventArgs e)
        {
            // First step of the workflow, in a one-hour serializable scope. The registration
            // routine is chosen by the source database type.
            MigrationEngine.CurrentContext.Events.Fire_ActivityStepStart(this, new StepActivityEventArgs(MigrationEngine.CurrentContext, "Start Registring Membership SQL "));
            
            if (!MigrationEngine.ConfigurationHandler.SourceConfig.IsOracle)
            {
                RegisterAspNetForSqlServer();
            }
            else
            {
                RegisterAspNetForOracle();
            }

            MigrationEngine.CurrentContext.Events.Fire_ActivityStepCompleted(this, new StepActivityEventArgs(MigrationEngine.CurrentContext, "Complete registring Membership SQL "));
        }

        /// <summary>
        /// Uses aspnet_regsql.
        /// </summary>
        /// for SQL Server
        public void RegisterAspNetForSqlServer()
        {
            // Runs aspnet_regsql from the located framework directory against the source server
            // and database, with Windows authentication (-E) and all features (-A all).
            ProcessStartInfo procInfo = new ProcessStartInfo();
            DataAccess dataAccess = DataAccess.CreateInstance(MigrationEngine.CurrentContext.ConfigurationHandler.SourceConfig);
            // Names are quoted so values with spaces stay single arguments. For example, server My
            // Server and database Site give -S "My Server" -d "Site" -E -A all.
            procInfo.Arguments = String.Format(
                "-S {0} -d {1} -E -A all",
                QuoteArgument(dataAccess.Server),
                QuoteArgument(dataAccess.Database));

            procInfo.ErrorDialog = false;

            procInfo.FileName = Framework2Directory + @"\aspnet_regsql.exe";
            procInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // With UseShellExecute true, the process is started through the shell and its output
            // is not captured.
            procInfo.UseShellExecute = true;

            Process process = Process.Start(procInfo);
            // Waits for at most 20 checks two seconds apart, about 40 seconds. The exit code is
            // never read, and a process still running after the wait is left running.
            for (int i = 0; !process.HasExited && i < 20; i++)
            {
                Thread.Sleep(2000);
            }

            if (process.HasExited)
            {
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, "Finished with execution of aspnet_regsql...");
            }
            else
            {
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Warning, "Failed with execution of aspnet_regsql...");
            }
        }

        /// <summary>
        /// Wraps a command line argument in quotes so that it is passed as a single value.
        /// </summary>
        /// <param name="value">The argument value.</param>
        /// <returns>The quoted argument.</returns>
        private static string QuoteArgument(string value)
        {
            // Null or empty gives an empty string rather than two quote marks, so the flag is
            // followed by nothing.
            if (String.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            // Embedded double quotes are removed, not escaped; for example, a"b becomes "ab".
            return "\"" + value.Replace("\"", string.Empty) + "\"";
        }

        /// <summary>
        /// Applies the oracle membershipschema file.
        /// </summary>
        /// for Oracle
        public void RegisterAspNetForOracle()
        {
        }
      
        /// <summary>
        /// Gets the framework2 directory.
        /// </summary>
        /// <value></value>
        public static string Framework2Directory
        {
            get
            {
                // Starts from the directory of the running CLR and scans that directory's parent.
                // For example, when running from Framework\v4.x, the first subdirectory returned
                // whose name starts with v2 is used.
                DirectoryInfo info = new DirectoryInfo(RuntimeEnvironment.GetRuntimeDirectory());
                foreach (DirectoryInfo subdir in info.Parent.GetDirectories())
                {
                    if (subdir.Name.StartsWith("v2"))
                    {
                        return subdir.FullName;
                    }
                }
                // When no subdirectory name starts with v2, the running runtime's own directory is
                // used.
                return info.FullName;
            }
        }

        /// <summary>
        /// Registers the workflow scripts.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void registerWorkflowScripts(object sender, EventArgs e)
        {
            //This is only for sql-server.
            if (!MigrationEngine.ConfigurationHandler.SourceConfig.IsOracle)
            {
                // Runs only for SQL Server sources. For Oracle sources no events or log entries
                // are produced.
                MigrationEngine.CurrentContext.Events.Fire_ActivityStepStart(this, new StepActivityEventArgs(MigrationEngine.CurrentContext, "Start Registring Workflow Scripts"));
                string systemRoot;
                // The v3.0 framework path is built from the windir environment variable, with a
                // fixed Windows directory used when windir is unset or empty.
                if (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("windir")))
                {
                    systemRoot = Environment.ExpandEnvironmentVariables(@"%windir%\Microsoft.NET\Framework\v3.0");
                }
                else
                {
                    systemRoot = @"C:\WINDOWS\Microsoft.NET\Framework\v3.0";
                }
                // The paths point into the framework directory's Windows Workflow Foundation
                // SQL\EN folder.
                string LOGIC_FILE_PATH = Path.Combine(systemRoot, @"Windows Workflow Foundation\SQL\EN\SqlPersistenceService_Logic.sql");
                string SCHEMA_FILE_PATH = Path.Combine(systemRoot, @"Windows Workflow Foundation\SQL\EN\SqlPersistenceService_Schema.sql");

                DataAccess dataAccess = DataAccess.CreateInstance(MigrationEngine.CurrentContext.ConfigurationHandler.SourceConfig);

                // first, move the schema scripts into the DB
                dataAccess.ExecuteSqlFile(new StreamReader(SCHEMA_FILE_PATH), true);
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, "Installed workflow database schema...");

                // next the logic scripts
                Regex reg = new Regex("CREATE PROCEDURE RetrieveCompletedScope", RegexOptions.Compiled);

                // Only the exact text CREATE PROCEDURE RetrieveCompletedScope is matched, and the
                // delegate replaces it with the bracketed, dbo-qualified name. The rest of the
                // logic script passes through unchanged.
                dataAccess.ExecuteReplaceableSqlFile(new StreamReader(LOGIC_FILE_PATH),
                     reg,
                    delegate(Match match)
                    {
                        return "CREATE PROCEDURE [dbo].[RetrieveCompletedScope]";
                    },
                    true);

                MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, "Installed workflow database logic...");

                MigrationEngine.CurrentContext.Events.Fire_ActivityStepCompleted(this, new StepActivityEventArgs(MigrationEngine.CurrentContext, "Complete Registring Workflow Scripts"));
            }
        }

        #endregion

        /// <summary>
        /// Runs in the workflow's only RepeatableRead scope, after the parallel files, links and
        /// template steps. It raises no step events and writes no log entry.
        /// </summary>
        private void UpdateEnterpriseSettings(object sender, EventArgs e)
        {
            EnterpriseSetting enterpriseSetting = new EnterpriseSetting();
            // The enterprise settings and the globalization interface flag are both applied before
            // a single Save of the target configuration.
            enterpriseSetting.UpdateWebConfig(false);

            LanguageSetting languageSetting = new LanguageSetting();
            languageSetting.SetShowGlobalizationUserInterface();

            MigrationEngine.ConfigurationHandler.TargetConfig.Save();
        }

        /// <summary>
        /// Last step, in a ten-minute serializable scope, after MigrateLinks has lowered the
        /// indexer delay. It raises no step events and logs only after EnableIndexing returns.
        /// </summary>
        private void EnableIndexingService(object sender, EventArgs e)
        {
            FileSystemHandler.EnableIndexing(
                    MigrationEngine.ConfigurationHandler.SourceConfig,
                    MigrationEngine.ConfigurationHandler.TargetConfig);

            MigrationEngine.CurrentContext.Log.Write(
                LogLevel.Information,
                "Enabled indexing of versioned filesystems...");
        }
    }
}
