/*
 * Handles language data in the source database and the language switch in the target web.config. A
 * DataAccess for the source is created on first use and shared by all methods. Whether the site
 * has more than one language branch is cached after the first query.
 * SetShowGlobalizationUserInterface uses that answer to set an attribute on each site's
 * siteSettings element in the loaded target XML. SetlanguageIds runs the constraint script, reads
 * the current language ids and rewrites tblLanguageBranch's fkBranchLanguageID values pairwise in
 * one batch.
 */
namespace EPiServer.Migration
{
    using System.Data;
    using System.Data.Common;
    using System.Data.SqlClient;
    using System.Data.OracleClient;

    using System.Xml;
    using EPiServer;
    using System;
   public  class LanguageSetting
    {
        private XmlNamespaceManager _nsmgr = null;
        private DataAccess _access = null;
        /// <summary>
        /// Null means not yet queried; once set, the answer is kept for the life of this instance.
        /// </summary>
        private bool? _isMultiLanguage = null;

        public LanguageSetting()
        { 
        }

        private bool IsMultiLanguageSite()
        {
            if (_isMultiLanguage != null) return _isMultiLanguage.Value;

            if (_access == null)
                _access = DataAccess.CreateInstance(MigrationEngine.CurrentContext.ConfigurationHandler.SourceConfig);

            DataSet ds = _access.ReadLanguageBranchIDs();
            // More than one branch row counts as multi-language. For example, 1 row gives false
            // and 2 rows give true. A null DataSet also gives false.
            if (ds != null && ds.Tables[0].Rows.Count > 1)
            {
                _isMultiLanguage = true;
                return true;
            }
            _isMultiLanguage = false;
            return false;
        }
        
        /// <summary>
        /// Changes only the loaded XML of the target config; nothing here saves it. Nothing is
        /// changed for a single-language site.
        /// </summary>
        public void SetShowGlobalizationUserInterface()
        {
            if (IsMultiLanguageSite())
            {
                _nsmgr = new XmlNamespaceManager(MigrationEngine.ConfigurationHandler.TargetConfig.WebConfigXml.NameTable);
                // The epi prefix is bound to the EPiServer section namespace so the XPath below
                // can match elements in it. The prefix need not match the one used in the file.
                _nsmgr.AddNamespace("epi", "http://EPiServer.Configuration.EPiServerSection");
                // Each // step matches at any depth, so sites and site elements nested anywhere
                // under episerver are found.
                XmlNodeList siteList = MigrationEngine.ConfigurationHandler.TargetConfig.WebConfigXml.SelectNodes("//epi:episerver//epi:sites//epi:site", _nsmgr);
                for (int i = 0; i < siteList.Count; i++)
                {
                    SetSiteSettingAttribute(siteList[i], "uiShowGlobalizationUserInterface", "true");
                }
            }
        }

        /// <summary>
        /// Depends on _nsmgr having been set by SetShowGlobalizationUserInterface. A site without
        /// siteSettings is logged and skipped, and the remaining sites are still processed.
        /// </summary>
        private void SetSiteSettingAttribute(XmlNode node, string attributeName, string attributeValue)
        {
            XmlNode siteSetting = node.SelectSingleNode("epi:siteSettings", _nsmgr);
            if (siteSetting == null)
            {
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Error, "SiteSetting element is missing");
                return;
            }

            SetAttribute(siteSetting, attributeName, attributeValue);
        }

        private void SetAttribute(XmlNode node, string attributeName, string attributeValue)
        {
            if (node.Attributes[attributeName] == null)
            {
                // A new attribute is created in no namespace, as the configuration reads it. An
                // existing attribute is found by name only and just has its value overwritten.
                XmlAttribute newAttribute = node.OwnerDocument.CreateAttribute(attributeName);
                newAttribute.Value = attributeValue;
                node.Attributes.Append(newAttribute);
            }
            else
            {
                node.Attributes[attributeName].Value = attributeValue;
            }
        }
        public DataSet GetLanguageIds()
        {
            if (_access == null)
                _access = DataAccess.CreateInstance(MigrationEngine.CurrentContext.ConfigurationHandler.SourceConfig);
            return _access.ReadLanguageIDs();
        }

        

        /// <summary>
        /// The file path is built by plain concatenation, so SqlFilesLocation must end with a path
        /// separator.
        /// </summary>
        public void DropLanguageConstraint()
        {
            if (_access == null)
                _access = DataAccess.CreateInstance(MigrationEngine.CurrentContext.ConfigurationHandler.SourceConfig);

            _access.ExecuteSqlFile(new System.IO.StreamReader(MigrationEngine.CurrentContext.SqlFilesLocation + "DropLanguageConstraint.sql"));
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a quoted SQL literal: it's becomes
        /// it''s. Null gives an empty string.
        /// </summary>
        private static string EscapeSqlValue(object value)
        {
            return value == null ? string.Empty : value.ToString().Replace("'", "''");
        }

        /// <summary>
        /// Pairs rows by index: old row i is renamed to new row i. The new set therefore needs at
        /// least as many rows as the old set. The constraint script runs before the old ids are
        /// read and before the updates.
        /// </summary>
        public void SetlanguageIds(DataSet newLanguageIds)
        {
            DropLanguageConstraint();
            DataSet oldLanguageIds = GetLanguageIds();

            if (_access == null)
                _access = DataAccess.CreateInstance(MigrationEngine.CurrentContext.ConfigurationHandler.SourceConfig);

            // If either DataSet or its first table is missing, nothing is updated, though the
            // constraint script has already run.
            if (newLanguageIds != null && newLanguageIds.Tables[0] != null && oldLanguageIds != null && oldLanguageIds.Tables[0] != null)
            {
                string sqlCommand = "";
                if (MigrationEngine.CurrentContext.ConfigurationHandler.SourceConfig.IsOracle)
                {
                    for (int i = 0; i < oldLanguageIds.Tables[0].Rows.Count; i++)
                    {
                        // Oracle statements are joined with "; " and SQL Server statements with a
                        // space. Either way, all updates go to UpdateLanguageIds as one string in
                        // a single call.
                        sqlCommand = sqlCommand +
                                "UPDATE tblLanguageBranch " +
                                 "SET tblLanguageBranch.fkBranchLanguageID='" + EscapeSqlValue(newLanguageIds.Tables[0].Rows[i][0]) +
                                 "'   where tblLanguageBranch.fkBranchLanguageID='" + EscapeSqlValue(oldLanguageIds.Tables[0].Rows[i][0]) + "'; ";
                    }
                    _access.UpdateLanguageIds(sqlCommand);
                }
                else
                {
                    for (int i = 0; i < oldLanguageIds.Tables[0].Rows.Count; i++)
                    {
                        sqlCommand = sqlCommand +
                               "UPDATE [dbo].[tblLanguageBranch] " +
                               "SET [tblLanguageBranch].fkBranchLanguageID='" + EscapeSqlValue(newLanguageIds.Tables[0].Rows[i][0]) +
                               "'   where [tblLanguageBranch].fkBranchLanguageID='" + EscapeSqlValue(oldLanguageIds.Tables[0].Rows[i][0]) + "' ";
                    }
                    _access.UpdateLanguageIds(sqlCommand);
                }
            }
        }

    }
}
