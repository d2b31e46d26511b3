/*
 * Drives one migration at a time through a Windows Workflow runtime, with all state held in static
 * fields. Load validates the source and target configuration and the source database, moving the
 * state from NotValidated to Validated. Start loads the configured extensions, then creates and
 * starts a MigrationWorkflow or resumes one rebuilt from a saved file, and sets the state to
 * Running. Stop sets Stopping and aborts the workflow, and the runtime's abort event then moves
 * the state to Stopped. Save writes the paths, converted file roots and persisted workflow bytes
 * to XML for Load(path) to read back, and Reset clears the per-migration state for reuse.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Data;
using System.Xml;
using System.Web;
using System.Configuration;
using System.Resources;
using System.Xml.Schema;
using System.Reflection;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime.Hosting;
using System.Workflow.Runtime;

namespace EPiServer.Migration
{
	/// <summary>
	/// MigrationEngine Class
	/// </summary>
	public static class MigrationEngine
	{
		//Events
		#region Events
        /// <summary>
        /// Initiator of Migration Complete Event
        /// </summary>
        public static event EventHandler MigrationComplete;
        
        /// <summary>
		/// StepActivityStart Event
		/// </summary>
		public static event StepActivityEventHandler MigrationStepActivityStart;

		/// <summary>
		/// StepActivityCompleted Event
		/// </summary>
		public static event StepActivityEventHandler MigrationStepActivityCompleted;

		/// <summary>
		/// StepActivityNotify Event
		/// </summary>
		public static event StepActivityEventHandler MigrationStepActivityNotify;

		/// <summary>
		/// MigrationError Event
		/// </summary>
		public static event MigrationErrorHandler MigrationError;

		/// <summary>
		/// Raised only from WorkflowAborted, and only when the state was Stopping at that moment.
		/// </summary>
		public static event EventHandler MigrationStopped;
        #endregion

        /// <summary>
        /// Created in the static constructor when null; read through LanguageSettings.
        /// </summary>
        public static LanguageSetting _languageSetting;

        #region Member Fields

        /// <summary>
        /// Defaults: users, roles and profiles are migrated, and domain names are kept unless
        /// DeleteDomainName is set.
        /// </summary>
        private static bool _migrateUsers = true;
        private static bool _migrateRoles = true;
        private static bool _migrateProfiles = true;
        private static bool _deleteDomainName = false;

        /// <summary>
        /// Created and started once in the static constructor; Reset does not replace it.
        /// </summary>
        private static WorkflowRuntime _workflowRuntime;
		/// <summary>
		/// Holds the serialized workflow bytes: Save writes them out, Load(path) sets them, and
		/// Reset clears them.
		/// </summary>
		private static MigrationWorkflowPersistenceService _persistenceService;
		private static Logger _log = new Logger();
		/// <summary>
		/// The State property reads and writes this under _lock, while Load, Start and Save read or
		/// set the field directly.
		/// </summary>
		private static MigrationState _state;
		private static object _lock = new object();
		/// <summary>
		/// Null until Start creates a workflow or Load(path) rebuilds one; a non-null value makes
		/// Start resume rather than create, and Stop and Reset set it back to null.
		/// </summary>
		private static WorkflowInstance _workflow;
		private static WebConfigHandler _configHandler;
		private static MigrationContext _currentContext;
		private static bool _extensionsLoaded;
        #endregion

        #region Constructor
        /// <summary>
        /// Runs once, before the first use of any member, so one runtime and one persistence
        /// service serve every migration in the process.
        /// </summary>
        static MigrationEngine()
		{
			if (_currentContext == null)
				_currentContext = new MigrationContext();
			_workflowRuntime = new WorkflowRuntime();

            if (_languageSetting == null)
                _languageSetting = new LanguageSetting();


			_persistenceService = new MigrationWorkflowPersistenceService();

			// The persistence service has to be added before StartRuntime on the last line.
			_workflowRuntime.AddService(_persistenceService);
			_workflowRuntime.WorkflowTerminated += WorkflowTerminated;
			_workflowRuntime.WorkflowCompleted+=WorkflowCompleted;
			_workflowRuntime.WorkflowAborted+=WorkflowAborted;

			// Step events are hooked to this first context here; Start hooks a context rebuilt after
			// Reset the same way.
			_currentContext.Events.StepActivityStart += StepActivityStart;
			_currentContext.Events.StepActivityCompleted += StepActivityCompleted;
			_currentContext.Events.StepActivityNotify += StepActivityNotify;

			_workflowRuntime.StartRuntime();
		}

        #endregion

        #region Validation of Database
        /// <summary>
        /// Adds errors to validationResult only when the source database has page types with a Form
        /// property. For example, two such rows add three SourceErrors (one heading plus one per
        /// row, built from columns 2 and 0) and set Valid to false. When there are no rows, Valid
        /// keeps the value the configuration check gave it.
        /// </summary>
        private static void ValidationOfDataBase(ValidationResult validationResult)
        {
            DataAccess dataAccess = DataAccess.CreateInstance(ConfigurationHandler.SourceConfig);
            DataSet propertyTable = dataAccess.ReadPageTypeWhichHaveFormProperty();

            if (propertyTable != null && propertyTable.Tables[0].Rows.Count > 0)
            {
                validationResult.SourceErrors.Add("There is an old property (Form) which should be resolved before migration");
                foreach (DataRow row in propertyTable.Tables[0].Rows)
                {
                    validationResult.SourceErrors.Add(string.Format("{0} property is on {1} should be fix before migration tools continues",
                        row[2].ToString(),
                        row[0].ToString()));
                }
                validationResult.Valid = false;
            }
            
        }
        #endregion

        /// <summary>
		/// Called to load two configuration files as source & destination of migration and start operation
		/// </summary>
		/// <param name="episerver4ConfigPath"></param>
		/// <param name="episerver5ConfigPath"></param>
		public static ValidationResult Load(string episerver4ConfigPath, string episerver5ConfigPath, bool newMigration)
		{
			//Check State
			if (_state != MigrationState.NotValidated)
				throw new ApplicationException("Load can only be called when the State is MigrationState.NotValidated");

			ValidationResult result = new ValidationResult();

			try
			{
				WebConfig4 config4 = new WebConfig4(episerver4ConfigPath);
				WebConfigCMS configCMS = new WebConfigCMS(episerver5ConfigPath);

				// Assigned before validation, so ConfigurationHandler stays set even when
				// validation fails.
				_configHandler = new WebConfigHandler(config4, configCMS);
				result = _configHandler.Validate(newMigration);
                // Runs even when the configuration check already failed, so both sets of errors
                // are reported together. It relies on SourceConfig, and any exception it throws
                // lands in the catch below.
                ValidationOfDataBase(result);
				// On failure the state stays NotValidated, so Load may be called again.
				if (result.Valid)
						_state = MigrationState.Validated;
				else
				{
					foreach (string str in result.SourceErrors)
						_log.Write(LogLevel.Error, "Source config: {0}", str);
					foreach (string str in result.TargetErrors)
						_log.Write(LogLevel.Error, "Target config: {0}", str);
				}

				// Warnings are logged at Error level whether or not validation passed.
				foreach (string str in result.Warnings)
					_log.Write(LogLevel.Error, "Warning: {0}", str);
			}
			catch (Exception e)
			{
				// Any exception from reading the config files or validating marks the result
				// invalid, and the state is not advanced.
				string err = string.Format("Validation failed: {0}", e.Message);
				result.GeneralErrors.Add(err);
				result.Valid = false;
				_log.Write(LogLevel.Error, "Validation failed:", e);
			}
			return result;
		}

		/// <summary>
		/// Called to load from an existing migration
		/// </summary>
		/// <param name="existingMigrationFilePath"></param>
		public static ValidationResult Load(string existingMigrationFilePath)
		{
			//Check State
			if (_state != MigrationState.NotValidated)
				throw new ApplicationException("Load can only be called when the State is MigrationState.NotValidated");

			ValidationResult result = new ValidationResult();

			try
			{
				string episerver4ConfigPath, episerver5ConfigPath;
				byte[] workflowBytes;

				// Reads the saved file; a missing file or a bad length attribute throws into the
				// catch below.
				LoadExistingMigration(existingMigrationFilePath, out episerver4ConfigPath, out episerver5ConfigPath, out workflowBytes);
				// Always validates as a continued migration (newMigration false).
				result = Load(episerver4ConfigPath, episerver5ConfigPath, false);

				if (result.Valid && workflowBytes != null)
				{
					// The bytes are placed on the persistence service before GetWorkflow, so they
					// are there when the runtime asks that service to load the instance; the id
					// passed is a fresh Guid.
					_persistenceService.Workflow = workflowBytes;
					_workflow = _workflowRuntime.GetWorkflow(Guid.NewGuid());
				}
			}
			catch (Exception e)
			{
				string err = string.Format("Validation failed: {0}", e.Message);
				result.GeneralErrors.Add(err);
				result.Valid = false;
				_log.Write(LogLevel.Error, "Validation failed:", e);
			}
			return result;
		}

		/// <summary>
		/// Load Extensions
		/// </summary>
		private static void LoadExtensions()
		{
			// Extensions load once per migration; Reset clears the flag, so after Reset they are
			// initialised with the new context.
			if (!_extensionsLoaded)
			{
				// Reads the "migration" section from the executable's own configuration file, not
				// from either site's web.config.
				System.Configuration.Configuration appConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
				MigrationSection section = appConfig.GetSection("migration") as MigrationSection;
				Type type;

				foreach (ProviderSettings pSettings in section.Extensions)
				{
					// Type.GetType returns null for a name it cannot resolve, which is turned into
					// a configuration error.
					type = Type.GetType(pSettings.Type);

					if (type == null)
						throw new ConfigurationErrorsException(string.Format("Extension type {0} could not be loaded", pSettings.Type));

					// Creates the extension through its public parameterless constructor.
					object extension = type.Assembly.CreateInstance(type.FullName, false, BindingFlags.CreateInstance, null, new object[] { }, null, new object[] { });

					// Each extension receives the current context, through which it can reach
					// Events, Log and the site paths.
					if (extension is IMigrationExtension)
						((IMigrationExtension)extension).Initialize(_currentContext);
					else
						throw new ConfigurationErrorsException(string.Format("Extension type {0} does not implement {1}", type.FullName, typeof(IMigrationExtension).FullName));
				}

				// Set only after every extension initialised. If one throws, the flag stays false
				// and the next Start initialises all of them again, including those already done.
				_extensionsLoaded = true;
			}
		}

		/// <summary>
		/// Called to start the migration
		/// </summary>
		public static bool Start()
		{
			//Check State
			if (_state != MigrationState.Validated)
				throw new ApplicationException("Start can only be called when the State is MigrationState.Validated");

			try
			{
				// Null only after Reset; the rebuilt context is hooked the same way the static
				// constructor hooked the first one.
				if (_currentContext == null)
				{
					_currentContext = new MigrationContext();
					_currentContext.Events.StepActivityStart += StepActivityStart;
					_currentContext.Events.StepActivityCompleted += StepActivityCompleted;
					_currentContext.Events.StepActivityNotify += StepActivityNotify;
				}


				// A failing extension ends in the outer catch, so Start returns false and the
				// state becomes Error.
				LoadExtensions();
					


				// The state is set to Running before the workflow is created; a validation
				// failure below returns false and puts the engine in Error.
				State = MigrationState.Running;

				// A workflow exists here only when Load(path) rebuilt one. Stop clears it and
				// leaves the state Stopped, so a fresh Start needs Reset and Load first.
				if (_workflow == null)
				{
					try
					{
						Dictionary<string, object> parameters = new Dictionary<string, object>();
						// The dictionary keys are matched by name to public properties of
						// MigrationWorkflow when the runtime creates the instance.
						parameters.Add("PropertiesToConvert", SiteRequestSupport.PropertiesToConvert);
						parameters.Add("PhysicalVppRoot", ConfigurationHandler.TargetConfig.PhysicalVppRoot);
						_workflow = _workflowRuntime.CreateWorkflow(typeof(MigrationWorkflow), parameters);
						_workflow.Start();
					}
					catch (System.Workflow.ComponentModel.Compiler.WorkflowValidationFailedException wfValidationException)
					{
						_log.Write(LogLevel.Error, "Start failed: Workflow validation failed");
						foreach (System.Workflow.ComponentModel.Compiler.ValidationError error in wfValidationException.Errors)
							_log.Write(LogLevel.Error, error.ErrorText);
						// Set directly, because the state was already changed to Running above.
						_state = MigrationState.Error;
						return false;
					}
				}
				else
					_workflow.Resume();
			}
			catch (Exception e)
			{
				// Covers extension, context and resume failures as well as any other workflow
				// creation error.
				_log.Write(LogLevel.Error, "Start failed:", e);
				_state = MigrationState.Error;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Stop the Migration
		/// </summary>
        public static bool Stop()
		{
            try
            {
                _log.Write(LogLevel.Information, "Migration stop requested");
                // Only a Running migration becomes Stopping, and WorkflowAborted reports Stopped
                // only from Stopping. Aborting from any other state therefore raises no
                // MigrationStopped event.
                if (State == MigrationState.Running)
                    State = MigrationState.Stopping;



                if (_workflow != null)
                {
                    // Abort raises the runtime's WorkflowAborted event, handled below.
                    _workflow.Abort();
                    // Cleared so the aborted instance is never resumed.
                    _workflow = null;
                }
            }
            catch (Exception e)
            {
                _log.Write(LogLevel.Error, "Stop failed:", e);
                return false;
            }
            // Also returns true when there was no workflow to abort.
            return true;
        }

		/// <summary>
		/// Queues Stop on a thread-pool thread and returns at once; a failure is only logged by
		/// Stop.
		/// </summary>
		internal static void InternalStop()
		{
			ThreadPool.QueueUserWorkItem(InternalStop);
		}

		private static void InternalStop(object state)
		{
			Stop();
		}

		/// <summary>
		/// Saves the migration so it can be resumed later
		/// </summary>
		public static void Save(string path)
		{
			//Check State
			if (_state != MigrationState.Stopped)
				throw new ApplicationException("Save can only be called when the State is MigrationState.Stopped");

			// The document is laid out as: epiServerMigration holding source and destination
			// elements with a path attribute each, convertedfileroots text, and workflow with a
			// length attribute and BinHex content.
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent = true;

			using (XmlWriter writer = XmlWriter.Create(path, settings))
			{
				writer.WriteStartElement(XmlNames.EPiServerMigration);

				writer.WriteStartElement(XmlNames.Source);
				writer.WriteStartAttribute(XmlNames.Path);
				writer.WriteValue(ConfigurationHandler.SourceConfig.Location);
				writer.WriteEndAttribute();
				writer.WriteEndElement();

				writer.WriteStartElement(XmlNames.Destination);
				writer.WriteStartAttribute(XmlNames.Path);
				writer.WriteValue(ConfigurationHandler.TargetConfig.Location);
				writer.WriteEndAttribute();
				writer.WriteEndElement();

				writer.WriteElementString(XmlNames.ConvertedFileSystemRoots, FileSystemHandler.HandledFileRootsStorageFormat);

				writer.WriteStartElement(XmlNames.Workflow);

				// With no persisted bytes, length 0 is written, so LoadExistingMigration leaves
				// workflowBytes null and Start creates a new workflow. With 3 bytes, length="3" is
				// written followed by 6 hex characters.
				if (_persistenceService.Workflow != null)
				{
					writer.WriteStartAttribute(XmlNames.Length);
					writer.WriteValue(_persistenceService.Workflow.Length);
					writer.WriteEndAttribute();
					writer.WriteBinHex(_persistenceService.Workflow, 0, _persistenceService.Workflow.Length);
				}
				else
				{
					writer.WriteStartAttribute(XmlNames.Length);
					writer.WriteValue(0);
					writer.WriteEndAttribute();
				}

				writer.WriteEndElement();
				writer.WriteEndElement();
			}
		}

		/// <summary>
		/// Resets the engine to be reused
		/// </summary>
		public static void Reset()
		{
			// The workflow runtime and its services survive Reset; only per-migration state,
			// the extensions flag among it, is cleared.
			_extensionsLoaded = false;
			_workflow = null;
			_configHandler = null;
			_currentContext = null;
			_persistenceService.Workflow = null;
			// Reset makes no state check, so it can be called in any state, including Running.
			_state = MigrationState.NotValidated;
		}

		//Properties
		#region Public
		/// <summary>
		/// Gets the MigrationState for the current Migration
		/// </summary>
		public static MigrationState State
		{
			get
			{
				MigrationState state;
				// Locking makes reads and writes made from workflow event threads visible to
				// callers polling State.
				lock (_lock)
				{
					state = _state;
				}
				return state;
			}
			internal set
			{
				lock (_lock)
				{
					_state = value;
				}
			}
		}

		/// <summary>
		/// Gets the WebConfigHandler instance for the migration being performed
		/// </summary>
		public static WebConfigHandler ConfigurationHandler
		{
			// The setter can replace the handler at any time; MigrationContext reads its paths
			// through this property.
			get { return _configHandler; }
			set { _configHandler = value; }
		}

		/// <summary>
		/// Gets the current MigrationContext
		/// </summary>
		internal static MigrationContext CurrentContext
		{
			// Null after Reset until the next Start rebuilds it.
			get { return _currentContext; }
		}

        /// <summary>
        /// Gets the language settings
        /// </summary>
        public static LanguageSetting LanguageSettings
        {
            get { return MigrationEngine._languageSetting; }
        }

        /// <summary>
        /// Plain settings with no state check; they may be changed in any state.
        /// </summary>
        public static bool MigrateUsers
        {
            get { return _migrateUsers; }
            set { _migrateUsers = value; }
        }

        public static bool MigrateRoles
        {
            get { return _migrateRoles; }
            set { _migrateRoles = value; }
        }

        public static bool MigrateProfiles
        {
            get { return _migrateProfiles; }
            set { _migrateProfiles = value; }
        }

        public static bool DeleteDomainName
        {
            get { return _deleteDomainName; }
            set { _deleteDomainName = value; }
        }
        #endregion

        /// <summary>
        /// Shared by Save and LoadExistingMigration, so a renamed constant stops files written
        /// before the change from loading.
        /// </summary>
        private class XmlNames
		{
			internal const string EPiServerMigration = "epiServerMigration";
			internal const string Source = "source";
			internal const string Path = "path";
			internal const string Destination = "destination";
			internal const string Workflow = "workflow";
			internal const string Length = "length";
			internal const string ConvertedFileSystemRoots = "convertedfileroots";
		}

		private static void LoadExistingMigration(string path, out string episerver4ConfigPath, out string episerver5ConfigPath, out byte[] workflowBytes)
		{
			episerver4ConfigPath = null;
			episerver5ConfigPath = null;
			workflowBytes = null;

			using (XmlReader reader = XmlReader.Create(path))
			{
				// Consumes the root element; the loop below then matches child nodes by name.
				reader.ReadStartElement(XmlNames.EPiServerMigration);

				while (reader.Read())
				{
					switch (reader.Name)
					{
						case XmlNames.Source: episerver4ConfigPath = reader.GetAttribute(XmlNames.Path); continue;
						case XmlNames.Destination: episerver5ConfigPath = reader.GetAttribute(XmlNames.Path); continue;
						// ReadElementString moves the reader past the element and restores the
						// converted file roots into FileSystemHandler.
						case XmlNames.ConvertedFileSystemRoots: FileSystemHandler.HandledFileRootsStorageFormat = reader.ReadElementString(); continue;
						case XmlNames.Workflow:
							// int.Parse throws when the attribute is missing or not a number, and
							// Load(path) turns that into a validation error.
							int length = int.Parse(reader.GetAttribute(XmlNames.Length));

							if (length > 0)
							{
								workflowBytes = new byte[length];
								// Decodes exactly length bytes of BinHex content into the buffer.
								reader.ReadElementContentAsBinHex(workflowBytes, 0, length);
							}

                            break;
					}
				}
			}
		}

		//Workflow event handling
		#region Event Handling
		private static void StepActivityStart(object sender, StepActivityEventArgs e)
		{
			// Forwards the step event with its original sender and args, and does nothing when no
			// handler is attached.
			if (MigrationStepActivityStart != null)
				MigrationStepActivityStart(sender, e);
		}
		private static void StepActivityNotify(object sender, StepActivityEventArgs e)
		{
			if (MigrationStepActivityNotify != null)
				MigrationStepActivityNotify(sender, e);
		}
		private static void StepActivityCompleted(object sender, StepActivityEventArgs e)
		{
			if (MigrationStepActivityCompleted != null)
				MigrationStepActivityCompleted(sender, e);
		}
		/// <summary>
		/// The state becomes Complete before subscribers are told.
		/// </summary>
		private static void WorkflowCompleted(object sender, WorkflowCompletedEventArgs e)
		{
			State = MigrationState.Complete;
            
            if (MigrationComplete != null)
                MigrationComplete(sender, new EventArgs());
		}
		/// <summary>
		/// Logs the exception, sets Error, then passes the same exception to MigrationError
		/// subscribers.
		/// </summary>
		private static void WorkflowTerminated(object sender, WorkflowTerminatedEventArgs e)
		{
			_log.Write(LogLevel.Error, "Migration terminated with error:", e.Exception);
			State = MigrationState.Error;
			
			if (MigrationError != null)
				MigrationError(sender, new MigrationErrorEventArgs(e.Exception));
		}
		/// <summary>
		/// An abort in any state other than Stopping is ignored here.
		/// </summary>
		private static void WorkflowAborted(object sender, WorkflowEventArgs e)
		{
			if (State == MigrationState.Stopping)
			{
				State = MigrationState.Stopped;
				_log.Write(LogLevel.Information, "Migration stopped");

				if (MigrationStopped != null)
					MigrationStopped(sender, new EventArgs());
			}
		}
        #endregion
	}

    	#region Supporting classes
	/// <summary>
	/// MigrationErrorEventArgs class
	/// </summary>
	public class MigrationErrorEventArgs
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="e"></param>
		public MigrationErrorEventArgs(Exception e)
			: this(e, null)
		{
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="e"></param>
		/// <param name="additionalInformation"></param>
		public MigrationErrorEventArgs(Exception e, string additionalInformation)
		{
			// additionalInformation is null when the one-argument constructor is used.
			_error = e;
			_additionalInformation = additionalInformation;
		}

        private Exception _error;
        private string _additionalInformation;

		public Exception Error
		{
			get { return _error; }
		}

		public string AdditionalInfomation
		{
			get { return _additionalInformation; }
		}

        }

	/// <summary>
	/// Migrationevents arguments
	/// </summary>
	public class MigrationEventArgs : EventArgs
	{
		private MigrationContext _context;
		/// <summary>
		/// False unless a handler sets MigrationHandled.
		/// </summary>
		private bool _handled;

		/// <summary>
		/// Internal, so these arguments are only created inside this assembly.
		/// </summary>
		internal MigrationEventArgs(MigrationContext context)
		{
			_context = context;
		}

		/// <summary>
		/// Gets the MigrationContext currently used
		/// </summary>
		public MigrationContext Context
		{
			get { return _context; }
		}

		/// <summary>
		/// Gets or sets a bool indicating if the handler handled the event or not
		/// </summary>
		public bool MigrationHandled
		{
			get { return _handled; }
			set { _handled = value; }
		}

	}

	/// <summary>
	/// Migration steps arguments
	/// </summary>
	public class StepActivityEventArgs : MigrationEventArgs
	{
		private string _message;

		internal StepActivityEventArgs(MigrationContext context, string message)
			: base(context)
		{
			// Carries the step's text to the MigrationStepActivity events.
			_message = message;
		}

		/// <summary>
		/// Gets the message associated with the step
		/// </summary>
		public string Message
		{
			get { return _message; }
		}
	}

	

	#endregion

}
