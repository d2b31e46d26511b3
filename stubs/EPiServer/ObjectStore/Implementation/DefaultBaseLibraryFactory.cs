// Stand-in for the CMS library (object store, shared by 4.62 and 5.2): the class factory installed by default.
using EPiServer.BaseLibrary;

namespace EPiServer.Implementation
{
	public partial class DefaultBaseLibraryFactory : IClassFactory
	{
		private readonly string _id;

		public DefaultBaseLibraryFactory(string id)
		{
			_id = id;
		}

		public string Id
		{
			get { return _id; }
		}
	}
}
