// Stand-in for the CMS library (object store, shared by 4.62 and 5.2): the SQL Server and Oracle object stores, kept in memory here (no database server).
using EPiServer.BaseLibrary;

namespace EPiServer.Implementation
{
	public partial class SqlObjectStore : ObjectStore
	{
		public SqlObjectStore(string name, string connectionString) : base(name, connectionString)
		{
		}
	}

	public partial class OracleObjectStore : ObjectStore
	{
		public OracleObjectStore(string name, string connectionString) : base(name, connectionString)
		{
		}
	}
}
