/*
 * Reads every item in the source database's tblItem, one at a time, joined to its schema row in
 * tblSchemaTemp. The constructor opens the connection, picks the Oracle or SQL Server provider
 * from the source configuration, records the row count and leaves a forward-only reader open.
 * Callers then loop Read and GetItemInfo until Read returns false, and finish with Close or
 * Dispose, which closes both the reader and the connection.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.OracleClient;

namespace EPiServer.Migration
{
    public class ItemReader : IDisposable
    {
        System.Data.Common.DbConnection _connection;
        System.Data.Common.DbDataReader _reader;
        int _count;
        
        
        /// <summary>
        /// All database work happens here, and the connection stays open until Dispose. The
        /// provider choice comes from a new MigrationContext, while the command timeout comes from
        /// MigrationEngine's configuration handler.
        /// </summary>
        internal ItemReader(string connectionString)
        {
            try
            {
                MigrationContext context = new MigrationContext();
                if (context.ConfigurationHandler.SourceConfig.IsOracle)
                {
                    _connection = new System.Data.OracleClient.OracleConnection(connectionString);
                    _connection.Open();
                    DbCommand command = _connection.CreateCommand();
                    command.CommandTimeout = DataAccess.CreateInstance(EPiServer.Migration.MigrationEngine.ConfigurationHandler.SourceConfig).CommandTimeout;
                    command.CommandType = CommandType.Text;
                    command.CommandText = "SELECT COUNT(*) FROM tblItem";
                    // The Oracle provider returns COUNT(*) as a decimal rather than an Int32, so
                    // the result is parsed from its text. The SQL Server branch casts it directly.
                    _count = int.Parse(command.ExecuteScalar().ToString());
                    command.CommandText = "SELECT tblItem.pkID, tblItem.Name, tblSchemaTemp.SchemaId as schemaName, tblSchemaTemp.pkID as schemaId FROM tblItem INNER JOIN tblSchemaTemp ON tblSchemaTemp.pkID = tblItem.fkSchemaId";
                
                    // ItemCount comes from a separate query run before this reader opens, so it is
                    // a count taken at that moment, not a count of rows the reader returns.
                    _reader = command.ExecuteReader();
                }else
                {
                     _connection = new SqlConnection(connectionString);
                    _connection.Open();
                    DbCommand command = _connection.CreateCommand();

                    command.CommandTimeout = DataAccess.CreateInstance(EPiServer.Migration.MigrationEngine.ConfigurationHandler.SourceConfig).CommandTimeout;
                    command.CommandType = CommandType.Text;
                    command.CommandText = "SELECT COUNT(*) FROM tblItem";

                    _count = (int)command.ExecuteScalar();
                    // The NOLOCK hints let the read run without shared locks on either table, at
                    // the cost of possibly seeing uncommitted changes.
                    command.CommandText = "SELECT tblItem.pkID, tblItem.Name, tblSchemaTemp.SchemaId as schemaName, tblSchemaTemp.pkID as schemaId FROM tblItem WITH (NOLOCK) INNER JOIN tblSchemaTemp WITH (NOLOCK) ON tblSchemaTemp.pkID = tblItem.fkSchemaId";

                    _reader = command.ExecuteReader();
                }
            }
            catch
            {
                // The connection opened above is closed before the error goes on to the caller.
                Dispose();
                throw;
            }
        }

        public bool Read()
        {
            return _reader.Read();
        }

        /// <summary>
        /// Reads the current row, so it is valid only after Read has returned true. A database null
        /// Name becomes null. Note the aliases: schemaName holds tblSchemaTemp.SchemaId and
        /// schemaId holds tblSchemaTemp.pkID, which is parsed from its text as an int.
        /// </summary>
        public ItemInfo GetItemInfo()
        {
            return new ItemInfo(
                _reader["Name"] != DBNull.Value ? _reader["Name"].ToString() : null,
                _reader["pkId"],
                _reader["schemaName"].ToString(),
                int.Parse(_reader["schemaId"].ToString()));
        }

        public void Close()
        {
            Dispose();
        }

        /// <summary>
        /// Each field is checked for null, so this also works after a failed constructor, where the
        /// reader or connection may never have been created.
        /// </summary>
        public void Dispose()
        {
            if (_reader != null)
                _reader.Close();
            if (_connection != null)
                _connection.Close();
        }

        public int ItemCount
        {
            get { return _count; }
        }
    }
}
