// Stand-in for the CMS library (object store, shared by 4.62 and 5.2): schemas, type registrations and object stores by name.
using System;
using System.Collections.Generic;

namespace EPiServer.BaseLibrary
{
	public partial class Repository
	{
		private readonly Dictionary<string, ISchema> _schemas = new Dictionary<string, ISchema>();
		private readonly Dictionary<Type, string> _types = new Dictionary<Type, string>();
		private readonly Dictionary<string, ObjectStore> _stores = new Dictionary<string, ObjectStore>();
		private ObjectStore _defaultObjectStore;

		public Dictionary<string, ISchema> Schemas
		{
			get { return _schemas; }
		}

		/// <summary>
		/// Setting it also registers the store under its name for CreateSession(name).
		/// </summary>
		public ObjectStore DefaultObjectStore
		{
			get { return _defaultObjectStore; }
			set
			{
				_defaultObjectStore = value;
				_stores[value.Name] = value;
			}
		}

		public void RegisterType(Type type, string schemaId)
		{
			_types[type] = schemaId;
		}

		public ISchema SchemaForType(Type type)
		{
			string schemaId;
			ISchema schema;
			return _types.TryGetValue(type, out schemaId) && _schemas.TryGetValue(schemaId, out schema) ? schema : null;
		}

		public ISession CreateSession()
		{
			return new Session(_defaultObjectStore);
		}

		public ISession CreateSession(string storeName)
		{
			ObjectStore store;
			if (!_stores.TryGetValue(storeName, out store))
			{
				throw ObjectStoreException.Create("No object store named '" + storeName + "'.");
			}
			return new Session(store);
		}

		internal void ClearRegistrations()
		{
			_schemas.Clear();
			_types.Clear();
		}
	}
}
