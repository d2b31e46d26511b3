// Stand-in for the CMS library (5.2): the EPiServer.Core types the migration engine names.
using System;

namespace EPiServer.Core
{
	/// <summary>A page; the engine only takes its assembly to compile generated property types against.</summary>
	public partial class PageData
	{
	}

	/// <summary>Base of the property types that custom properties are generated from.</summary>
	[Serializable]
	public abstract partial class PropertyData
	{
	}

	[Serializable] public partial class PropertyBoolean : PropertyData { }
	[Serializable] public partial class PropertyNumber : PropertyData { }
	[Serializable] public partial class PropertyFloatNumber : PropertyData { }
	[Serializable] public partial class PropertyPageType : PropertyData { }
	[Serializable] public partial class PropertyPageReference : PropertyData { }
	[Serializable] public partial class PropertyDate : PropertyData { }
	[Serializable] public partial class PropertyString : PropertyData { }
	[Serializable] public partial class PropertyLongString : PropertyData { }
	[Serializable] public partial class PropertyCategory : PropertyData { }

	/// <summary>A link to a page version, possibly on a remote site.</summary>
	[Serializable]
	public partial class PageReference
	{
		private int _id;
		private int _workId;
		private string _remoteSite;

		public PageReference(int id, int workId, string remoteSite)
		{
			_id = id;
			_workId = workId;
			_remoteSite = remoteSite;
		}

		public int ID { get { return _id; } }
		public int WorkID { get { return _workId; } }
		public string RemoteSite { get { return _remoteSite; } }
	}

	[Serializable]
	public partial class EPiServerException : Exception
	{
		public EPiServerException(string message) : base(message)
		{
		}
	}
}
