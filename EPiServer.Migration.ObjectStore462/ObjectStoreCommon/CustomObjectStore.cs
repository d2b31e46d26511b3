/*
 * Reads one stored item straight from the database by id and rebuilds it from SOAP-serialized
 * bytes. Load opens a connection from DatabaseFactory and runs the ItemLoad stored procedure with
 * the id parameter. It then deserializes the first column of the first row with a SoapFormatter.
 * The formatter's surrogate selector maps the requested type to a schema-based surrogate, and its
 * binder resolves type names against the loaded assemblies. The type's schema must already be
 * registered in the repository; ItemFields.Load does that before calling here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Soap;
using System.Runtime.Serialization;
using System.Reflection;
using System.IO;
using EPiServer.Implementation;
using EPiServer.Implementation.StoreEntries;
using EPiServer.BaseLibrary;
using EPiServer.BaseLibrary.Serialization;
using System.Data;
using EPiServer.Implementation.Serialization;

namespace EPiServer.Migration.ObjectStoreCommon
{
    class CustomObjectStore
    {
        #region Object methods

        internal static IItem Load(object id, string connectionString, string typeName, bool isOracle)
        {
            IItem item = null;
            using (IDbConnection conn = DatabaseFactory.CreateConnection(connectionString, isOracle))
            {
                // The id is checked inside the using block, so the connection is created but not
                // yet opened when this throws.
                if (id == null)
                {
                    throw new Exception("ID can not be null!");
                }
                conn.Open();
                using (IDbCommand cmd = DatabaseFactory.CreateCommand("ItemLoad", conn, isOracle))
                {
                    DatabaseFactory.CreateIDParameter(cmd, id.ToString());
                    using (IDataReader r = cmd.ExecuteReader())
                    {
                        // A missing row returns null instead of throwing.
                        if (!r.Read())
                        {
                            return null;
                        }

                        // The first column must hold binary data; a NULL or non-binary value fails
                        // this cast with an exception.
                        byte[] buf = (byte[])r[0];

                        MemoryStream stream = new MemoryStream(buf);
                        SurrogateSelector selector = CreateSurrogateSelector(typeName);
                        IFormatter formatter = new SoapFormatter(selector, new StreamingContext(StreamingContextStates.All));
                        formatter.Binder = new CustomDeserializationBinder();
                        item = formatter.Deserialize(stream) as IItem;
                        r.Close();

                        // The as-cast yields null when the deserialized object is not an IItem,
                        // and that case is reported as an ObjectStoreException.
                        if (item == null)
                        {
                            throw ObjectStoreException.Create("Error on deserialize.");
                        }
                    }
                }
            }
            return item;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Only the requested type gets the schema surrogate; other types in the serialized graph
        /// are handled by the formatter's default serialization.
        /// </summary>
        private static SurrogateSelector CreateSurrogateSelector(string typeName)
        {
            Type type = Type.GetType(typeName, true);
            ISchema schema = EPiServer.BaseLibrary.Context.Repository.SchemaForType(type);
            SurrogateSelector selector = new SurrogateSelector();
            selector.AddSurrogate(
                type,
                new StreamingContext(StreamingContextStates.All),
                new SchemaSerializationSurrogate(schema, new ReflectionFieldAccess(type, schema), false));
            return selector;
        }

        #endregion

        #region CustomDeserializationBinder

        private class CustomDeserializationBinder : SerializationBinder
        {
            #region Overrides

            /// <summary>
            /// Each loaded assembly is searched for the type by its full name, ignoring
            /// assemblyName. A type stored under another assembly identity therefore binds to
            /// whichever loaded assembly defines that name, and the first match in enumeration
            /// order wins.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = null;
                IEnumerator e = AppDomain.CurrentDomain.GetAssemblies().GetEnumerator();
                Assembly assembly = null;
                while (e.MoveNext())
                {
                    assembly = (Assembly)e.Current;
                    if ((type = assembly.GetType(typeName)) != null)
                    {
                        return type;
                    }
                }

                // Reached only when no loaded assembly has the type. This overload of Type.GetType
                // returns null instead of throwing, and a null result leaves binding to the
                // formatter's default.
                type = Type.GetType(string.Format("{0}, {1}", typeName, assemblyName));
                return type;
            }

            #endregion
        }

        #endregion
    }
}
