/*
 * Builds a workflow sequence that loops, sleeping 500 ms per pass, while MigrationEngine.State is
 * NotValidated or Validated, then raises ExecuteCode so user code runs the step. The children are
 * built in the constructor, after which the activity tree is locked. A nested validator requires
 * ExecuteCode to be wired whenever the activity has a parent, and nested designer and theme
 * classes style it.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Design;
using System.Workflow.ComponentModel.Serialization;

namespace EPiServer.Migration
{
	/// <summary>
	/// Workflow step that waits until validation is done and then runs its code.
	/// </summary>
	[DefaultEvent("ExecuteCode")]
	[ToolboxItem(typeof(ActivityToolboxItem))]
	[ActivityValidator(typeof(MigrationStepActivity.MigrationStepValidator))]
	[Designer(typeof(MigrationStepActivity.CompositeMigrationActivityDesigner), typeof(IDesigner))]
	public class MigrationStepActivity : SequenceActivity
	{
		/// <summary>
		/// Backing dependency property for ExecuteCode. Handlers are stored on the activity through
		/// AddHandler/RemoveHandler, which is what the validator reads via GetInvocationList.
		/// </summary>
		public static DependencyProperty ExecuteCodeEvent = DependencyProperty.Register("ExecuteCode", typeof(EventHandler), typeof(MigrationStepActivity));

		private CodeActivity DelayNextMigrationStep;
		private CodeActivity migrationStep;
		private WhileActivity whileNotValidated;

		[ValidationOption(ValidationOption.Required)]
		[Category("Handlers")]
		[Description("Please specify the name of the user code method. This will be invoked by the runtime")]
		public event EventHandler ExecuteCode
		{
			add { AddHandler(ExecuteCodeEvent, value); }
			remove { RemoveHandler(ExecuteCodeEvent, value); }
		}

		public MigrationStepActivity()
		{
			InitializeComponent();
		}

		protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
		{
			return base.Execute(executionContext);
		}

		private void Sleep(object sender, EventArgs e)
		{
			// Blocks the workflow thread for half a second per loop pass, so the state is polled
			// roughly twice a second.
			Thread.Sleep(500);
		}

		private void Wait(object sender, ConditionalEventArgs e)
		{
			// Returning true keeps the while loop going. For example, while the engine is
			// Validated the loop keeps sleeping, and the step proceeds only once State holds some
			// other value.
			switch (MigrationEngine.State)
			{
				case MigrationState.NotValidated:
				case MigrationState.Validated:
					e.Result = true;
					return;
				default:
					e.Result = false;
					return;
			}
		}

		private void ExecuteHandler(object sender, EventArgs e)
		{
			RaiseEvent(ExecuteCodeEvent, this, EventArgs.Empty);
		}

		[DebuggerNonUserCode]
		private void InitializeComponent()
		{
			this.CanModifyActivities = true;
			CodeCondition condition = new CodeCondition();
			this.DelayNextMigrationStep = new CodeActivity();
			this.migrationStep = new CodeActivity();
			this.whileNotValidated = new WhileActivity();
			// 
			// DelayNextMigrationStep
			// 
			this.DelayNextMigrationStep.Name = "DelayNextMigrationStep";
			this.DelayNextMigrationStep.ExecuteCode += new EventHandler(this.Sleep);
			// 
			// migrationStep
			// 
			this.migrationStep.Name = "migrationStep";
			this.migrationStep.ExecuteCode += new EventHandler(this.ExecuteHandler);
			// 
			// whileNotValidated
			// 
			this.whileNotValidated.Activities.Add(this.DelayNextMigrationStep);
			condition.Condition += new EventHandler<ConditionalEventArgs>(this.Wait);
			this.whileNotValidated.Condition = condition;
			this.whileNotValidated.Name = "whileNotValidated";
			// 
			// MigrationStepActivity
			// 
			this.Activities.Add(this.whileNotValidated);
			this.Activities.Add(this.migrationStep);
			this.Name = "MigrationStepActivity";
			this.CanModifyActivities = false;
		}

		private class MigrationStepValidator : ActivityValidator
		{
			public override ValidationErrorCollection Validate(ValidationManager manager, object obj)
			{
				ValidationErrorCollection errors = new ValidationErrorCollection();
				MigrationStepActivity activity = obj as MigrationStepActivity;
				if (activity == null)
					throw new InvalidOperationException();

				// An activity with no parent, such as one validated on its own, gets no errors and
				// also skips the base validation.
				if (activity.Parent == null)
					return errors;

				// ExecuteCode counts as set if it has runtime handlers, a binding, or an entry in
				// the markup serializer's events table. The not-set error is added only when all
				// three are missing.
				if (activity.GetInvocationList<EventHandler>(MigrationStepActivity.ExecuteCodeEvent).Length == 0 && activity.GetBinding(MigrationStepActivity.ExecuteCodeEvent) == null)
				{
					Hashtable events = activity.GetValue(WorkflowMarkupSerializer.EventsProperty) as Hashtable;
					if (events == null || events["ExecuteCode"] == null)
						errors.Add(ValidationError.GetNotSetValidationError("ExecuteCode"));
				}

				errors.AddRange(base.Validate(manager, obj));
				return errors;
			}
		}

		private class CompositeActivityTheme : ActivityDesignerTheme
		{
			public CompositeActivityTheme(WorkflowTheme theme)
				: base(theme)
			{
				ForeColor = Color.FromArgb(255, 0, 0, 0);
				BorderColor = Color.FromArgb(255, 128, 128, 128);
				BorderStyle = DashStyle.Solid;
				BackColorStart = Color.FromArgb(255, 255, 240, 255);
				BackColorEnd = Color.FromArgb(255, 253, 138, 250);
				BackgroundStyle = LinearGradientMode.Horizontal;
			}
		}

		[ActivityDesignerTheme(typeof(MigrationStepActivity.CompositeActivityTheme))]
		private class CompositeMigrationActivityDesigner : ActivityDesigner
		{
		}
	}
}
