/*
 * Sets up the EPiServer base library object store for one database and reads stored items from it
 * as field dictionaries. Each constructor stores the connection string and provider flag, then
 * calls InitializeObjectStore. That method resets the class factory, registers item schemas and
 * mirroring factories, and sets the repository's default object store to a SQL Server or Oracle
 * store. GetItemFields then loads an item either through that repository or by reading its row
 * directly with a named type. The factory and default store are assigned through static members,
 * so the most recently constructed Context sets them for the whole process. Because Context
 * derives from MarshalByRefObject, code in another AppDomain can call it through a proxy.
 */
using System;
using System.Data.SqlClient;
using System.Runtime.Serialization.Formatters.Soap;
using EPiServer.BaseLibrary;
using EPiServer.BaseLibrary.Serialization;
using EPiServer.Implementation.Serialization;
using EPiServer.Implementation;
using EPiServer.Migration.ObjectStoreCommon;

namespace EPiServer.Migration.ObjectStore462
{
    public class Context : MarshalByRefObject
    {
        /// <summary>
        /// Passed to the object store created at startup and to the direct-read path in
        /// GetItemFields.
        /// </summary>
        private string _connectionString;
        /// <summary>
        /// Left false by the single-argument constructor, so that form always uses SqlObjectStore.
        /// </summary>
        private bool _isOracle;

        public string ConnectionString
        {
            get
            {
                return _connectionString;
            }
        }

        public bool IsOracle
        {
            get
            {
                return _isOracle;
            }
        }

        public Context(string connectionString)
        {
            _connectionString = connectionString;
            // Runs after the fields are set because InitializeObjectStore reads ConnectionString
            // and IsOracle to choose and build the store.
            InitializeObjectStore();
        }

        public Context(string connectionString, bool isOracle)
        {
            _connectionString = connectionString;
            _isOracle = isOracle;
            InitializeObjectStore();
        }

        /// <summary>
        /// Loads through a repository session, so it relies on the DefaultObjectStore set during
        /// construction; no connection string or type name is passed.
        /// </summary>
        public ItemFields GetItemFields(object id)
        {
            ItemFields fields = new ItemFields(id);
            fields.Load();
            return fields;
        }

        /// <summary>
        /// Bypasses the repository and reads the row with this Context's connection string and
        /// provider flag; typeName is resolved with Type.GetType, which throws if the type cannot
        /// be found.
        /// </summary>
        public ItemFields GetItemFields(object id, string typeName)
        {
            ItemFields fields = new ItemFields(id);
            fields.Load(ConnectionString, typeName, IsOracle);
            return fields;
        }

        private void InitializeObjectStore()
        {
            // When a factory is already set up, its registrations are cleared first, so this
            // Context registers on a fresh set rather than on top of a previous one.
            if (ClassFactory.IsInitialized)
            {
                ClassFactory.ClearRegistrations();
            }
            // The new factory is installed before RegisterSchemas, so every registration below is
            // made after the reset.
            ClassFactory.Instance = new DefaultBaseLibraryFactory("DefaultBLF");
            RegisterSchemas();
            // The store name and class follow the flag: "default" with SqlObjectStore for SQL
            // Server, "oracle" with OracleObjectStore otherwise.
            if (!IsOracle)
            {
                EPiServer.BaseLibrary.Context.Repository.DefaultObjectStore = new SqlObjectStore("default", ConnectionString);
            }
            else
            {
                EPiServer.BaseLibrary.Context.Repository.DefaultObjectStore = new OracleObjectStore("oracle", ConnectionString);
            }
        }

        private void RegisterSchemas()
        {
            // Types known at build time are registered with typeof. Later lines resolve types by
            // name at run time with throwOnError true, so a missing assembly makes the constructor
            // fail with an exception.
            TypeSchemaBuilder.RegisterSchemaAndType("DefaultItem", typeof(DefaultItem));
            TypeSchemaBuilder.RegisterSchemaAndType("FileItem", typeof(EPiServer.FileSystem.Handler.VersioningStore.FileItem));
            TypeSchemaBuilder.RegisterSchemaAndType("DirectoryItem", typeof(EPiServer.FileSystem.Handler.VersioningStore.DirectoryItem));
            TypeSchemaBuilder.RegisterSchemaAndType("FileRevision", typeof(EPiServer.FileSystem.Handler.VersioningStore.FileRevision));
            TypeSchemaBuilder.RegisterSchemaAndType("DefaultProducerOfferedPortlet", typeof(ElektroPost.Wsrp.Producer.Driver.DefaultProducerOfferedPortlet));
            TypeSchemaBuilder.RegisterSchemaAndType("DefaultConsumerConfiguredPortlet", typeof(ElektroPost.Wsrp.Producer.Driver.DefaultConsumerConfiguredPortlet));
            TypeSchemaBuilder.RegisterSchemaAndType("DefaultClientPage", typeof(ElektroPost.Wsrp.Consumer.Driver.DefaultClientPage));
            TypeSchemaBuilder.RegisterSchemaAndType("DefaultProducer", typeof(ElektroPost.Wsrp.Consumer.Driver.DefaultProducer));
            TypeSchemaBuilder.RegisterSchemaAndType("DefaultUser", typeof(ElektroPost.Wsrp.Consumer.Driver.DefaultUser));
            TypeSchemaBuilder.RegisterSchemaAndType("DefaultWsrpPortlet", typeof(ElektroPost.Wsrp.Consumer.Driver.DefaultWsrpPortlet));
            TypeSchemaBuilder.RegisterSchemaAndType("DefaultPortletState", typeof(ElektroPost.Wsrp.Producer.Driver.DefaultPortletState));
            TypeSchemaBuilder.RegisterSchemaAndType("DefaultRegistration", typeof(ElektroPost.Wsrp.Producer.Driver.DefaultRegistration));
            TypeSchemaBuilder.RegisterSchemaAndType("ServiceDescriptionItem", typeof(ElektroPost.Wsrp.Producer.Driver.ServiceDescriptionItem));
            TypeSchemaBuilder.RegisterSchemaAndType("EPiServer.Log.Analyzer.PageSpan", Type.GetType("EPiServer.Log.Analyzer.PageSpan, EPiServer.Log.Analyzers", true));
            // Each mirroring factory is created by reflection and given its own id string before
            // it is added to the registry.
            ClassFactoryRegistry.AddFactory(CreateClassFactory("EPiServer.Enterprise.Mirroring.XmlDestinationFactory, EPiServer.Enterprise", "XmlMirroring"));
            ClassFactoryRegistry.AddFactory(CreateClassFactory("EPiServer.Enterprise.Mirroring.HtmlDestinationFactory, EPiServer.Enterprise", "HtmlMirroring"));
            ClassFactoryRegistry.AddFactory(CreateClassFactory("EPiServer.Enterprise.Mirroring.PageDestinationFactory, EPiServer.Enterprise", "PageMirroring"));
            TypeSchemaBuilder.RegisterSchemaAndType("MirroringInfo", Type.GetType("EPiServer.Enterprise.Mirroring.MirroringInfo, EPiServer.Enterprise", true));
            TypeSchemaBuilder.RegisterSchemaAndType("DestinationInfo", Type.GetType("EPiServer.Enterprise.Mirroring.DestinationInfo, EPiServer.Enterprise", true));
            TypeSchemaBuilder.RegisterSchemaAndType("MirrorLookupInfo", Type.GetType("EPiServer.Enterprise.Mirroring.MirrorLookupInfo, EPiServer.Enterprise", true));
            TypeSchemaBuilder.RegisterSchemaAndType("ContentPackage", Type.GetType("EPiServer.Enterprise.Mirroring.ContentPackage, EPiServer.Enterprise", true));
            TypeSchemaBuilder.RegisterSchemaAndType("TreeDiffInfo", Type.GetType("EPiServer.Enterprise.Diff.TreeDiffInfo, EPiServer.Enterprise", true));
            TypeSchemaBuilder.RegisterSchemaAndType("TreeNode", Type.GetType("EPiServer.Enterprise.Diff.TreeNode, EPiServer.Enterprise", true));
            TypeSchemaBuilder.RegisterSchemaAndType("TreeNodeLanguage", Type.GetType("EPiServer.Enterprise.Diff.TreeNodeLanguage, EPiServer.Enterprise", true));
            TypeSchemaBuilder.RegisterSchemaAndType("EPiServer.XForms.XForm", typeof(XForms.XForm));
            TypeSchemaBuilder.RegisterSchemaAndType("EPiServer.XForms.XFormData", typeof(XForms.XFormData));
        }

        /// <summary>
        /// Resolves typeName, throwing if it is not found, and calls the constructor that takes id
        /// as its only argument; the result is null when the created object is not an
        /// IClassFactory.
        /// </summary>
        private static IClassFactory CreateClassFactory(string typeName, string id)
        {
            Type factoryType = Type.GetType(typeName, true);
            return Activator.CreateInstance(factoryType, new object[] { id }) as IClassFactory;
        }

        /// <summary>
        /// Registers only when the repository has no schema for the type yet, so repeated calls for
        /// the same type register it once.
        /// </summary>
        private static void RegisterSchemaAndType(string schemaId, Type type)
        {
            if (EPiServer.BaseLibrary.Context.Repository.SchemaForType(type) == null)
            {
                TypeSchemaBuilder.RegisterSchemaAndType(schemaId, type);
            }
        }
    }
}
