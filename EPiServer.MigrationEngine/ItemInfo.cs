/*
 * Carries one source item's name, raw id and schema name and id, and looks up that item's fields
 * through a store context. The context has no getter and is set only internally after
 * construction; GetItemFields needs it set first.
 */
using System;

namespace EPiServer.Migration
{
    [Serializable()]
    public class ItemInfo
    {
        string _name;
        object _id;
        private string _schemaName;
        int _schemaId;
        private ObjectStore462.Context _context462;

        public ItemInfo(string name, object id, string schemaName, int schemaId)
        {
            _name = name;
            _id = id;
            _schemaName = schemaName;
            _schemaId = schemaId;
        }

        public String Name
        {
            get { return _name; }
        }

        public object Id
        {
            get { return _id; }
        }

        public String SchemaName
        {
            get { return _schemaName; }
        }

        public int SchemaId
        {
            get { return _schemaId; }
        }

        internal ObjectStore462.Context Context462
        {
            set
            {
                _context462=value;
            }
        }
        /// <summary>
        /// Passes the stored raw id, unconverted, with the type name to the context, so Context462
        /// must have been assigned before this is called.
        /// </summary>
        public ObjectStoreCommon.ItemFields GetItemFields(string typeName)
        {
            return _context462.GetItemFields(_id,typeName);
        }

    }
}
