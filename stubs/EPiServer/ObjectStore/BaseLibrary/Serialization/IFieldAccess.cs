// Stand-in for the CMS library (object store, shared by 4.62 and 5.2): reads and writes an item's values by schema item name.
namespace EPiServer.BaseLibrary.Serialization
{
	public interface IFieldAccess
	{
		object GetValue(object target, string name);
		void SetValue(object target, string name, object value);
	}
}
