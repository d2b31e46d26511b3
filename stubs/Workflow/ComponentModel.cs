// Stand-in for Windows Workflow Foundation 3 (System.Workflow.ComponentModel): activities, dependency-property events, transaction scopes.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Transactions;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.Runtime;

namespace System.Workflow.ComponentModel
{
	public sealed class DependencyProperty
	{
		private DependencyProperty(string name)
		{
			Name = name;
		}

		public string Name { get; private set; }

		public static DependencyProperty Register(string name, Type propertyType, Type ownerType)
		{
			// The type arguments are ignored and nothing is recorded, unlike WF3, which registers
			// each property with its owner type.
			return new DependencyProperty(name);
		}
	}

	/// <summary>A binding of a property to another activity's member; nothing here creates one.</summary>
	public sealed class ActivityBind
	{
	}

	/// <summary>Holds dependency-property values; an event property holds its combined handlers.</summary>
	public abstract class DependencyObject
	{
		private readonly Dictionary<DependencyProperty, object> _values = new Dictionary<DependencyProperty, object>();

		public object GetValue(DependencyProperty dependencyProperty)
		{
			object value;
			return _values.TryGetValue(dependencyProperty, out value) ? value : null;
		}

		public ActivityBind GetBinding(DependencyProperty dependencyProperty)
		{
			return GetValue(dependencyProperty) as ActivityBind;
		}

		public void AddHandler(DependencyProperty dependencyEvent, object value)
		{
			_values[dependencyEvent] = Delegate.Combine(GetValue(dependencyEvent) as Delegate, (Delegate)value);
		}

		public void RemoveHandler(DependencyProperty dependencyEvent, object value)
		{
			_values[dependencyEvent] = Delegate.Remove(GetValue(dependencyEvent) as Delegate, (Delegate)value);
		}

		protected internal T[] GetInvocationList<T>(DependencyProperty dependencyEvent)
		{
			Delegate handlers = GetValue(dependencyEvent) as Delegate;
			return handlers == null ? new T[0] : handlers.GetInvocationList().Cast<T>().ToArray();
		}

		/// <summary>Calls the handlers through reflection; a handler's exception comes out wrapped in a TargetInvocationException.</summary>
		protected internal void RaiseEvent(DependencyProperty dependencyEvent, object sender, EventArgs e)
		{
			Delegate handlers = GetValue(dependencyEvent) as Delegate;
			if (handlers != null)
				handlers.DynamicInvoke(sender, e);
		}
	}

	/// <summary>
	/// Only three states exist here; WF3 also has Canceling, Compensating and Faulting.
	/// </summary>
	public enum ActivityExecutionStatus
	{
		Initialized,
		Executing,
		Closed
	}

	[ActivityValidator(typeof(ActivityValidator))]
	public class Activity : DependencyObject
	{
		public string Name { get; set; }
		public CompositeActivity Parent { get; internal set; }
		internal ActivityExecutionStatus ExecutionStatus { get; set; }

		protected internal virtual ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
		{
			return ActivityExecutionStatus.Closed;
		}

		/// <summary>This activity and all below it, parents first.</summary>
		internal virtual IEnumerable<Activity> Walk()
		{
			yield return this;
		}

		/// <summary>Child indexes from the root, e.g. "/3/0/1"; the root is "".</summary>
		internal string Path
		{
			get { return Parent == null ? string.Empty : Parent.Path + "/" + Parent.Activities.IndexOf(this); }
		}
	}

	public sealed class ActivityCollection : Collection<Activity>
	{
		private readonly CompositeActivity _owner;

		internal ActivityCollection(CompositeActivity owner)
		{
			_owner = owner;
		}

		protected override void InsertItem(int index, Activity item)
		{
			// Items go in whatever CanModifyActivities says, whereas WF3 refuses changes to the
			// collection while it is false.
			item.Parent = _owner;
			base.InsertItem(index, item);
		}
	}

	public class CompositeActivity : Activity
	{
		public CompositeActivity()
		{
			Activities = new ActivityCollection(this);
		}

		public ActivityCollection Activities { get; private set; }
		protected internal bool CanModifyActivities { get; set; }

		internal override IEnumerable<Activity> Walk()
		{
			return new Activity[] { this }.Concat(Activities.SelectMany(a => a.Walk()));
		}

		/// <summary>Runs the children in order; fault and cancellation handlers take no part in a normal run.</summary>
		internal void RunChildren(ActivityExecutionContext executionContext)
		{
			foreach (Activity activity in Activities)
				if (!(activity is FaultHandlersActivity) && !(activity is CancellationHandlerActivity))
					executionContext.Run(activity);
		}
	}

	public sealed class FaultHandlersActivity : CompositeActivity
	{
	}

	public sealed class CancellationHandlerActivity : CompositeActivity
	{
	}

	public sealed class WorkflowTransactionOptions
	{
		public WorkflowTransactionOptions()
		{
			IsolationLevel = IsolationLevel.Serializable;
			TimeoutDuration = TransactionManager.DefaultTimeout;
		}

		public IsolationLevel IsolationLevel { get; set; }
		public TimeSpan TimeoutDuration { get; set; }
	}

	/// <summary>Runs its children inside one transaction; its end is a persistence point.</summary>
	public sealed class TransactionScopeActivity : CompositeActivity
	{
		private readonly WorkflowTransactionOptions _options = new WorkflowTransactionOptions();

		public WorkflowTransactionOptions TransactionOptions
		{
			get { return _options; }
		}

		protected internal override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
		{
			System.Transactions.TransactionOptions options = new System.Transactions.TransactionOptions();
			options.IsolationLevel = _options.IsolationLevel;
			options.Timeout = _options.TimeoutDuration;
			using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, options))
			{
				RunChildren(executionContext);
				scope.Complete();
			}
			return ActivityExecutionStatus.Closed;
		}
	}

	public abstract class ActivityCondition : DependencyObject
	{
		public abstract bool Evaluate(Activity activity, IServiceProvider provider);
	}

	/// <summary>Runs activities on the instance's thread: skips those already closed and stops when an abort is asked for.</summary>
	public sealed class ActivityExecutionContext : IServiceProvider
	{
		private readonly WorkflowInstance _instance;

		internal ActivityExecutionContext(WorkflowInstance instance)
		{
			_instance = instance;
		}

		public object GetService(Type serviceType)
		{
			return _instance.Runtime.GetService(serviceType);
		}

		internal void Run(Activity activity)
		{
			if (activity.ExecutionStatus == ActivityExecutionStatus.Closed)
				return;
			if (_instance.AbortRequested)
				throw new WorkflowInstance.AbortException();
			activity.ExecutionStatus = ActivityExecutionStatus.Executing;
			activity.Execute(this);
			activity.ExecutionStatus = ActivityExecutionStatus.Closed;
			if (activity is TransactionScopeActivity)
				_instance.Persist();
		}
	}
}
