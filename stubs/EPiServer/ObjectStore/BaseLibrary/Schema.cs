// Stand-in for the CMS library (object store, shared by 4.62 and 5.2): a schema, the named and typed values stored for a type.
using System;
using System.Collections.Generic;

namespace EPiServer.BaseLibrary
{
	public interface ISchema
	{
		string SchemaId { get; }
		IEnumerable<SchemaItem> Items { get; }

		/// <summary>
		/// Null when the schema has no item of that name.
		/// </summary>
		SchemaItem this[string name] { get; }

		void Add(string name, SchemaItem item);
	}

	public partial class SchemaItem
	{
		private readonly string _name;
		private readonly bool _indexed;
		private readonly Type _type;

		public SchemaItem(string name, bool indexed, Type type)
		{
			_name = name;
			_indexed = indexed;
			_type = type;
		}

		public string Name
		{
			get { return _name; }
		}

		public bool Indexed
		{
			get { return _indexed; }
		}

		public Type Type
		{
			get { return _type; }
		}
	}
}
