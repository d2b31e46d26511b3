// Stand-in for the CMS library (object store, shared by 4.62 and 5.2): a store whose items live in memory, one table per connection string for the whole process.
using System;
using System.Collections.Generic;

namespace EPiServer.BaseLibrary
{
	public abstract partial class ObjectStore
	{
		private static readonly Dictionary<string, Dictionary<string, IItem>> _databases = new Dictionary<string, Dictionary<string, IItem>>();
		private readonly string _name;
		private readonly Dictionary<string, IItem> _items;

		protected ObjectStore(string name, string connectionString)
		{
			_name = name;
			lock (_databases)
			{
				if (!_databases.TryGetValue(connectionString, out _items))
				{
					// Ids are compared as text without case, as the database's id column does.
					_items = new Dictionary<string, IItem>(StringComparer.OrdinalIgnoreCase);
					_databases.Add(connectionString, _items);
				}
			}
		}

		public string Name
		{
			get { return _name; }
		}

		internal Dictionary<string, IItem> Items
		{
			get { return _items; }
		}
	}
}
