/*
 * Loads one stored item and copies the instance fields of its runtime type into a dictionary keyed
 * by field name. Both Load overloads set Item and then rebuild Fields, so both properties stay
 * null until one of them is called. The parameterless overload reads through a repository session.
 * The other first registers the schema for typeName if the repository lacks one, then reads the
 * row directly through CustomObjectStore.
 */
using System;
using System.Collections.Generic;
using EPiServer.BaseLibrary;
using EPiServer.Implementation;
using System.Reflection;
using EPiServer.Implementation.Serialization;
using EPiServer.BaseLibrary.Serialization;
using EPiServer.Implementation.StoreEntries;
using EPiServer.BaseLibrary.QueryEngine;

namespace EPiServer.Migration.ObjectStoreCommon
{
    [Serializable]
    public class ItemFields : MarshalByRefObject
    {
        #region Fields

        private object _id;
        private object _item;
        private Dictionary<string, object> _fields;

        #endregion

        #region Constructor

        public ItemFields(object id)
        {
            _id = id;
        }

        #endregion

        #region Properties

        public object Id
        {
            get
            {
                return _id;
            }
        }

        public object Item
        {
            get
            {
                return _item;
            }
        }

        public Dictionary<string, object> Fields
        {
            get
            {
                return _fields;
            }
        }

        #endregion

        #region Methods

        public void Load()
        {
            // The session is closed in finally even when Load throws; fields are then read from
            // the object already loaded.
            ISession session = EPiServer.BaseLibrary.Context.Current.Repository.CreateSession();
            try
            {
                _item = session.Load(Id);
            }
            finally
            {
                session.Close();
            }
            LoadFieldValues();
        }

        public void Load(string connectionString, string typeName, bool isOracle)
        {
            // Registration must come first because CustomObjectStore builds its surrogate from the
            // repository's schema for this type.
            RegisterSchemaAndType(typeName);
            _item = CustomObjectStore.Load(Id, connectionString, typeName, isOracle);
            LoadFieldValues();
        }

        #endregion

        #region Private methods
        
        private void LoadFieldValues()
        {
            // A new dictionary is built on each call, so a second Load replaces the previous field
            // values.
            _fields = new Dictionary<string,object>();
            Type itemType = _item.GetType();
            // Public and non-public instance fields of the runtime type are included, but private
            // fields declared in base classes are not returned.
            FieldInfo[] fields = itemType.GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            foreach (FieldInfo field in fields)
            {
                Fields[field.Name] = field.GetValue(_item);
            }
        }

        private static void RegisterSchemaAndType(string typeName)
        {
            // Throws if the type cannot be resolved; when registered here, the schema id is the
            // type's full name from ToString.
            Type type = Type.GetType(typeName, true);
            if (EPiServer.BaseLibrary.Context.Repository.SchemaForType(type) == null)
            {
                TypeSchemaBuilder.RegisterSchemaAndType(type.ToString(), type);
            }
        }

        #endregion
    }
}
