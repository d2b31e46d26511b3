/*
 * Creates ADO.NET connections, stored-procedure commands and id parameters for SQL Server or
 * Oracle. CreateConnection and CreateCommand choose the provider by a flag, and the two calls must
 * get the same flag because CreateCommand casts the connection to that provider's class.
 * CreateIDParameter chooses by the command's runtime type instead.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.OracleClient;

namespace EPiServer.Migration.ObjectStoreCommon
{
    class DatabaseFactory
    {
        public static IDbConnection CreateConnection(string connectionString, bool isOracle)
        {
            string providerName = string.Empty;
            if (isOracle)
            {
                providerName = "System.Data.OracleClient";
            }
            else
            {
                providerName = "System.Data.SqlClient";
            }

            IDbConnection connection = null;
            // GetFactory throws if the provider name is not registered with ADO.NET.
            DbProviderFactory factory = DbProviderFactories.GetFactory(providerName);
            connection = factory.CreateConnection();
            // The connection is returned unopened; the caller opens and disposes it.
            connection.ConnectionString = connectionString;
            return connection;
        }

        public static IDbCommand CreateCommand(string commandText, IDbConnection conn, bool isOracle)
        {
            IDbCommand command = null;
            if (!isOracle)
            {
                command = new SqlCommand(commandText, (SqlConnection)conn);
            }
            else
            {
                command = new OracleCommand(commandText, (OracleConnection)conn);
                // The Oracle procedure returns its rows through this ref cursor output parameter,
                // which ExecuteReader reads. It is added before the id parameter.
                AddCursor(command);
            }
            // For both providers, commandText is the name of a stored procedure, not SQL text.
            command.CommandType = CommandType.StoredProcedure;
            return command;
        }

        private static void AddCursor(IDbCommand cmd)
        {
            OracleParameter cParam = new OracleParameter("p_RC1", OracleType.Cursor);
            cParam.Value = DBNull.Value;
            cParam.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(cParam);
        }

        public static void CreateIDParameter(IDbCommand command, object parameterValue)
        {
            // Any command that is not an OracleCommand gets a SQL Server parameter.
            if (!(command is OracleCommand))
            {
                SqlParameter param = new SqlParameter();
                param.ParameterName = "@id";
                param.Value = parameterValue;
                param.SqlDbType = SqlDbType.NVarChar;
                param.Direction = ParameterDirection.Input;
                // The id is declared as nvarchar with size 256.
                param.Size = 256;
                command.Parameters.Add(param);
            }
            else
            {
                OracleParameter param = new OracleParameter();
                param.ParameterName = "p_Id";
                param.OracleType = OracleType.VarChar;
                param.Value = parameterValue;
                param.Direction = ParameterDirection.Input;
                command.Parameters.Add(param);
            }
        }
    }
}
