// Stand-in for Windows Workflow Foundation 3 (System.Workflow.Runtime.Hosting): the persistence service base and the serialized form of a workflow.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Workflow.ComponentModel;

namespace System.Workflow.Runtime.Hosting
{
	public abstract class WorkflowPersistenceService
	{
		/// <summary>What the serialized form holds: the root's type, the paths of its closed activities and its own public settable properties.</summary>
		[Serializable]
		private sealed class SerializedWorkflow
		{
			public string TypeName;
			public List<string> ClosedPaths;
			public Dictionary<string, object> Properties;
		}

		protected internal abstract void SaveWorkflowInstanceState(Activity rootActivity, bool unlock);
		protected internal abstract Activity LoadWorkflowInstanceState(Guid instanceId);
		protected internal abstract void UnlockWorkflowInstanceState(Activity rootActivity);
		protected internal abstract void SaveCompletedContextActivity(Activity activity);
		protected internal abstract Activity LoadCompletedContextActivity(Guid scopeId, Activity outerActivity);
		protected internal abstract bool UnloadOnIdle(Activity activity);

		protected static byte[] GetDefaultSerializedForm(Activity activity)
		{
			SerializedWorkflow form = new SerializedWorkflow();
			form.TypeName = activity.GetType().AssemblyQualifiedName;
			form.ClosedPaths = activity.Walk().Where(a => a.ExecutionStatus == ActivityExecutionStatus.Closed).Select(a => a.Path).ToList();
			form.Properties = new Dictionary<string, object>();
			foreach (PropertyInfo property in OwnProperties(activity.GetType()))
			{
				object value = property.GetValue(activity, null);
				if (value == null || value.GetType().IsSerializable)
					form.Properties.Add(property.Name, value);
			}
			using (MemoryStream stream = new MemoryStream())
			{
				new BinaryFormatter().Serialize(stream, form);
				return stream.ToArray();
			}
		}

		/// <summary>Creates the root by its parameterless constructor and marks the activities that had closed.</summary>
		protected static Activity RestoreFromDefaultSerializedForm(byte[] activityBytes, Activity outerActivity)
		{
			if (activityBytes == null)
				throw new ArgumentNullException("activityBytes");
			SerializedWorkflow form;
			using (MemoryStream stream = new MemoryStream(activityBytes))
				form = (SerializedWorkflow)new BinaryFormatter().Deserialize(stream);
			Activity root = (Activity)Activator.CreateInstance(Type.GetType(form.TypeName, true));
			foreach (Activity activity in root.Walk())
				if (form.ClosedPaths.Contains(activity.Path))
					activity.ExecutionStatus = ActivityExecutionStatus.Closed;
			foreach (PropertyInfo property in OwnProperties(root.GetType()))
				if (form.Properties.ContainsKey(property.Name))
					property.SetValue(root, form.Properties[property.Name], null);
			return root;
		}

		/// <summary>Public settable properties that the workflow's own classes declare (not those of the activity base classes).</summary>
		private static IEnumerable<PropertyInfo> OwnProperties(Type type)
		{
			return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
				.Where(p => p.DeclaringType.Assembly != typeof(Activity).Assembly && p.GetGetMethod() != null && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0);
		}
	}
}
