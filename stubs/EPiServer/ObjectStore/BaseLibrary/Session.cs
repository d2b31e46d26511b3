// Stand-in for the CMS library (object store, shared by 4.62 and 5.2): a session loading, saving and deleting items of one object store.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace EPiServer.BaseLibrary
{
	public interface ISession
	{
		IItem Load(object id);
		void Save(IItem item);
		void Delete(object id);
		void Close();
	}

	internal class Session : ISession
	{
		private Dictionary<string, IItem> _items;

		internal Session(ObjectStore store)
		{
			_items = store.Items;
		}

		/// <summary>
		/// Throws when no item has the id.
		/// </summary>
		public IItem Load(object id)
		{
			IItem item;
			if (!_items.TryGetValue(Key(id), out item))
			{
				throw ObjectStoreException.Create("No item with id '" + id + "'.");
			}
			return item;
		}

		public void Save(IItem item)
		{
			_items[Key(item.Id)] = item;
		}

		public void Delete(object id)
		{
			_items.Remove(Key(id));
		}

		public void Close()
		{
			_items = null;
		}

		private static string Key(object id)
		{
			if (id == null)
			{
				throw ObjectStoreException.Create("An item id can not be null.");
			}
			return Convert.ToString(id, CultureInfo.InvariantCulture);
		}
	}
}
