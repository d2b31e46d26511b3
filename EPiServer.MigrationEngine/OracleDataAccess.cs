using System;
using System.Collections.Generic;
using System.Text;
using System.Data.OracleClient;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using System.Data;

namespace EPiServer.Migration
{
	/// <summary>
	/// Data access against an Oracle database
	/// </summary>
	public class OracleDataAccess : DataAccess
	{
		private string _connectionString;


		/// <summary>
		/// Initializes a new instance of the OracleDataAccess class
		/// </summary>
		/// <param name="config">The EPiServer 4 configuration</param>
		internal OracleDataAccess(WebConfig config)
		{
			_connectionString = config.ConnectionString;
		}

		/// <summary>
		/// Gets the database name
		/// </summary>
		public override string Database
		{
			// The connection is never opened; the name comes from the connection string alone.
			get { return new OracleConnection(_connectionString).Database; }
		}

		/// <summary>
		/// Gets the server name
		/// </summary>
		public override string Server
		{
			// As with Database, the data source is taken from the connection string without
			// opening a connection.
			get { return new OracleConnection(_connectionString).DataSource; }
		}

		/// <summary>
		/// Gets a connection against the database
		/// </summary>
		public override DbConnection GetConnection
		{
			get { return new OracleConnection(_connectionString); }
		}

		/// <summary>
		/// Executes the sql file
		/// </summary>
		/// <param name="sqlStatements">The SQL stream</param>
		public override void ExecuteSqlFile(StreamReader sqlStatements)
		{
			ExecuteReplaceableSqlFile(sqlStatements, null, null, false);
		}

		/// <summary>
		/// Executes the sql file
		/// </summary>
		/// <param name="sqlStatements">sql file</param>
		/// <param name="useIntegratedSecurity">indicates wether integrated security should be used or not</param>
		public override void ExecuteSqlFile(StreamReader sqlStatements, bool useIntegratedSecurity)
		{
			ExecuteReplaceableSqlFile(sqlStatements, null, null, useIntegratedSecurity);
		}

		/// <summary>
		/// Executes the sql file
		/// </summary>
		/// <param name="sqlStatements">sql file</param>
		public override DataSet ExecuteSqlFileWithDataSet(StreamReader sqlStatements)
		{
			return ExecuteReplaceableSqlFileWithDataSet(sqlStatements, null);
		}

		/// <summary>
		/// Checks so that the database in the connection string is of correct version
		/// </summary>
		/// <returns>Encountered errors in the form of a string list</returns>
		public override List<string> ValidateDatabase(string connectionString)
		{
			List<string> errorsFound = new List<string>();
			try
			{
				// Errors are collected rather than thrown so the caller can show every problem at
				// once; the membership checks below run even when this connection fails.
				using (OracleConnection con = new OracleConnection(connectionString))
				{
					OracleCommand cmd = new OracleCommand("sp_DatabaseVersion", con);
					cmd.CommandType = CommandType.StoredProcedure;
					// The stored procedure reports the version through its return value, so a
					// ReturnValue parameter is the only output read.
					OracleParameter parmReturnValue = new OracleParameter("ReturnValue", OracleType.Int32);
					parmReturnValue.OracleType = OracleType.Int32;
					parmReturnValue.Direction = ParameterDirection.ReturnValue;
					cmd.Parameters.Add(parmReturnValue);
					con.Open();
					cmd.ExecuteNonQuery();

					int version = (int)cmd.Parameters["ReturnValue"].Value;
					// The accepted range is 96 to 5099: below 96 is too old to migrate, and 5100
					// or above is already at the target level.
					if (version < 96)
						errorsFound.Add(string.Format("Unsupported version. Migration demands target is at least database version 96. Current version {0}", version.ToString()));
					//Check that the migration tool is not being run on a CMS5 database
					if (version >= 5100)
						errorsFound.Add(string.Format("Unsupported version - database is already at EPiServer CMS 5 level. Migration demands database version is less than 5100. Current version {0}", version.ToString()));
				}
			}
			catch (OracleException ex)
			{
				errorsFound.Add(string.Format("Could not connect to database, reason: {0}", ex.Message));
			}

			errorsFound.AddRange(ValidateMembershipProvidersInstalled(connectionString));
			errorsFound.AddRange(ValidateMembershipProvidersSchema(connectionString));

			return errorsFound;
		}

		/// <summary>
		/// Checks that the users,roles and profile are available in target database
		/// </summary>
		/// <param name="connectionString">connectionstring to target database</param>
		/// <returns>List of text describing encountered errors</returns>
		private IEnumerable<string> ValidateMembershipProvidersInstalled(string connectionString)
		{
			List<string> errorsFound = new List<string>();

			// The provider assembly is needed only when users, roles or profiles are migrated;
			// otherwise no check is made.
			if (MigrationEngine.MigrateUsers || MigrationEngine.MigrateRoles || MigrationEngine.MigrateProfiles)
				try
				{
					// Loading by full strong name fails unless that exact version and public key
					// token can be resolved, and the failure becomes a validation error.
					System.Reflection.Assembly.Load(new System.Reflection.AssemblyName("Oracle.Web, Version=2.111.6.20, Culture=neutral, PublicKeyToken=89b483f429c47342"));
				}
				catch (Exception e)
				{
					errorsFound.Add(string.Format("Could not load oracle membership provider, exception:{0}", e.Message));
				}

			return errorsFound;
		}

		/// <summary>
		/// Checks that the users,roles and profile are available in target database
		/// </summary>
		/// <param name="connectionString">connectionstring to target database</param>
		/// <returns>List of text describing encountered errors</returns>
		private IEnumerable<string> ValidateMembershipProvidersSchema(string connectionString)
		{
			List<string> errorsFound = new List<string>();
			if (MigrationEngine.MigrateUsers || MigrationEngine.MigrateRoles || MigrationEngine.MigrateProfiles)
			{
				try
				{
					// SELECT INTO raises NO_DATA_FOUND when no ORA_ASPNET_USERS table is visible,
					// so the exception from this block is what signals a missing membership
					// schema. It runs on the database being validated.
					string checkTableSql = "DECLARE  vTableName VARCHAR2(36); BEGIN SELECT AAT.table_name     into vTableName FROM ALL_ALL_TABLES AAT WHERE AAT.table_name = 'ORA_ASPNET_USERS'; END;";
					using (OracleConnection con = new OracleConnection(connectionString))
					{
						con.Open();
						new OracleCommand(checkTableSql, con).ExecuteNonQuery();
					}
				}
				catch (Exception ex)
				{
					errorsFound.Add(string.Format("Oracle membership provider schema is not loaded in 4.62 Episerver Schema, exception:{0}", ex.Message));
				}
			}
			return errorsFound;
		}

		/// <summary>
		/// Executes the sql file and replaces placeholders and the static replace string if specified
		/// </summary>
		/// <param name="sqlStatements">An sql statements stream</param>
		/// <param name="useIntegratedSecurity">When set this method will attempt to connect against the database using the logon credentials of the Windows application itself</param>
		/// <param name="placeHolderRegex">An regex used to find placeholders in the stream, if null no placeholders will be replaced</param>
		/// <param name="placeHolderHandler">An matchevaluator used to executes the replacements on the stream, if null no placeholders will be replaced</param>
		public override void ExecuteReplaceableSqlFile(StreamReader sqlStatements, Regex placeHolderRegex, MatchEvaluator placeHolderHandler, bool useIntegratedSecurity)
		{
			// The connection string is rebuilt per call so that the integrated-security switch
			// affects only this execution and never _connectionString.
			OracleConnectionStringBuilder builder = new OracleConnectionStringBuilder(_connectionString);

			if (useIntegratedSecurity)
			{
				builder.IntegratedSecurity = true;
			}

			using (OracleConnection connection = new OracleConnection(builder.ConnectionString))
			{
				connection.Open();

				// Execute every sql statement here
				while (!sqlStatements.EndOfStream)
				{
					OracleCommand command = connection.CreateCommand();
					command.CommandTimeout = CommandTimeout;
					StringBuilder commandText = new StringBuilder();
					// Placeholders are replaced only when both the regex and the evaluator are
					// given; with either one null the lines are sent as read.
					bool replacePlaceHolders = (placeHolderHandler != null && placeHolderRegex != null);

					// Read everything till the next line "/" or "SHOW ERRORS;" is found
					for (string pLine = replacePlaceHolders ? placeHolderRegex.Replace(sqlStatements.ReadLine() , placeHolderHandler) : sqlStatements.ReadLine();
						!sqlStatements.EndOfStream && (! string.Equals("/", pLine, StringComparison.OrdinalIgnoreCase) && ! string.Equals("SHOW ERRORS;", pLine, StringComparison.OrdinalIgnoreCase));
						pLine = replacePlaceHolders ? placeHolderRegex.Replace(sqlStatements.ReadLine(), placeHolderHandler) : sqlStatements.ReadLine()
						)
					{
						// Empty lines still add a newline so line positions in the command match
						// the script, which keeps server error positions readable.
						if (!string.IsNullOrEmpty(pLine))
						{
							commandText.Append(pLine);
						}
				
						commandText.Append("\n");
					}//--end inner for.								
										
					command.CommandText = commandText.ToString();
					
					// Two terminators in a row, or a leading terminator, give empty text; those
					// are skipped instead of being sent as an empty command.
					if (!string.IsNullOrEmpty(command.CommandText))
					{
						command.ExecuteNonQuery();
					}
				}
			}			
		}

		/// <summary>
		/// Executes the sql file and returns the data set read from it
		/// </summary>
		/// <param name="sqlStatements">An sql statements stream</param>
		/// <param name="placeHolderHandler">An matchevaluator used to executes the replacements on the stream, if null no placeholders will be replaced</param>
		public override DataSet ExecuteReplaceableSqlFileWithDataSet(StreamReader sqlStatements, MatchEvaluator placeHolderHandler)
		{
			using (OracleConnection conn = new OracleConnection(_connectionString))
			{
				conn.Open();
				DataSet resultSet = new DataSet();

				while (!sqlStatements.EndOfStream)
				{
					OracleCommand command = conn.CreateCommand();
					command.CommandTimeout = CommandTimeout;
					OracleDataAdapter dataAdapter = new OracleDataAdapter(command);
					StringBuilder commandtext = new StringBuilder();

					// Unlike ExecuteReplaceableSqlFile, only an exact "/" ends a statement, lines
					// are joined without newlines and placeholders always use the PlaceHolder
					// field. The line read at the end of the stream is never appended, so a
					// trailing ";" line in the read methods below is dropped and the query is sent
					// without it.
					for (string pLine = placeHolderHandler != null ? PlaceHolder.Replace(sqlStatements.ReadLine(), placeHolderHandler) : sqlStatements.ReadLine();
						!sqlStatements.EndOfStream && ! string.Equals("/", pLine, StringComparison.Ordinal);
						pLine = placeHolderHandler != null ? PlaceHolder.Replace(sqlStatements.ReadLine(), placeHolderHandler) : sqlStatements.ReadLine()
						)
					{
						commandtext.Append(pLine);
					}

					command.CommandText = commandtext.ToString();

					// Each statement's results are filled into the same DataSet, so a script
					// holding several queries returns all their rows in one set.
					dataAdapter.Fill(resultSet);
				}

				return resultSet;
			}
		}

		/// <summary>
		/// Lists the file paths of all page types in the source database
		/// </summary>
		/// <returns>Page type file names</returns>
		public override string[] ListPageTypePaths()
		{
			List<String> result = new List<string>();

			using (System.Data.OracleClient.OracleConnection conn = new System.Data.OracleClient.OracleConnection(_connectionString))
			{
				conn.Open();
				System.Data.OracleClient.OracleCommand command = conn.CreateCommand();
				command.CommandTimeout = CommandTimeout;
				// The LEFT JOIN to tblPageTypeDefault adds no columns; results follow SortOrder.
				command.CommandText = @"SELECT	tblPageType.Filename Filename
	                                 FROM tblPageType
	                                LEFT JOIN tblPageTypeDefault ON tblPageTypeDefault.fkPageTypeID=tblPageType.pkID
	                                ORDER BY tblPageType.SortOrder";

				OracleDataReader reader = command.ExecuteReader();

				while (reader.Read())
				{
					// GetString throws on a null Filename, so every page type must have a file
					// name.
					result.Add(reader.GetString(0));
				}
			}

			return result.ToArray();
		}


		public override DataSet ReadCustomProperties()
		{
			// The lone "/" line ends the statement; the "/" is not included in the query text.
			string sqlReader = @"SELECT pkID, Property, Name, TypeName, AssemblyName FROM tblPageDefinitionType  WHERE pkID >= 1000 and Name <> ' ' and TypeName <> ' '
/";
			Stream sqlFile = new MemoryStream(Encoding.Default.GetBytes(sqlReader));

			return ExecuteSqlFileWithDataSet(new StreamReader(sqlFile));
		}

		public override void UpdateCustomProperties(string sqlUpdate)
		{
			// sqlUpdate must be complete PL/SQL statements, each ending in ";", such as those
			// built from UpdatePropertiesStatement. Any error rolls nothing back explicitly; it
			// records one row in TEMP_ERRORS and commits that row, so the caller sees no
			// exception.
			string update = " BEGIN " + sqlUpdate  +  " COMMIT; EXCEPTION WHEN others THEN  insert into TEMP_ERRORS(TE_SCRIPT,TE_ERROR) VALUES('UpdateCustomProperties','others');commit;END;\r\n/";
			Stream sqlUpdateFile = new MemoryStream(Encoding.Default.GetBytes(update));
			ExecuteSqlFile(new StreamReader(sqlUpdateFile));
		}

		public override DataSet ReadPageTypeWhichHaveFormProperty()
		{
			string sqlReader = @"SELECT tblPageType.Name , tblPageType.Description, tblPageDefinition.Name  FROM tblPageType INNER JOIN tblPageDefinition ON tblPageType.pkID = tblPageDefinition.fkPageTypeID INNER JOIN tblPageDefinitionType ON tblPageDefinition.fkPageDefinitionTypeID = tblPageDefinitionType.pkID WHERE tblPageDefinitionType.Property = 9 
;";
			Stream sqlFile = new MemoryStream(Encoding.Default.GetBytes(sqlReader));

			return ExecuteSqlFileWithDataSet(new StreamReader(sqlFile));
		}

		public override void DeleteFormPropertyFromPageDefinitionType()
		{
			string delete = @" BEGIN delete from tblPageDefinitionType where Property = 9; COMMIT; EXCEPTION WHEN OTHERS THEN NULL;END;
;";
			Stream sqlUpdateFile = new MemoryStream(Encoding.Default.GetBytes(delete));
			ExecuteSqlFile(new StreamReader(sqlUpdateFile));
		}

		public override DataSet ReadLanguageBranchIDs()
		{
			string sqlReader = @" select distinct fkLanguageBranchID from tblPageLanguage
;";
			Stream sqlFile = new MemoryStream(Encoding.Default.GetBytes(sqlReader));

			return ExecuteSqlFileWithDataSet(new StreamReader(sqlFile));
		}

		/// <summary>
		/// Reads long strings from the 4.62 database
		/// </summary>
		/// <returns>Name and Guid of PageType, PageDefinition Name and Guid</returns>
		public override DataSet GetLongStringProperties()
		{
			string sqlReader = @"SELECT pt.Name, pd.Name, pd.pkID  FROM tblPageDefinition pd  INNER JOIN tblPageType pt ON pd.fkPageTypeID = pt.pkID  WHERE pd.fkPageDefinitionTypeID = 7
;";
			Stream sqlFile = new MemoryStream(Encoding.Default.GetBytes(sqlReader));

			return ExecuteSqlFileWithDataSet(new StreamReader(sqlFile));
		}

		public override DataSet ReadLanguageIDs()
		{
			string sqlReader = @" select fkBranchLanguageID, Name from tblLanguageBranch
;";
			Stream sqlFile = new MemoryStream(Encoding.Default.GetBytes(sqlReader));

			return ExecuteSqlFileWithDataSet(new StreamReader(sqlFile));
		}

		public override void UpdateLanguageIds(string sqlupdate)
		{
			// An error inside the block rolls the updates back and is raised to the caller.
			string update = " BEGIN " + sqlupdate + " COMMIT;  EXCEPTION WHEN OTHERS THEN ROLLBACK; RAISE; END;\r\n/";
			Stream sqlUpdateFile = new MemoryStream(Encoding.Default.GetBytes(update));
			ExecuteSqlFile(new StreamReader(sqlUpdateFile));
		}

		public override DataSet ReadLanguageFallbacks()
		{
			string sqlReader =  @" SELECT fkPageID, fkLanguageBranchID, LanguageBranchFallback FROM tblPageLanguageSetting WHERE LanguageBranchFallback IS NOT NULL
;";
			Stream sqlFile = new MemoryStream(Encoding.Default.GetBytes(sqlReader));

			return ExecuteSqlFileWithDataSet(new StreamReader(sqlFile));
		}

		public override string UpdatePropertiesStatement
		{
			get
			{
				// Format slots: {0} suffix of the generated name, {1} type name, {2} assembly
				// name, {3} pkID. The trailing "; " lets several formatted statements be
				// concatenated into one UpdateCustomProperties block. Values are inserted as
				// given, so quotes in them end the literal.
				return "UPDATE tblPageDefinitionType SET tblPageDefinitionType.Name='AutoGenerated_{0}', tblPageDefinitionType.TypeName='{1}', tblPageDefinitionType.AssemblyName='{2}' where tblPageDefinitionType.pkID= {3}; ";
			}
		}

		public override void UpdateLanguageFallbacks(Dictionary<string, List<string>> languageFallbacks)
		{
			string update = string.Empty;
			foreach (KeyValuePair<string, List<string>> fallback in languageFallbacks)
			{
				// Keys have the form "pageid_languagebranch"; a key without "_" makes keys[1]
				// throw, and anything after a second "_" is ignored.
				string[] keys = fallback.Key.Split(new char[] { '_' });//pageid_langaugeBranch
				string fallbacks = string.Empty;
				foreach (string item in fallback.Value)
				{
					// The list is joined with commas, e.g. ["en", "sv"] becomes "en,sv" and is
					// written as 'en,sv'; an empty list becomes an empty string, which
					// GetNullableString turns into NULL.
					fallbacks += item+",";

				}
				if (fallbacks.EndsWith(","))
				{
					fallbacks = fallbacks.Substring(0,fallbacks.Length-1);
				}
				// Each UPDATE is followed by its own "/" line so ExecuteSqlFile runs it as a
				// separate command, and the final "/" ensures the last UPDATE is executed.
				update += @"UPDATE tblPageLanguageSetting SET tblPageLanguageSetting.LanguageBranchFallback = " + GetNullableString(fallbacks) + @"   WHERE tblPageLanguageSetting.fkPageID = '" + keys[0].Replace("'", "''") + @"' AND tblPageLanguageSetting.fkLanguageBranchID = '" + keys[1].Replace("'", "''") + @"'
/
";
			}
			// An empty dictionary produces no script and no database call.
			if (!string.IsNullOrEmpty(update))
			{
				Stream sqlFile = new MemoryStream(Encoding.Default.GetBytes(update));
				ExecuteSqlFile(new StreamReader(sqlFile));
			}
		}
		/// <summary>
		/// Gets the statement that retrieves 4 database users and their emails
		/// </summary>
		/// <returns>An sql statement selecting username and email of the 4 users</returns>
		public override string GetUsersStatement
		{
			// The (+) is the Oracle outer join on tblUser, so every SID of Type 2 is listed and
			// Email is null when no tblUser row exists.
			get { return "SELECT tblSID.Name, tblUser.Email " +
						" FROM tblSID,tblUser " +
						"WHERE tblSID.pkID = tblUser.fkSID(+) AND tblSID.Type = 2"; }
		}	
		/// <summary>
		/// Extracts information about page guids from the source database
		/// </summary>
		/// <returns>Mapping between page ID and page GUID</returns>
		public override Dictionary<int, Guid> GetPageMap()
		{
			Dictionary<int, Guid> result = new Dictionary<int, Guid>();
			
			using (System.Data.OracleClient.OracleConnection conn = new System.Data.OracleClient.OracleConnection(_connectionString))
			{
				conn.Open();
				System.Data.OracleClient.OracleCommand command = conn.CreateCommand();
				command.CommandTimeout = CommandTimeout;
				command.CommandText = "SELECT pkID, PageGUID FROM tblPage";

				OracleDataReader reader = command.ExecuteReader();

				while (reader.Read())
				{
					// PageGUID is read as text and parsed, so a value not in a Guid format throws;
					// a repeated pkID would make Dictionary.Add throw.
					result.Add(reader.GetInt32(0), new Guid(reader.GetString(1)));
				}
			}

			return result;

		}
		/// <summary>
		/// Get all roles with user mapping
		/// </summary>
		/// <returns>A dataset with groupname and username</returns>
		public override DataSet GetRolesWithUsers()
		{
			using (OracleConnection conn = new OracleConnection(_connectionString))
			{

				conn.Open();
				

				OracleCommand cmdCreateTable = conn.CreateCommand();
				cmdCreateTable.CommandTimeout = CommandTimeout;
				// TempUserGroup is a real table, so CREATE fails if it already exists from an
				// interrupted run.
				cmdCreateTable.CommandText = "CREATE TABLE TempUserGroup(GroupId NUMBER(9),Name    VARCHAR2(450),USERID  NUMBER(9))";
				cmdCreateTable.ExecuteNonQuery();

				// If the insert fails the block drops the table, so the SELECT that follows fails
				// on the missing table instead of returning partial data.
				cmdCreateTable.CommandText = @"BEGIN INSERT INTO TempUserGroup SELECT tblSID.pkID GroupId, tblSID.Name Name, tblSIDGroup.fkSID USERID FROM        tblSID INNER JOIN tblSIDGroup on tblSID.pkID = tblSIDGroup.fkSIDParent      WHERE tblSID.Type = 1; COMMIT; EXCEPTION WHEN OTHERS THEN  EXECUTE IMMEDIATE 'DROP TABLE TempUserGroup';END;";
				cmdCreateTable.ExecuteNonQuery();

				// Groups are SIDs of Type 1 and users SIDs of Type 2; rows are ordered by group
				// name.
				cmdCreateTable.CommandText = @"SELECT users.Name username,         temp.Name groupname       FROM tblSID users INNER JOIN TempUserGroup temp on          users.pkID = temp.UserId       WHERE users.Type = 2      ORDER BY groupname";


				OracleDataAdapter dataAdapter = new OracleDataAdapter(cmdCreateTable);

				DataSet resultSet = new DataSet();
				try
				{
					dataAdapter.Fill(resultSet);
				}
				finally
				{
					//Drop the table
					cmdCreateTable.CommandText = "DROP TABLE TempUserGroup";
					cmdCreateTable.ExecuteNonQuery();
				}

				return resultSet;
			}
		}

		/// <summary>
		/// Returns a quoted SQL literal with embedded quotes doubled, e.g. O'Neil becomes
		/// 'O''Neil'; null or empty returns the bare word NULL.
		/// </summary>
		private string GetNullableString(string value)
		{
			if (!string.IsNullOrEmpty(value))
			{
				return "'" + value.Replace("'", "''") + "'";
			}
			else
			{
				return "NULL";
			}
		}

		/// <summary>
		/// Retrieves the users personalize info.
		/// </summary>
		/// <returns>resultset of personalize info</returns>
		public override DataSet GetPersonalizeInfo()
		{
			using (OracleConnection conn = new OracleConnection(_connectionString))
			{
				conn.Open();

				OracleCommand cmdGetPersonalizeInfo = conn.CreateCommand();
				cmdGetPersonalizeInfo.CommandTimeout = CommandTimeout;
				// Rows are ordered by the user's SID so each user's details come out in a stable
				// order.
				cmdGetPersonalizeInfo.CommandText = @"SELECT tblSID.Name          UserName,       tblUser.Address      Address,       tblUser.PostalNumber ZipCode,       tblUser.Email        Email,       tblUser.FirstName    FirstName,       tblUser.LastName    LastName,       tblUser.fkLanguageID  Language,       tblUser.Company  Company,       tblUser.Title    Title  FROM  tblUser,tblSID WHERE tblSID.pkID = tblUser.fkSID ORDER by  tblUser.fkSID";
				cmdGetPersonalizeInfo.ExecuteNonQuery();

				OracleDataAdapter dataAdapter = new OracleDataAdapter(cmdGetPersonalizeInfo);

				DataSet resultSet = new DataSet();
				dataAdapter.Fill(resultSet);
				return resultSet;
			}

		}
		/// <summary>
		/// Retrieve profile info from database
		/// </summary>
		/// <returns>A dataset with profile information</returns>
		public override DataSet GetProfileInfo()
		{
			using (OracleConnection conn = new OracleConnection(_connectionString))
			{
				conn.Open();

				OracleCommand cmdGetProfileInfo = conn.CreateCommand();
				cmdGetProfileInfo.CommandTimeout = CommandTimeout;
				// Column aliases carry a dt_ prefix naming the value type of each column; rows are
				// ordered by SID so one user's properties are adjacent.
				cmdGetProfileInfo.CommandText = @"SELECT tblSID.Name  UserName,  
                                          tblUserProperty.Name  PropertyName, 
                                          tblUserProperty.Boolean  dt_bool,
                                          tblUserProperty.IntNumber    dt_int,
                                          tblUserProperty.FloatNumber  dt_double,
                                          tblUserProperty.DateValue   dt_date,
                                          tblUserProperty.String  dt_string,
                                          tblUserProperty.PageType  dt_pageType,
                                          tblUserProperty.PageLink  dt_pageLink
                                    FROM tblUserProperty,
                                         tblSID 
                                    WHERE tblSID.pkID = tblUserProperty.fkSID 
                                    ORDER BY  tblUserProperty.fkSID";
				cmdGetProfileInfo.ExecuteNonQuery();

				OracleDataAdapter dataAdapter = new OracleDataAdapter(cmdGetProfileInfo);

				DataSet resultSet = new DataSet();
				dataAdapter.Fill(resultSet);
				return resultSet;
			}

		}

		/// <summary>
		/// Removes domain prefix from users that are previously prefixed with [domain]\[user] when moving from MCC to NT service mode
		/// </summary>
		public override void DeleteDomainPrefixFromTblAccessForUsers()
		{
			using (OracleConnection conn = new OracleConnection(_connectionString))
			{
				conn.Open();
				OracleCommand cmdDeleteDomainPrefix = conn.CreateCommand();
				cmdDeleteDomainPrefix.CommandTimeout = CommandTimeout;
				cmdDeleteDomainPrefix.CommandText = @"UPDATE tblAccess domainUser SET Name = SUBSTR(domainUser.Name, INSTR(domainUser.Name,'\') + 1, LENGTH(domainUser.Name) - INSTR(domainUser.Name,'\')) 
                                    WHERE domainUser.IsRole = 0 AND INSTR(domainUser.Name,'\') > 0
                                    AND NOT EXISTS (SELECT 1 FROM tblAccess noDomainUsers where
                                                           SUBSTR(domainUser.Name, INSTR(domainUser.Name,'\') + 1, LENGTH(domainUser.Name) - INSTR(domainUser.Name,'\')) = noDomainUsers.Name
                                                    and domainUser.fkPageID = noDomainUsers.fkPageID )
                                    ";
				cmdDeleteDomainPrefix.ExecuteNonQuery();
				// The commit is sent as a plain command on the same connection so the update is
				// made permanent before the connection closes.
				cmdDeleteDomainPrefix.CommandText = "commit";
				cmdDeleteDomainPrefix.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Extract page numbers and names of *ALL* pages that are subscriped so we can mirror it
		/// </summary>
		/// <returns>A dataset with the subscription information</returns>
		public override DataSet GetSubscriptionInfo()
		{
			using (OracleConnection conn = new OracleConnection(_connectionString))
			{
				conn.Open();

				OracleCommand cmdGetSubscriptionInfo = conn.CreateCommand();
				cmdGetSubscriptionInfo.CommandTimeout = CommandTimeout;

				// The left join keeps EPSUBSCRIBE-* properties that have no page definition; rows
				// qualify either by property name or by a definition named EPSUBSCRIBE.
				cmdGetSubscriptionInfo.CommandText = @"SELECT  tblSID.Name as UserName, 
                                            tblUserProperty.name as PropertyName,
                                            tblUserProperty.fkPageId as PageID,
                                            tblUserProperty.String as dt_string,
                                            tblUserProperty.DateValue as  dt_date,
                                            tblUserProperty.IntNumber    dt_int,
                                            tblPageDefinition.name as PropertyDefinitionTypeName
                                    from tblUserProperty join tblSID on tblSID.pkID = tblUserProperty.fkSID
                                    left join tblPageDefinition on tblUserProperty.fkpagedefinitionid = tblPageDefinition.pkid 
                                    where tblUserProperty.name = 'EPSUBSCRIBE-LASTMSG' or tblUserProperty.name = 'EPSUBSCRIBE-LANGUAGE' or 
                                          tblUserProperty.name = 'EPSUBSCRIBE-INTERVAL' or  tblPageDefinition.name='EPSUBSCRIBE' 
                                    order by  tblUserProperty.fkSID";
				cmdGetSubscriptionInfo.ExecuteNonQuery();

				OracleDataAdapter dataAdapter = new OracleDataAdapter(cmdGetSubscriptionInfo);

				DataSet resultSet = new DataSet();
				dataAdapter.Fill(resultSet);
				return resultSet;
			}
		}
	}
}
