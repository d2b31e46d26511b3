using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using System.Data.SqlClient;
using System.Configuration;
using System.Data.OracleClient;
namespace EPiServer.Migration
{
    /// <summary>
    /// Abstract data access class used to execute sql.
    /// </summary>
    public abstract class DataAccess
    {
        /// <summary>
        /// PlaceHolder regular expression. 
        /// Will match all substrings with the pattern %foo%
        /// </summary>
        public Regex PlaceHolder = new Regex("%[a-zA-Z0-9\\-_\\.]+%", RegexOptions.Compiled);

        /// <summary>
        /// Null until CommandTimeout is first read; after that it holds the configured value for
        /// the life of the instance.
        /// </summary>
        private int? _commandTimeout;

        /// <summary>
        /// Plain empty constructor
        /// </summary>
        protected DataAccess()
        { }

        /// <summary>
        /// Checks so that the database in the connection string is of correct version
        /// </summary>
        /// <returns>Encountered errors in the form of a string list</returns>
        public abstract List<string> ValidateDatabase(string connectionString);

        /// <summary>
        /// Gets the database name
        /// </summary>
        public abstract string Database { get; }

        /// <summary>
        /// Gets the server name
        /// </summary>
        public abstract string Server { get; }

        /// <summary>
        /// Gets a connection against the database
        /// </summary>
        public abstract DbConnection GetConnection { get; }

        /// <summary>
        /// Factory creation method. 
        /// </summary>
        /// <param name="sourceConfig">The configuration of the source site</param>
        /// <returns>A data access instance for the configured database type</returns>
        public static DataAccess CreateInstance(WebConfig sourceConfig)
        {
            // The configuration decides the database type; every non-Oracle site gets the SQL
            // Server implementation.
            if (sourceConfig.IsOracle)
            {
                return new OracleDataAccess(sourceConfig);
            }
            else
            {
                return new SqlDataAccess(sourceConfig);
            }
        }

        /// <summary>
        /// Executes the sql file
        /// </summary>
        /// <param name="sqlStatements">sql file</param>
        public abstract void ExecuteSqlFile(StreamReader sqlStatements);

        /// <summary>
        /// Executes the sql file
        /// </summary>
        /// <param name="sqlStatements">sql file</param>
        /// <param name="useIntegratedSecurity">indicates wether integrated security should be used or not</param>
        public abstract void ExecuteSqlFile(StreamReader sqlStatements, bool useIntegratedSecurity);

        /// <summary>
        /// Executes the sql file
        /// </summary>
        /// <param name="sqlStatements">sql file</param>
        public abstract DataSet ExecuteSqlFileWithDataSet(StreamReader sqlStatements);

        /// <summary>
        /// Executes the sql file and replaces placeholders and the static replace string if specified
        /// </summary>
        /// <param name="sqlStatements">An sql statements stream</param>
        /// <param name="placeHolderRegex">An regex used to find placeholders in the stream, if null no placeholders will be replaced</param>
        /// <param name="placeHolderHandler">An matchevaluator used to executes the replacements on the stream, if null no placeholders will be replaced</param>
        /// <param name="useIntegratedSecurity">When set this method will attempt to connect against the database using the logon credentials of the Windows application itself</param>
        public abstract void ExecuteReplaceableSqlFile(StreamReader sqlStatements, Regex placeHolderRegex, MatchEvaluator placeHolderHandler, bool useIntegratedSecurity);

        /// <summary>
        /// Executes the sql file and returns the data set read from it
        /// </summary>
        /// <param name="sqlStatements">An sql statements stream</param>
        /// <param name="placeHolderHandler">An matchevaluator used to executes the replacements on the stream, if null no placeholders will be replaced</param>
        public abstract DataSet ExecuteReplaceableSqlFileWithDataSet(StreamReader sqlStatements, MatchEvaluator placeHolderHandler);

        /// <summary>
        /// Lists the file paths of all page types in the source database
        /// </summary>
        /// <returns>Page type file names</returns>
        public abstract string[] ListPageTypePaths();

        public abstract DataSet ReadCustomProperties();

        public abstract void UpdateCustomProperties(string sqlupdate);

        public abstract DataSet ReadPageTypeWhichHaveFormProperty();

        public abstract void DeleteFormPropertyFromPageDefinitionType();

        /// <summary>
        /// A format string for one property update; its slot layout is defined by each
        /// implementation.
        /// </summary>
        public abstract string UpdatePropertiesStatement
        {
            get;
         
        }

        public abstract DataSet ReadLanguageBranchIDs();

        public abstract DataSet ReadLanguageIDs();

        public abstract void UpdateLanguageIds(string sqlupdate);

        public abstract DataSet ReadLanguageFallbacks();

        /// <summary>
        /// Keys are "pageid_languagebranch" and values the fallback branches in order.
        /// </summary>
        public abstract void UpdateLanguageFallbacks(Dictionary<string, List<string>> languageFallbacks);

        /// <summary>
        /// Reads long strings from the 4.62 database
        /// </summary>
        /// <returns>Name and Guid of PageType, PageDefinition Name and Guid</returns>
        public abstract DataSet GetLongStringProperties();

        /// <summary>
        /// Gets the statement that retrieves 4 database users and their emails
        /// </summary>
        /// <returns>An sql statement selecting username and email of the 4 users</returns>
        public abstract string GetUsersStatement
        {
            get;
        }

        /// <summary>
        /// Seconds to wait on each command, read once from the "migration" section of the
        /// executable's configuration. That section must exist and be a MigrationSection, or the
        /// first read throws; a changed configuration file is not picked up until a new instance is
        /// created.
        /// </summary>
        public int CommandTimeout
        {
            get
            {
                //expensive: this was yielding 1000ms responses which was unacceptable
                //as this operation is performed on a per record basis in many cases.
                //Therefore caching this (fixed) propery.
                if (!_commandTimeout.HasValue)
                {
                    //Get command timeout property from application configuration file.
                    System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                    MigrationSection section = config.GetSection("migration") as MigrationSection;
                    _commandTimeout = section.CommandTimeout;
                }

                return _commandTimeout.Value;
            }
        }

        /// <summary>
        /// Extracts information about page guids from the source database
        /// </summary>
        /// <returns>Mapping between page ID and page GUID</returns>
        public abstract Dictionary<int, Guid> GetPageMap();

        /// <summary>
        /// Get all roles with user mapping
        /// </summary>
        /// <returns>A dataset with groupname and username</returns>
        public abstract DataSet GetRolesWithUsers();
        /// <summary>
        /// Retrieves the users personalize info.
        /// </summary>
        /// <returns>resultset of personalize info</returns>
        public abstract DataSet GetPersonalizeInfo();

        /// <summary>
        /// Retrieve profile info from database
        /// </summary>
        /// <returns>A dataset with profile information</returns>
        public abstract DataSet GetProfileInfo();

        /// <summary>
        /// Removes domain prefix from users that are previously prefixed with [domain]\[user] when moving from MCC to NT service mode
        /// </summary>
        public abstract void DeleteDomainPrefixFromTblAccessForUsers();

        /// <summary>
        /// Extract page numbers and names of *ALL* pages that are subscriped so we can mirror it
        /// </summary>
        /// <returns>A dataset with the subscription information</returns>
        public abstract DataSet GetSubscriptionInfo();
    }
}
