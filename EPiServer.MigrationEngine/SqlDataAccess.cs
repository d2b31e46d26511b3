using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using EPiServer.Security;
using System.Text.RegularExpressions;
using System.IO;
using System.Data.Common;
#pragma warning disable 618

namespace EPiServer.Migration
{
	/// <summary>
	/// Data access for CMS 4 databases on SQL Server
	/// </summary>
	public class SqlDataAccess : DataAccess 
	{
        /// <summary>
        /// Connection string read from the config at construction. No connection is kept open; each
        /// method below builds its own connection from this string.
        /// </summary>
        private string _connectionString;       

        /// <summary>
        /// Only copies the connection string; nothing connects to the database until a member below
        /// is used.
        /// </summary>
        internal SqlDataAccess(WebConfig config)
            : base()

        {
            _connectionString = config.ConnectionString;                                    
        }


        /// <summary>
        /// Builds an unopened SqlConnection just to parse the connection string, so the value is
        /// the database named there and no server round trip happens.
        /// </summary>
        public override string Database
        {
            get 
            { 
                SqlConnection sqlConn = new SqlConnection(_connectionString);
                return sqlConn.Database;
            }
        }

        /// <summary>
        /// As with Database, the value is the data source parsed from the connection string, read
        /// without opening a connection.
        /// </summary>
        public override string Server
        {
            get
            {
                SqlConnection sqlConn = new SqlConnection(_connectionString);
                return sqlConn.DataSource;
            }
        }

        /// <summary>
        /// Returns a new, unopened connection on every call; the caller must open and dispose it.
        /// </summary>
        public override DbConnection GetConnection
        {
            get
            {
                return new SqlConnection(_connectionString);
            }
        }

        /// <summary>
        /// Null regex and handler make the batch reader send each line as read, with the configured
        /// login.
        /// </summary>
        public override void ExecuteSqlFile(StreamReader sqlStatements)
        {
            ExecuteReplaceableSqlFile(sqlStatements, null, null, false);
        }

        /// <summary>
        /// When useIntegratedSecurity is true, Windows authentication is switched on over the
        /// configured connection string; when false, the string is used unchanged.
        /// </summary>
        public override void ExecuteSqlFile(StreamReader sqlStatements, bool useIntegratedSecurity)
        {
            ExecuteReplaceableSqlFile(sqlStatements, null, null, useIntegratedSecurity);
        }

        /// <summary>
        /// A null handler means lines are passed to the batch reader without placeholder
        /// replacement.
        /// </summary>
        public override DataSet ExecuteSqlFileWithDataSet(StreamReader sqlStatements)
        {
            return ExecuteReplaceableSqlFileWithDataSet(sqlStatements, null);
        }

        /// <summary>
        /// Checks the connection string it is given, not the stored one, and returns a list of
        /// problems; an empty list means the database is usable. Any SqlException from connecting
        /// or from the procedure becomes a single entry instead of being thrown.
        /// </summary>
        public override List<string> ValidateDatabase(string connectionString)
        {
            List<string> validationErrors = new List<string>();            
            try
            {
                using (SqlConnection cn = new SqlConnection(connectionString))
                {
                    SqlCommand cmd = new SqlCommand("sp_DatabaseVersion", cn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    // The version comes back as the stored procedure's return value. Setting
                    // DbType to Int32 on the next line replaces the BigInt type given here.
                    SqlParameter versionParameter = new SqlParameter("ReturnValue", SqlDbType.BigInt);
                    versionParameter.DbType = DbType.Int32;
                    versionParameter.Direction = ParameterDirection.ReturnValue;
                    cmd.Parameters.Add(versionParameter);
                    cn.Open();

                    cmd.ExecuteNonQuery();

                    int currentversion = (int)cmd.Parameters["ReturnValue"].Value;
                    // Accepted versions run from 99 to 5099. For example, 98 fails the first check
                    // and 5100 fails the second; both add a message and neither throws.
                    if (currentversion < 99)
                    {
                        validationErrors.Add(string.Format("Unsupported version. Migration demands source is at least database version 99. Current version {0}", currentversion.ToString()));
                    }
                    if (currentversion >= 5100)
                    {
                        validationErrors.Add(string.Format("Unsupported version - database is already at EPiServer CMS 5 level. Migration demands database version is less than 5100. Current version {0}", currentversion.ToString()));
                    }
                }
            }
            catch (SqlException xcp)
            {
                validationErrors.Add(string.Format("Could not connect to database, reason: {0}", xcp.Message));               
            }

            return validationErrors;
        }

		/// <summary>
		/// Reads all the statement in the stream, that is separated by GO on a separate row, and executes them on the database.
		/// </summary>
		public override void ExecuteReplaceableSqlFile(StreamReader sqlStatements, Regex placeHolderRegex, MatchEvaluator placeHolderHandler, bool useIntegratedSecurity)
		{

			// Integrated security can only be switched on here, never off, so a connection string
			// that already uses it keeps it.
			SqlConnectionStringBuilder connectionStringBuilder = new SqlConnectionStringBuilder(_connectionString);
			if (useIntegratedSecurity)
			{
				connectionStringBuilder.IntegratedSecurity = true;
			}
			// All batches share this one connection and run in stream order. No transaction is
			// opened here, so if a batch throws, the batches before it stay applied and the ones
			// after it never run.
			using (SqlConnection connection = new SqlConnection(connectionStringBuilder.ConnectionString))
			{
				connection.Open();
				while (!sqlStatements.EndOfStream)
				{
					SqlCommand cmd = connection.CreateCommand();
					cmd.CommandTimeout = this.CommandTimeout;
					StringBuilder query = new StringBuilder();

                    // Placeholders are replaced only when both the regex and the handler are
                    // given; if either is null, lines are used verbatim.
                    bool skipPlaceHolders = placeHolderRegex == null || placeHolderHandler == null;

					// Lines are collected until a line equal to "GO" (any case) or the end of the
					// stream; the "GO" line itself is never sent. The last line of a script that
					// does not end with a GO line belongs to the last batch.
					string stmt;
					// ReadLine is only reached while EndOfStream is false, so it never returns
					// null and Replace never gets a null input.
					for (stmt = skipPlaceHolders ? sqlStatements.ReadLine() : placeHolderRegex.Replace(sqlStatements.ReadLine(), placeHolderHandler);
						!sqlStatements.EndOfStream && !string.Equals("GO", stmt, StringComparison.OrdinalIgnoreCase);
						stmt = skipPlaceHolders ? sqlStatements.ReadLine() : placeHolderRegex.Replace(sqlStatements.ReadLine(), placeHolderHandler))
					{
						query.Append(stmt).Append("\r\n");
					}
					// For the lines "A", "GO", "B": the first pass collects "A", stops on "GO" and
					// skips this step because the stream has not ended. The second pass reads "B",
					// finds the stream ended, leaves the loop at once and adds "B" here.
					if (sqlStatements.EndOfStream && !string.Equals("GO", stmt, StringComparison.OrdinalIgnoreCase))
						query.Append(stmt).Append("\r\n");
					cmd.CommandText = query.ToString();
					// Two GO lines in a row, or a leading GO, give an empty batch, which is
					// skipped instead of sent.
					if (!string.IsNullOrEmpty(cmd.CommandText))
					{
						cmd.ExecuteNonQuery();
					}
				}
			}
		}

		/// <summary>
		/// Reads batches the same way as ExecuteReplaceableSqlFile, but fills the rows of every
		/// batch into one DataSet on a single connection with the configured login. There is no
		/// empty-batch check before Fill.
		/// </summary>
		public override DataSet ExecuteReplaceableSqlFileWithDataSet(StreamReader sqlStatements, MatchEvaluator placeHolderHandler)
		{
			using (SqlConnection cn = new SqlConnection(_connectionString))
			{
				cn.Open();
				DataSet result = new DataSet();
				while (!sqlStatements.EndOfStream)
				{
					SqlCommand cmd = cn.CreateCommand();
					cmd.CommandTimeout = this.CommandTimeout;
					// The adapter wraps this batch's command, so Fill runs the query text set
					// below and adds its result tables to the shared DataSet.
					SqlDataAdapter adapter = new SqlDataAdapter(cmd);
					StringBuilder query = new StringBuilder();
					// Unlike the non-DataSet variant, the GO match here is case-sensitive, and
					// placeholders are replaced with the shared PlaceHolder regex instead of a
					// caller-supplied one. A last line that is not GO belongs to the last batch.
					string stmt;
					for (stmt = placeHolderHandler != null ? PlaceHolder.Replace(sqlStatements.ReadLine(), placeHolderHandler) : sqlStatements.ReadLine();
						!sqlStatements.EndOfStream && !string.Equals("GO", stmt, StringComparison.Ordinal);
						stmt = placeHolderHandler != null ? PlaceHolder.Replace(sqlStatements.ReadLine(), placeHolderHandler) : sqlStatements.ReadLine())
					{
						query.Append(stmt).Append("\r\n");
					}
					if (sqlStatements.EndOfStream && !string.Equals("GO", stmt, StringComparison.Ordinal))
						query.Append(stmt).Append("\r\n");
					cmd.CommandText = query.ToString();
					// All batches fill the same DataSet, so the results of later batches are added
					// to the tables already there under the adapter's default names.
					adapter.Fill(result);
				}
				return result;
			}
		}

		/// <summary>
		/// Gets all the page types paths (the file names).
		/// </summary>
		public override string[] ListPageTypePaths()
		{
			// Collects the Filename column of every row returned by the netPageTypeList stored
			// procedure. A NULL Filename would make the string cast throw.
			List<string> pageTypeFiles = new List<string>();
			using (SqlConnection cn = new SqlConnection(_connectionString))
			{
				cn.Open();
				SqlCommand cmd = cn.CreateCommand();
				cmd.CommandTimeout = this.CommandTimeout;
				cmd.CommandText = "netPageTypeList";
				cmd.CommandType = CommandType.StoredProcedure;
				SqlDataReader reader = cmd.ExecuteReader();
				while (reader.Read())
				{
					pageTypeFiles.Add((string)reader["Filename"]);
				}
			}
			return pageTypeFiles.ToArray();
		}

       
        public override DataSet ReadCustomProperties()
        {
            // The trailing GO line closes the only batch and is not sent. The query keeps rows
            // with pkID 1000 or higher whose Name and TypeName are both non-empty.
            string stmt = @"SELECT pkID, Property, Name, TypeName, AssemblyName FROM tblPageDefinitionType  WHERE pkID >= 1000 and Name != '' and TypeName !='' 
GO";

                // The query is wrapped in a stream so it runs through the same GO-splitting path
                // as script files.
                System.IO.Stream str = new System.IO.MemoryStream(System.Text.Encoding.Default.GetBytes(stmt));

            return this.ExecuteSqlFileWithDataSet(new System.IO.StreamReader(str));
        }

        /// <summary>
        /// sqlUpdate is inserted as it is, so it must be complete T-SQL and must not contain a line
        /// that is only GO. Such a line would split the BEGIN and the COMMIT or ROLLBACK into
        /// separate batches.
        /// </summary>
        public override void UpdateCustomProperties(string sqlUpdate)
        {
            // The "Go" inside this string is on the same line as the rest, so the batch splitter
            // does not see it and the whole text, including sqlUpdate, runs as one batch. @@error
            // only reflects the last statement of sqlUpdate, so earlier failures do not trigger
            // the rollback.
            String updStmt = @" BEGIN TRANSACTION  Go " + sqlUpdate + @" IF @@error <> 0 AND @@trancount > 0 ROLLBACK TRANSACTION ELSE COMMIT TRANSACTION 
GO";

            System.IO.Stream updStream = new System.IO.MemoryStream(System.Text.Encoding.Default.GetBytes(updStmt));
            this.ExecuteSqlFile(new System.IO.StreamReader(updStream));
        }

        public override DataSet ReadPageTypeWhichHaveFormProperty()
        {

           // Returns page type name, description and page definition name for definitions whose
           // definition type has Property = 9. Fill gives the second Name column a numbered name,
           // so both Name columns are kept. DeleteFormPropertyFromPageDefinitionType removes those
           // same definition types.
           string stmt = @"SELECT tblPageType.Name , tblPageType.Description, tblPageDefinition.Name  FROM tblPageType INNER JOIN tblPageDefinition ON tblPageType.pkID = tblPageDefinition.fkPageTypeID INNER JOIN tblPageDefinitionType ON tblPageDefinition.fkPageDefinitionTypeID = tblPageDefinitionType.pkID WHERE tblPageDefinitionType.Property = 9 
GO";

                System.IO.Stream str = new System.IO.MemoryStream(System.Text.Encoding.Default.GetBytes(stmt));

            return this.ExecuteSqlFileWithDataSet(new System.IO.StreamReader(str));                    
        }
        public override void DeleteFormPropertyFromPageDefinitionType()
        {
            // As in UpdateCustomProperties, the same-line "Go" is not a separator, so the whole
            // text runs as one batch and @@error reflects the delete.
            string updStmt = @" BEGIN TRANSACTION  Go delete from tblPageDefinitionType where Property = 9 IF @@error <> 0 AND @@trancount > 0 ROLLBACK TRANSACTION ELSE COMMIT TRANSACTION 
GO";

                System.IO.Stream updStream = new System.IO.MemoryStream(System.Text.Encoding.Default.GetBytes(updStmt));
            this.ExecuteSqlFile(new System.IO.StreamReader(updStream));
        }

        public override DataSet ReadLanguageBranchIDs()
        
        {
            // One row per language branch ID used in tblPageLanguage.
            string stmt = @" select distinct fkLanguageBranchID from tblPageLanguage 
GO";

                System.IO.Stream str = new System.IO.MemoryStream(System.Text.Encoding.Default.GetBytes(stmt));

            return this.ExecuteSqlFileWithDataSet(new System.IO.StreamReader(str));                    
        }

        public override DataSet GetLongStringProperties()
        {
            // Returns page type name, definition name and definition pkID for every page
            // definition whose fkPageDefinitionTypeID is 7. The two Name columns are named apart
            // by Fill.
            string stmt = @"SELECT pt.Name, pd.Name, pd.pkID FROM tblPageDefinition AS pd INNER JOIN tblPageType AS pt ON pd.fkPageTypeID=pt.pkID WHERE pd.fkPageDefinitionTypeID=7 
GO";

            System.IO.Stream str = new System.IO.MemoryStream(System.Text.Encoding.Default.GetBytes(stmt));

            return this.ExecuteSqlFileWithDataSet(new System.IO.StreamReader(str));
        }

        public override DataSet ReadLanguageIDs()
        {
            // Returns fkBranchLanguageID and Name for every row of tblLanguageBranch, with no
            // filter.
            string stmt = @" select fkBranchLanguageID, Name from tblLanguageBranch 
GO";

                System.IO.Stream str = new System.IO.MemoryStream(System.Text.Encoding.Default.GetBytes(stmt));

            return this.ExecuteSqlFileWithDataSet(new System.IO.StreamReader(str));
                    
        }

        public override void UpdateLanguageIds(string sqlupdate)
        {
                        // Same one-batch transaction wrapper as UpdateCustomProperties, with the
                        // same rule that sqlupdate holds no line that is only GO.
                        String updStmt = @" BEGIN TRANSACTION  Go " + sqlupdate + @" IF @@error <> 0 AND @@trancount > 0 ROLLBACK TRANSACTION ELSE COMMIT TRANSACTION 
GO";

                        System.IO.Stream updStream = new System.IO.MemoryStream(System.Text.Encoding.Default.GetBytes(updStmt));
            this.ExecuteSqlFile(new System.IO.StreamReader(updStream));
        }

        public override DataSet ReadLanguageFallbacks()
        {
            // Only rows that have a fallback set are returned.
            string stmt = @" SELECT fkPageID, fkLanguageBranchID, LanguageBranchFallback FROM tblPageLanguageSetting WHERE LanguageBranchFallback IS NOT NULL
GO";

            System.IO.Stream str = new System.IO.MemoryStream(System.Text.Encoding.Default.GetBytes(stmt));

            return this.ExecuteSqlFileWithDataSet(new System.IO.StreamReader(str));
        }

        /// <summary>
        /// Each key must contain "pageId_branchId"; a key without an underscore makes idArray[1]
        /// throw, and parts after a second underscore are ignored. For key "12_3" with values "en"
        /// and "sv", the script gets SET LanguageBranchFallback='en,sv' WHERE fkPageID='12' AND
        /// fkLanguageBranchID='3'.
        /// </summary>
        public override void UpdateLanguageFallbacks(Dictionary<string, List<string>> languageFallbacks)
        {
            string updLanguageFallbackScript = string.Empty;

            foreach (KeyValuePair<string, List<string>> languageFallback in languageFallbacks)
            {
                string[] idArray = languageFallback.Key.Split('_');
                string fallbackValue = string.Empty;
                foreach (string value in languageFallback.Value)
                {
                    fallbackValue += value + ",";
                }
                // Drops the comma left after the last value. An empty list leaves an empty string,
                // which GetNullableString turns into NULL.
                if (fallbackValue.EndsWith(","))
                    fallbackValue = fallbackValue.Substring(0, fallbackValue.Length - 1);
                // Each UPDATE is followed by its own GO line, so every row is sent as a separate
                // batch.
                updLanguageFallbackScript += "UPDATE [dbo].[tblPageLanguageSetting] SET [tblPageLanguageSetting].LanguageBranchFallback=" + GetNullableString(fallbackValue) + @"   WHERE [tblPageLanguageSetting].fkPageID='" + idArray[0].Replace("'", "''") + "' AND [tblPageLanguageSetting].fkLanguageBranchID ='" + idArray[1].Replace("'", "''") + @"'
GO
";
            }
            // With an empty dictionary no script is built and nothing is sent to the database.
            if (!string.IsNullOrEmpty(updLanguageFallbackScript))
            {
                System.IO.Stream updStream = new System.IO.MemoryStream(System.Text.Encoding.Default.GetBytes(updLanguageFallbackScript));
                this.ExecuteSqlFile(new System.IO.StreamReader(updStream));
            }

        }

        public override string GetUsersStatement
        {
            get
            {
                // Only the SQL text is returned; the caller runs it. The LEFT OUTER JOIN keeps
                // tblSID rows that have no tblUser row, with Email NULL. NOLOCK reads without
                // taking shared locks, so uncommitted rows can be seen.
                return "SELECT tblSID.Name, tblUser.Email " +
                    "FROM tblSID WITH (NOLOCK) " +
                    "LEFT OUTER JOIN tblUser WITH (NOLOCK) ON tblSID.pkID=tblUser.fkSID " +
                    "WHERE tblSID.Type = 2 " +
                    "ORDER BY tblSID.Name";
            }
        }

        /// <summary>
        /// Maps each tblPage pkID to its PageGUID. A repeated pkID makes Dictionary.Add throw, and
        /// a NULL PageGUID makes GetGuid throw.
        /// </summary>
        public override Dictionary<int, Guid> GetPageMap()
        {
            Dictionary<int, Guid> result = new Dictionary<int, Guid>();
            using (SqlConnection cn = new SqlConnection(_connectionString))
            {
                cn.Open();
                SqlCommand cmd = cn.CreateCommand();
                cmd.CommandTimeout = this.CommandTimeout;
                cmd.CommandText = "SELECT pkID, PageGUID FROM tblPage";
                SqlDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    result.Add(reader.GetInt32(0), reader.GetGuid(1));
                }
            }
            return result;
        }

        public override DataSet GetRolesWithUsers()
        {
            using (SqlConnection cn = new SqlConnection(_connectionString))
            {
                cn.Open();
                SqlCommand cmd = cn.CreateCommand();
                cmd.CommandTimeout = this.CommandTimeout;
                // The temp table exists only for this connection's session. Create, select and
                // drop therefore must run in this order on the same open connection, through the
                // reused command. The table holds one row per link in tblSIDGroup whose parent
                // tblSID row has Type 1.
                cmd.CommandText = "CREATE TABLE #TempUserGroup" +
                                    @"
                                    (
	                                    GroupId int,
	                                    Name nvarchar(450),
	                                    UserId int,
                                    )

                                    INSERT INTO #TempUserGroup
	                                    SELECT tblSID.pkID, tblSID.Name, tblSIDGroup.fkSID FROM 
		                                    tblSID INNER JOIN tblSIDGroup on tblSID.pkID = tblSIDGroup.fkSIDParent 
	                                    WHERE tblSID.Type = 1 
                                    ";
                cmd.ExecuteNonQuery();
                // One row per pair of a Type 2 tblSID row and a group it is linked to, ordered by
                // group name. Rows with no group link do not appear because of the inner join.
                cmd.CommandText = @"SELECT 
	                                    users.Name as username, 
	                                    temp.Name as groupname	
                                     FROM tblSID as users INNER JOIN #TempUserGroup as temp on 
	                                    users.pkID = temp.UserId
                                     WHERE users.Type = 2
                                     ORDER BY groupname";
                SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                DataSet result = new DataSet();
                adapter.Fill(result);
                // Drops the temp table once the rows are already copied into the DataSet.
                cmd.CommandText = "DROP TABLE #TempUserGroup";
                cmd.ExecuteNonQuery();
                return result;
            }
        }

        public override string UpdatePropertiesStatement
        {
            get
            {
                // A format string for the caller to fill. Values {0} to {2} land inside single
                // quotes and {3} outside, so {3} must be numeric text; nothing here escapes the
                // values.
                return "UPDATE [dbo].[tblPageDefinitionType] SET [tblPageDefinitionType].Name='AutoGenerated_{0}', [tblPageDefinitionType].TypeName='{1}', [tblPageDefinitionType].AssemblyName='{2}' where [tblPageDefinitionType].pkID= {3} ";
            }
        }

        /// <summary>
        /// Quotes a value for inlining in SQL, doubling any single quotes inside it: "it's" becomes
        /// 'it''s'. Null or empty input gives the bare keyword NULL.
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

 

        public override DataSet GetProfileInfo()
        {
            using (SqlConnection cn = new SqlConnection(_connectionString))
            {
                cn.Open();

                SqlCommand userPropertyDataCmd = cn.CreateCommand();
                userPropertyDataCmd.CommandTimeout = this.CommandTimeout;

                // One row per user property, joined to its tblSID name. Each stored column is
                // exposed under a dt_ alias, and the order by fkSID keeps each user's rows
                // together.
                userPropertyDataCmd.CommandText = @"
                                    SELECT  
                                    tblSID.Name as UserName,  
                                    tblUserProperty.Name as PropertyName, 
                                    tblUserProperty.fkPageID as PageID,

	                                tblUserProperty.Boolean as dt_bool,
	                                tblUserProperty.Number as  dt_int,
	                                tblUserProperty.FloatNumber as dt_double,
	                                tblUserProperty.Date as dt_date,
	                                tblUserProperty.String as dt_string,
	                                tblUserProperty.PageType as dt_pageType,
	                                tblUserProperty.PageLink as dt_pageLink
                                    from tblUserProperty join tblSID 
                                    on tblSID.pkID = tblUserProperty.fkSID 
                                    order by  tblUserProperty.fkSID";

                userPropertyDataCmd.ExecuteNonQuery();


                // Fill runs the command text again and loads the rows into a new DataSet.
                SqlDataAdapter adapter = new SqlDataAdapter(userPropertyDataCmd);
                DataSet result = new DataSet();
                adapter.Fill(result);

                return result;
            }
        }

        public override DataSet GetSubscriptionInfo()
        {
            using (SqlConnection cn = new SqlConnection(_connectionString))
            {
                cn.Open();

                SqlCommand userPropertyDataCmd = cn.CreateCommand();
                userPropertyDataCmd.CommandTimeout = this.CommandTimeout;

                // Keeps the three named EPSUBSCRIBE-* properties plus any property whose page
                // definition is named EPSUBSCRIBE. The left join keeps properties that have no
                // page definition, with PropertyDefinitionTypeName NULL.
                userPropertyDataCmd.CommandText = @"
                                SELECT  
                                tblSID.Name as UserName, 
                                tblUserProperty.Name as PropertyName,
                                tblUserProperty.fkPageID as PageID,
                                tblUserProperty.String as dt_string,
	                            tblUserProperty.Date as dt_date,
                                tblUserProperty.Number as  dt_int,
                                tblPageDefinition.Name as PropertyDefinitionTypeName
                                from tblUserProperty join tblSID on tblSID.pkID = tblUserProperty.fkSID
                                left join tblPageDefinition on tblUserProperty.fkPageDefinitionID = tblPageDefinition.pkID 
                                where tblUserProperty.Name = 'EPSUBSCRIBE-LASTMSG' or tblUserProperty.Name = 'EPSUBSCRIBE-LANGUAGE' or tblUserProperty.Name = 'EPSUBSCRIBE-INTERVAL' or  tblPageDefinition.Name='EPSUBSCRIBE' 
                                order by  tblUserProperty.fkSID";

                userPropertyDataCmd.ExecuteNonQuery();


                SqlDataAdapter adapter = new SqlDataAdapter(userPropertyDataCmd);
                DataSet result = new DataSet();
                adapter.Fill(result);

                return result;
            }
        }



        public override DataSet GetPersonalizeInfo()
        {
            using (SqlConnection cn = new SqlConnection(_connectionString))
            {
                cn.Open();

                SqlCommand userDataCmd = cn.CreateCommand();
                userDataCmd.CommandTimeout = this.CommandTimeout;


                // One row per tblUser row that has a matching tblSID row, ordered by fkSID.
                userDataCmd.CommandText = @"
                                SELECT
                                tblSID.Name as UserName,  
                                tblUser.Address as Address,
                                tblUser.PostalNumber as ZipCode,
                                tblUser.Email as Email,
                                tblUser.FirstName as FirstName, 
                                tblUser.LastName as LastName,
                                tblUser.fkLanguageID as Language,
                                tblUser.Company as Company,
                                tblUser.Title as Title

                                from tblUser join tblSID 
                                on tblSID.pkID = tblUser.fkSID 
                                order by  tblUser.fkSID";

                userDataCmd.ExecuteNonQuery();


                SqlDataAdapter adapter = new SqlDataAdapter(userDataCmd);
                DataSet result = new DataSet();
                adapter.Fill(result);

                return result;
            }
        }


        public override void DeleteDomainPrefixFromTblAccessForUsers()
        {
            using (SqlConnection cn = new SqlConnection(_connectionString))
            {
                cn.Open();
                SqlCommand deleteDomainPrefixCmd = cn.CreateCommand();
                deleteDomainPrefixCmd.CommandTimeout = this.CommandTimeout;


                // Removes everything up to and including the first backslash in non-role names.
                // For "DOMAIN\jdoe", CHARINDEX is 7, so SUBSTRING starts at 8 and takes 11 - 7 = 4
                // characters, giving "jdoe". A name with two backslashes keeps everything after
                // the first one. A row is left alone when the same page already has an entry with
                // the stripped name.
                deleteDomainPrefixCmd.CommandText = @"UPDATE tblAccess SET Name = SUBSTRING(domainUser.Name, CHARINDEX('\',domainUser.Name) + 1, LEN(domainUser.Name) - CHARINDEX('\',domainUser.Name)) FROM
	                        tblAccess AS domainUser
	                        WHERE domainUser.IsRole = 0 AND CHARINDEX('\',domainUser.Name) > 0
	                        AND NOT EXISTS (SELECT 1 FROM tblAccess AS noDomainUsers WHERE
	                        SUBSTRING(domainUser.Name, CHARINDEX('\',domainUser.Name) + 1, LEN(domainUser.Name) - CHARINDEX('\',domainUser.Name)) = noDomainUsers.Name
	                        AND domainUser.fkPageID = noDomainUsers.fkPageID )";




                deleteDomainPrefixCmd.ExecuteNonQuery();
            }
        }


    }
}
