// Stand-in for the CMS library (5.2): the plug-in attribute that generated custom property types carry.
using System;

namespace EPiServer.PlugIn
{
	/// <summary>Marks a class as a property type that page definitions can use.</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public partial class PageDefinitionTypePlugIn : Attribute
	{
	}
}
