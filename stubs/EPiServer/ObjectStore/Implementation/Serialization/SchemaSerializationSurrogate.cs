// Stand-in for the CMS library (object store, shared by 4.62 and 5.2): serializes an item as the values its schema names.
using System.Runtime.Serialization;
using EPiServer.BaseLibrary;
using EPiServer.BaseLibrary.Serialization;

namespace EPiServer.Implementation.Serialization
{
	public partial class SchemaSerializationSurrogate : ISerializationSurrogate
	{
		private readonly ISchema _schema;
		private readonly IFieldAccess _access;
		private readonly bool _throwOnUnknownValue;

		/// <summary>
		/// With throwOnUnknownValue false, stored values the schema does not name are skipped.
		/// </summary>
		public SchemaSerializationSurrogate(ISchema schema, IFieldAccess access, bool throwOnUnknownValue)
		{
			_schema = schema;
			_access = access;
			_throwOnUnknownValue = throwOnUnknownValue;
		}

		public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
		{
			foreach (SchemaItem item in _schema.Items)
			{
				info.AddValue(item.Name, _access.GetValue(obj, item.Name), item.Type);
			}
		}

		public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
		{
			foreach (SerializationEntry entry in info)
			{
				SchemaItem item = _schema[entry.Name];
				if (item != null)
				{
					_access.SetValue(obj, entry.Name, info.GetValue(entry.Name, item.Type));
				}
				else if (_throwOnUnknownValue)
				{
					throw ObjectStoreException.Create("Schema '" + _schema.SchemaId + "' has no value named '" + entry.Name + "'.");
				}
			}
			return obj;
		}
	}
}
