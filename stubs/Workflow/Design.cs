// Stand-in for Windows Workflow Foundation 3 (System.Workflow.ComponentModel.Design and .Serialization): designer declarations and the markup events property.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace System.Workflow.ComponentModel.Design
{
	public class ActivityToolboxItem
	{
	}

	public class ActivityDesigner
	{
	}

	public class WorkflowTheme
	{
	}

	public class ActivityDesignerTheme
	{
		public ActivityDesignerTheme(WorkflowTheme theme)
		{
		}

		public Color ForeColor { get; set; }
		public Color BorderColor { get; set; }
		public DashStyle BorderStyle { get; set; }
		public Color BackColorStart { get; set; }
		public Color BackColorEnd { get; set; }
		public LinearGradientMode BackgroundStyle { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityDesignerThemeAttribute : Attribute
	{
		public ActivityDesignerThemeAttribute(Type designerThemeType)
		{
			DesignerThemeType = designerThemeType;
		}

		public Type DesignerThemeType { get; private set; }
	}
}

namespace System.Workflow.ComponentModel.Serialization
{
	public class WorkflowMarkupSerializer
	{
		/// <summary>Events declared in workflow markup, by event name; only markup sets it.</summary>
		public static readonly DependencyProperty EventsProperty = DependencyProperty.Register("Events", typeof(System.Collections.Hashtable), typeof(WorkflowMarkupSerializer));
	}
}
