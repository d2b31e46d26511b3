// Stand-in for Windows Workflow Foundation 3 (System.Workflow.ComponentModel.Compiler): activity validation.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace System.Workflow.ComponentModel.Compiler
{
	public class ValidationError
	{
		public ValidationError(string errorText)
		{
			ErrorText = errorText;
		}

		public string ErrorText { get; private set; }

		public static ValidationError GetNotSetValidationError(string propertyName)
		{
			return new ValidationError(string.Format("Property '{0}' is not set.", propertyName));
		}

		public override string ToString()
		{
			return ErrorText;
		}
	}

	public sealed class ValidationErrorCollection : Collection<ValidationError>
	{
		public void AddRange(IEnumerable<ValidationError> errors)
		{
			foreach (ValidationError error in errors)
				Add(error);
		}
	}

	public class ValidationManager
	{
	}

	/// <summary>Checks one activity; the base check is that the activity has a name.</summary>
	public class ActivityValidator
	{
		public virtual ValidationErrorCollection Validate(ValidationManager manager, object obj)
		{
			ValidationErrorCollection errors = new ValidationErrorCollection();
			Activity activity = obj as Activity;
			if (activity == null)
				throw new ArgumentException("obj must be an Activity", "obj");
			// Only a missing name is reported here; WF3 also reports names that are not valid
			// identifiers or that repeat within a workflow.
			if (string.IsNullOrEmpty(activity.Name))
				errors.Add(ValidationError.GetNotSetValidationError("Name"));
			return errors;
		}

		/// <summary>Runs the validator that [ActivityValidator] names on every activity of the tree.</summary>
		internal static ValidationErrorCollection ValidateTree(Activity root)
		{
			ValidationErrorCollection errors = new ValidationErrorCollection();
			ValidationManager manager = new ValidationManager();
			foreach (Activity activity in root.Walk())
			{
				ActivityValidatorAttribute attribute = (ActivityValidatorAttribute)Attribute.GetCustomAttribute(activity.GetType(), typeof(ActivityValidatorAttribute), true);
				ActivityValidator validator = (ActivityValidator)Activator.CreateInstance(attribute.ValidatorType, true);
				errors.AddRange(validator.Validate(manager, activity));
			}
			return errors;
		}
	}

	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
	public sealed class ActivityValidatorAttribute : Attribute
	{
		public ActivityValidatorAttribute(Type validatorType)
		{
			ValidatorType = validatorType;
		}

		public Type ValidatorType { get; private set; }
	}

	public enum ValidationOption
	{
		None,
		Optional,
		Required
	}

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Event)]
	public sealed class ValidationOptionAttribute : Attribute
	{
		public ValidationOptionAttribute(ValidationOption validationOption)
		{
			ValidationOption = validationOption;
		}

		/// <summary>
		/// Nothing in this stub reads this attribute, so a Required property left unset passes
		/// validation, whereas WF3 reports it.
		/// </summary>
		public ValidationOption ValidationOption { get; private set; }
	}

	[Serializable]
	public class WorkflowValidationFailedException : Exception
	{
		private readonly ValidationErrorCollection _errors;

		public WorkflowValidationFailedException(string message, ValidationErrorCollection errors)
			: base(message + Environment.NewLine + string.Join(Environment.NewLine, errors.Select(e => e.ErrorText)))
		{
			_errors = errors;
		}

		public ValidationErrorCollection Errors
		{
			get { return _errors; }
		}
	}
}
