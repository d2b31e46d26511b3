// Stand-in for the CMS library (object store, shared by 4.62 and 5.2): an item kept in an object store.
namespace EPiServer.BaseLibrary
{
	public interface IItem
	{
		object Id { get; }
		string Name { get; }
	}
}
