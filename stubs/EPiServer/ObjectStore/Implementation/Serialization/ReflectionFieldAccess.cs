// Stand-in for the CMS library (object store, shared by 4.62 and 5.2): reaches a type's schema values through its fields.
using System;
using System.Collections.Generic;
using System.Reflection;
using EPiServer.BaseLibrary;
using EPiServer.BaseLibrary.Serialization;

namespace EPiServer.Implementation.Serialization
{
	public partial class ReflectionFieldAccess : IFieldAccess
	{
		private readonly Dictionary<string, FieldInfo> _fields = new Dictionary<string, FieldInfo>();

		public ReflectionFieldAccess(Type type, ISchema schema)
		{
			foreach (SchemaItem item in schema.Items)
			{
				_fields.Add(item.Name, type.GetField(item.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic));
			}
		}

		public object GetValue(object target, string name)
		{
			return _fields[name].GetValue(target);
		}

		public void SetValue(object target, string name, object value)
		{
			_fields[name].SetValue(target, value);
		}
	}
}
