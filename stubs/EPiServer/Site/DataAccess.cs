// Stand-in for the CMS library (5.2): the site database behind DataAccessBase, whose connections run the SQL Server text the site pages send on SQLite.
using System;
using System.Data;
using System.Data.Common;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text.RegularExpressions;
using System.Web.Configuration;

namespace EPiServer.DataAccess
{
	public partial class DataAccessBase
	{
		private static int _queryTimeout = 30;

		public static bool IsOracle
		{
			get { return ConnectionSettings.ProviderName.IndexOf("Oracle", StringComparison.OrdinalIgnoreCase) >= 0; }
		}

		public static DatabaseFactory DatabaseFactory
		{
			get { return new DatabaseFactory(); }
		}

		public int QueryTimeout
		{
			get { return _queryTimeout; }
			set { _queryTimeout = value; }
		}

		internal static System.Configuration.ConnectionStringSettings ConnectionSettings
		{
			get { return WebConfigurationManager.ConnectionStrings["EPiServerDB"]; }
		}

		// Runs parameterised SQL (@p0, @p1, ...) for the stand-ins; a query gives its rows.
		internal static DataTable Query(string sql, params object[] values)
		{
			using (IDbConnection connection = DatabaseFactory.CreateConnection())
			using (IDataReader reader = Command(connection, sql, values).ExecuteReader())
			{
				DataTable table = new DataTable();
				table.Load(reader);
				return table;
			}
		}

		internal static int Execute(string sql, params object[] values)
		{
			using (IDbConnection connection = DatabaseFactory.CreateConnection())
			{
				return Command(connection, sql, values).ExecuteNonQuery();
			}
		}

		private static IDbCommand Command(IDbConnection connection, string sql, object[] values)
		{
			IDbCommand command = connection.CreateCommand();
			command.CommandText = sql;
			command.CommandTimeout = _queryTimeout;
			for (int i = 0; i < values.Length; i++)
			{
				IDbDataParameter parameter = command.CreateParameter();
				parameter.ParameterName = "@p" + i;
				parameter.Value = values[i] ?? DBNull.Value;
				command.Parameters.Add(parameter);
			}
			return command;
		}
	}

	public partial class DatabaseFactory
	{
		// An open connection to the site's EPiServerDB; on SQLite its commands take SQL Server text.
		public IDbConnection CreateConnection()
		{
			System.Configuration.ConnectionStringSettings settings = DataAccessBase.ConnectionSettings;
			DbConnection connection = DbProviderFactories.GetFactory(settings.ProviderName).CreateConnection();
			connection.ConnectionString = settings.ConnectionString;
			connection.Open();
			if (settings.ProviderName.IndexOf("Sqlite", StringComparison.OrdinalIgnoreCase) < 0)
			{
				return connection;
			}
			// Unlike the library's factory, which gives back the provider's connection as it is, a
			// SQLite connection comes back wrapped in a proxy.
			return (IDbConnection)new SqlServerText(connection, typeof(IDbConnection)).GetTransparentProxy();
		}

		// Passes every call on, rewriting command text that SQLite rejects: N'..' literals, WITH (NOLOCK) and [dbo].
		private class SqlServerText : RealProxy
		{
			private static readonly Regex _sqlServerOnly = new Regex(@"'(?:[^']|'')*'|\bN('(?:[^']|'')*')|\bWITH\s*\(\s*NOLOCK\s*\)|\[dbo\]\.", RegexOptions.IgnoreCase);
			private readonly object _target;

			public SqlServerText(object target, Type type) : base(type)
			{
				_target = target;
			}

			public override IMessage Invoke(IMessage message)
			{
				IMethodCallMessage call = (IMethodCallMessage)message;
				object[] args = call.Args;
				if (call.MethodName == "set_CommandText" && args[0] != null)
				{
					// Quoted literals match first and come back unchanged, so only text outside
					// quotes is altered: N'a' becomes 'a', and WITH (NOLOCK) and [dbo]. are
					// removed.
					args[0] = _sqlServerOnly.Replace((string)args[0], m => m.Value.StartsWith("'") ? m.Value : m.Groups[1].Value);
				}
				object result;
				try
				{
					result = call.MethodBase.Invoke(_target, args);
				}
				catch (System.Reflection.TargetInvocationException e)
				{
					return new ReturnMessage(e.InnerException, call);
				}
				if (call.MethodName == "CreateCommand")
				{
					// Commands made by the wrapped connection are wrapped as well, so setting
					// their CommandText goes through the rewrite above.
					result = new SqlServerText(result, typeof(IDbCommand)).GetTransparentProxy();
				}
				return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
			}
		}
	}

	public partial class PageDefinitionDB : DataAccessBase
	{
	}

	public partial class PageDB : DataAccessBase
	{
		public static event EventHandler BeforeSavingProperty;

		internal static void OnBeforeSavingProperty(object property)
		{
			if (BeforeSavingProperty != null)
			{
				BeforeSavingProperty(property, EventArgs.Empty);
			}
		}
	}

	public partial class LazyIndexer
	{
		// The stand-in site keeps no link index, so there is none to drop.
		public static void UnInitialize()
		{
		}
	}
}
