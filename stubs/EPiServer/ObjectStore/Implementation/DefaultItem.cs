// Stand-in for the CMS library (object store, shared by 4.62 and 5.2): a plain item with an id and a name; the base of the stored item types here.
using System;
using EPiServer.BaseLibrary;

namespace EPiServer.Implementation
{
	[Serializable]
	public partial class DefaultItem : IItem
	{
		// Protected, so field copies by name see them on every derived item type.
		protected object _id;
		protected string _name;

		public DefaultItem()
		{
		}

		public DefaultItem(object id, string name)
		{
			_id = id;
			_name = name;
		}

		public object Id
		{
			get { return _id; }
			set { _id = value; }
		}

		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}
	}
}
