// Stand-in for Windows Workflow Foundation 3 (System.Workflow.Runtime): the runtime, its instances and their events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.Runtime.Hosting;

namespace System.Workflow.Runtime
{
	public class WorkflowEventArgs : EventArgs
	{
		internal WorkflowEventArgs(WorkflowInstance instance)
		{
			WorkflowInstance = instance;
		}

		public WorkflowInstance WorkflowInstance { get; private set; }
	}

	public class WorkflowCompletedEventArgs : WorkflowEventArgs
	{
		internal WorkflowCompletedEventArgs(WorkflowInstance instance)
			: base(instance)
		{
		}
	}

	public class WorkflowTerminatedEventArgs : WorkflowEventArgs
	{
		internal WorkflowTerminatedEventArgs(WorkflowInstance instance, Exception exception)
			: base(instance)
		{
			Exception = exception;
		}

		public Exception Exception { get; private set; }
	}

	public class WorkflowRuntime
	{
		private readonly List<object> _services = new List<object>();
		private bool _started;

		public event EventHandler<WorkflowCompletedEventArgs> WorkflowCompleted;
		public event EventHandler<WorkflowTerminatedEventArgs> WorkflowTerminated;
		public event EventHandler<WorkflowEventArgs> WorkflowAborted;

		public void AddService(object service)
		{
			if (_started)
				throw new InvalidOperationException("Services cannot be added once the workflow runtime has started.");
			_services.Add(service);
		}

		public object GetService(Type serviceType)
		{
			// The first matching service is returned, whereas WF3 throws when more than one added
			// service fits the type.
			return _services.FirstOrDefault(serviceType.IsInstanceOfType);
		}

		public void StartRuntime()
		{
			_started = true;
		}

		/// <summary>Creates the workflow, sets each parameter on the public property of that name and validates the activity tree.</summary>
		public WorkflowInstance CreateWorkflow(Type workflowType, Dictionary<string, object> namedArgumentValues)
		{
			_started = true;
			Activity root = (Activity)Activator.CreateInstance(workflowType);
			if (namedArgumentValues != null)
				foreach (KeyValuePair<string, object> argument in namedArgumentValues)
				{
					PropertyInfo property = workflowType.GetProperty(argument.Key);
					if (property == null || property.GetSetMethod() == null)
						throw new ArgumentException(string.Format("{0} has no public settable property {1}", workflowType.FullName, argument.Key));
					property.SetValue(root, argument.Value, null);
				}
			ValidationErrorCollection errors = ActivityValidator.ValidateTree(root);
			if (errors.Count > 0)
				throw new WorkflowValidationFailedException("The workflow failed validation.", errors);
			return new WorkflowInstance(this, root);
		}

		/// <summary>Loads the instance through the persistence service; Start or Resume runs it on from its last persistence point.</summary>
		public WorkflowInstance GetWorkflow(Guid instanceId)
		{
			WorkflowPersistenceService persistence = Persistence;
			if (persistence == null)
				throw new InvalidOperationException("No persistence service has been added to the workflow runtime.");
			// Each call here builds a new instance from the store, while WF3 returns the instance
			// already in memory for that id and needs no persistence service for it.
			return new WorkflowInstance(this, persistence.LoadWorkflowInstanceState(instanceId));
		}

		internal WorkflowPersistenceService Persistence
		{
			get { return (WorkflowPersistenceService)GetService(typeof(WorkflowPersistenceService)); }
		}

		internal void OnCompleted(WorkflowInstance instance)
		{
			if (WorkflowCompleted != null)
				WorkflowCompleted(this, new WorkflowCompletedEventArgs(instance));
		}

		internal void OnTerminated(WorkflowInstance instance, Exception exception)
		{
			if (WorkflowTerminated != null)
				WorkflowTerminated(this, new WorkflowTerminatedEventArgs(instance, exception));
		}

		internal void OnAborted(WorkflowInstance instance)
		{
			if (WorkflowAborted != null)
				WorkflowAborted(this, new WorkflowEventArgs(instance));
		}
	}

	/// <summary>One workflow run on its own background thread.</summary>
	public sealed class WorkflowInstance
	{
		internal sealed class AbortException : Exception
		{
		}

		private readonly object _lock = new object();
		private readonly Activity _root;
		private Thread _thread;
		private bool _ended;
		private volatile bool _abortRequested;

		internal WorkflowInstance(WorkflowRuntime runtime, Activity root)
		{
			Runtime = runtime;
			_root = root;
		}

		internal WorkflowRuntime Runtime { get; private set; }

		internal bool AbortRequested
		{
			get { return _abortRequested; }
		}

		public void Start()
		{
			lock (_lock)
			{
				if (_thread != null || _ended)
					throw new InvalidOperationException("The workflow instance has already been started.");
				Begin();
			}
		}

		/// <summary>Runs a loaded instance on from its last persistence point; does nothing if it is already running.</summary>
		public void Resume()
		{
			lock (_lock)
			{
				if (_thread == null && !_ended)
					Begin();
			}
		}

		/// <summary>Ends the instance before its next activity and waits for that (unless called from the instance's own thread); the persisted state stays as it was.</summary>
		public void Abort()
		{
			Thread thread;
			lock (_lock)
			{
				if (_ended)
					return;
				_abortRequested = true;
				thread = _thread;
				if (thread == null)
					_ended = true;
			}
			if (thread == null)
				Runtime.OnAborted(this);
			else if (thread != Thread.CurrentThread)
				thread.Join();
		}

		internal void Persist()
		{
			WorkflowPersistenceService persistence = Runtime.Persistence;
			if (persistence != null)
				persistence.SaveWorkflowInstanceState(_root, true);
		}

		private void Begin()
		{
			// Each instance gets a dedicated background thread here; WF3's default scheduler runs
			// instances on thread-pool threads.
			_thread = new Thread(Run);
			_thread.IsBackground = true;
			_thread.Start();
		}

		private void Run()
		{
			Exception error = null;
			bool aborted = false;
			try
			{
				new ActivityExecutionContext(this).Run(_root);
			}
			catch (AbortException)
			{
				aborted = true;
			}
			catch (Exception e)
			{
				error = e;
				while (error is TargetInvocationException && error.InnerException != null)
					error = error.InnerException;
			}
			lock (_lock)
				_ended = true;
			if (aborted)
				Runtime.OnAborted(this);
			else if (error != null)
				Runtime.OnTerminated(this, error);
			else
				Runtime.OnCompleted(this);
		}
	}
}
