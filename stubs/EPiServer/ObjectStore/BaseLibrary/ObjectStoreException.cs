// Stand-in for the CMS library (object store, shared by 4.62 and 5.2): the object store's error.
using System;
using System.Runtime.Serialization;

namespace EPiServer.BaseLibrary
{
	[Serializable]
	public partial class ObjectStoreException : Exception
	{
		public ObjectStoreException(string message) : base(message)
		{
		}

		protected ObjectStoreException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		public static ObjectStoreException Create(string message)
		{
			return new ObjectStoreException(message);
		}
	}
}
