// Stand-in for the CMS library (object store, shared by 4.62 and 5.2): builds a type's schema from its instance fields.
using System;
using System.Reflection;
using EPiServer.BaseLibrary;

namespace EPiServer.Implementation
{
	public static partial class TypeSchemaBuilder
	{
		/// <summary>
		/// Throws when the schema id is registered already.
		/// </summary>
		public static void RegisterSchemaAndType(string schemaId, Type type)
		{
			ISchema schema = new DefaultSchema(schemaId);
			foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
			{
				schema.Add(field.Name, new SchemaItem(field.Name, false, field.FieldType));
			}
			Context.Repository.Schemas.Add(schemaId, schema);
			Context.Repository.RegisterType(type, schemaId);
		}
	}
}
