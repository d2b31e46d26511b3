// Stand-in for Windows Workflow Foundation 3 (System.Workflow.Activities): sequence, parallel, while and code activities.
using System;
using System.Linq;
using System.Workflow.ComponentModel;

namespace System.Workflow.Activities
{
	public class SequenceActivity : CompositeActivity
	{
		protected internal override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
		{
			RunChildren(executionContext);
			return ActivityExecutionStatus.Closed;
		}
	}

	/// <summary>The root of a workflow: Initialized before its first child runs (not again when resumed), Completed after its last.</summary>
	public class SequentialWorkflowActivity : SequenceActivity
	{
		public static readonly DependencyProperty InitializedEvent = DependencyProperty.Register("Initialized", typeof(EventHandler), typeof(SequentialWorkflowActivity));
		public static readonly DependencyProperty CompletedEvent = DependencyProperty.Register("Completed", typeof(EventHandler), typeof(SequentialWorkflowActivity));

		public event EventHandler Initialized
		{
			add { AddHandler(InitializedEvent, value); }
			remove { RemoveHandler(InitializedEvent, value); }
		}

		public event EventHandler Completed
		{
			add { AddHandler(CompletedEvent, value); }
			remove { RemoveHandler(CompletedEvent, value); }
		}

		protected internal override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
		{
			if (Activities.All(a => a.ExecutionStatus == ActivityExecutionStatus.Initialized))
				RaiseEvent(InitializedEvent, this, EventArgs.Empty);
			RunChildren(executionContext);
			RaiseEvent(CompletedEvent, this, EventArgs.Empty);
			return ActivityExecutionStatus.Closed;
		}
	}

	/// <summary>Runs its branches one after another on the workflow thread.</summary>
	public class ParallelActivity : CompositeActivity
	{
		protected internal override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
		{
			// Branches run strictly one after another in this stub, unlike WF3, which schedules
			// every branch and interleaves them whenever one waits.
			RunChildren(executionContext);
			return ActivityExecutionStatus.Closed;
		}
	}

	public class WhileActivity : CompositeActivity
	{
		public ActivityCondition Condition { get; set; }

		protected internal override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
		{
			while (Condition != null && Condition.Evaluate(this, executionContext))
			{
				// Every child runs on each pass and statuses are reset in place here, whereas
				// WF3's WhileActivity accepts a single child and runs each pass in a new execution
				// context.
				foreach (Activity activity in Activities.SelectMany(a => a.Walk()))
					activity.ExecutionStatus = ActivityExecutionStatus.Initialized;
				RunChildren(executionContext);
			}
			return ActivityExecutionStatus.Closed;
		}
	}

	public class CodeActivity : Activity
	{
		public static readonly DependencyProperty ExecuteCodeEvent = DependencyProperty.Register("ExecuteCode", typeof(EventHandler), typeof(CodeActivity));

		public event EventHandler ExecuteCode
		{
			add { AddHandler(ExecuteCodeEvent, value); }
			remove { RemoveHandler(ExecuteCodeEvent, value); }
		}

		protected internal override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
		{
			RaiseEvent(ExecuteCodeEvent, this, EventArgs.Empty);
			return ActivityExecutionStatus.Closed;
		}
	}

	public class ConditionalEventArgs : EventArgs
	{
		public bool Result { get; set; }
	}

	/// <summary>True when the Condition handler sets Result.</summary>
	public class CodeCondition : ActivityCondition
	{
		public static readonly DependencyProperty ConditionEvent = DependencyProperty.Register("Condition", typeof(EventHandler<ConditionalEventArgs>), typeof(CodeCondition));

		public event EventHandler<ConditionalEventArgs> Condition
		{
			add { AddHandler(ConditionEvent, value); }
			remove { RemoveHandler(ConditionEvent, value); }
		}

		public override bool Evaluate(Activity activity, IServiceProvider provider)
		{
			ConditionalEventArgs e = new ConditionalEventArgs();
			RaiseEvent(ConditionEvent, activity, e);
			return e.Result;
		}
	}
}

namespace System.Workflow.Activities.Rules
{
	// The engine only names this namespace in a using directive; a type must exist for the namespace to exist.
	internal static class NamespaceAnchor
	{
	}
}
