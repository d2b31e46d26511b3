// Stand-in for the CMS library (object store, shared by 4.62 and 5.2): a schema whose items are added one by one.
using System.Collections.Generic;
using EPiServer.BaseLibrary;

namespace EPiServer.Implementation
{
	public partial class DefaultSchema : ISchema
	{
		private readonly string _schemaId;
		private readonly Dictionary<string, SchemaItem> _items = new Dictionary<string, SchemaItem>();

		public DefaultSchema(string schemaId)
		{
			_schemaId = schemaId;
		}

		public string SchemaId
		{
			get { return _schemaId; }
		}

		public IEnumerable<SchemaItem> Items
		{
			get { return _items.Values; }
		}

		public SchemaItem this[string name]
		{
			get
			{
				SchemaItem item;
				_items.TryGetValue(name, out item);
				return item;
			}
		}

		public void Add(string name, SchemaItem item)
		{
			_items.Add(name, item);
		}
	}
}
