/*
 * Runs link conversion over the site database as a background job that is driven by repeated
 * requests to this page, each answered with XML. Page_Load starts a worker thread on
 * StartConverting, stops it, or reports on it, and every request runs under one lock. The worker
 * rewrites link-bearing columns row by row with raw SQL, in a SQL Server and an Oracle variant,
 * turning links into permanent form through ConvertRobotLink and ConvertPropertyXhtml. It then
 * resaves dynamic properties and fixes soft links and URL segments. The thread and the requests
 * share progress only through an XML file, written by SaveProgress and read by LoadProgress under
 * _threadSyncronizer, so a stopped job resumes at the last saved phase.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Web.UI;
using System.Xml;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Enterprise.Mirroring;
using EPiServer.Web;
using System.Data;
using System.Web;
using System.Diagnostics;
using System.IO;
using EPiServer.SpecializedProperties;
using EPiServer.Globalization;
using System.Linq;

namespace EPiServer.Migration
{
    /// <summary>
    /// Every request gets back a small XML report, and all job state lives in static fields so that
    /// it outlives any single request.
    /// </summary>
    public class ConvertLinks : Page
    {
        /// <summary>
        /// Progress is saved on the first row of each table pass and then on every 100th row; see
        /// the rowCount checks in UpdateProperties and UpdateSoftLinks.
        /// </summary>
        private const int _flushNumber = 100;

        /// <summary>
        /// Guards the progress file and _failedProperties, which the worker thread and the request
        /// threads both touch.
        /// </summary>
        static object _threadSyncronizer = new object();
        /// <summary>
        /// Null when no job is known to run; Page_Load sets it on start and clears it on stop, or
        /// once the saved status is no longer inprogress.
        /// </summary>
        static Thread _workerThread;
        /// <summary>
        /// The worker's in-memory progress; only StartConverting and the methods it calls change
        /// it, and request threads see it only through the file.
        /// </summary>
        static Progress _currentProgress;
        /// <summary>
        /// Every request assigns this in Page_Load, so a request must come before StartConverting
        /// reads it.
        /// </summary>
        static string _progressFilePath;

        /// <summary>
        /// Serializes whole requests, so start, stop and report decisions never interleave.
        /// </summary>
        static object _requestLock = new object();
        static string _appRoot;
        /// <summary>
        /// Resolved once, through the current request's context, when the class is first used, so
        /// that first use must happen inside a request.
        /// </summary>
        static string _errorFilePath = System.Web.HttpContext.Current.Server.MapPath("~/MigrateLinksErrors.txt");
        /// <summary>
        /// Names of properties that failed since the last report; reading FailedProperties empties
        /// it, so each name is reported once.
        /// </summary>
        static List<string> _failedProperties = new List<string>();

        /// <summary>
        /// Snapshot of the job that goes to and comes back from the progress file; Serialize and
        /// Deserialize map its fields by hand.
        /// </summary>
        [Serializable]
        public class Progress
        {
            /// <summary>
            /// Used only as a counter: each converted row adds one entry, and the report shows the
            /// count, not the values. Example: three converted rows serialize as 1,1,1 and read
            /// back as a count of 3.
            /// </summary>
            public List<int> ConvertedProperties;
            /// <summary>
            /// Holds Initialized, inprogress, stopped or completed; Page_Load compares the last
            /// three literally.
            /// </summary>
            public string Status;
            public string Description;

            /// <summary>
            /// Set once the page and property tables are done, so a resumed run goes straight to
            /// dynamic properties, soft links and URL segments.
            /// </summary>
            public bool IsPagesDone;
            /// <summary>
            /// Maps a page type name to the property names switched to XhtmlString. The constructor
            /// leaves it null, and ConvertPageTypes treats non-null as already done. Deserialize
            /// always fills it, so a run resumed from the file skips page type conversion.
            /// </summary>
            public Dictionary<string, List<string>> ConvertedXhtmlProperties;
            /// <summary>
            /// Keyed by property name when ConvertPageTypes fails to save a definition; the list
            /// holds PageProperty entries for the report.
            /// </summary>
            public Dictionary<string, List<PageProperty>> FailedPropertyConversions; 
            
            public Progress(string status)
            {
                Status = status;
                Description = string.Empty;
                IsPagesDone = false;
                ConvertedProperties = new List<int>();
                FailedPropertyConversions = new Dictionary<string, List<PageProperty>>();
            }
        }

        /// <summary>
        /// Pairs a page id with a property name for the failure part of the report and of the
        /// progress file.
        /// </summary>
        [Serializable]
        public class PageProperty
        {
            public int PageId;
            public string PropertyName;
            public PageProperty(int pageId, string propertyName)
            {
                PageId = pageId;
                PropertyName = propertyName;
            }
        }

        /// <summary>
        /// Page definition ids chosen by the caller; the request that starts the job writes them
        /// just before the thread starts, and ConvertPageTypes reads them on the worker.
        /// </summary>
        static List<int> _propertiesToConvert = new List<int>();

        protected void Page_Load(object sender, EventArgs e)
        {
            lock (_requestLock)
            {
                // Recomputed on every request; the worker reads this static path, so it holds
                // whatever value the latest request set.
                _progressFilePath = System.Web.HttpContext.Current.Server.MapPath("~/convertingLinks.xml");
                Response.ContentType = "text/xml";

                StringBuilder sb = new StringBuilder();

                StringWriter sw = new StringWriter(sb);
                // The whole report is built in memory first and written out as bytes at the end.
                XmlTextWriter xmlWriter = new XmlTextWriter(sw);

                xmlWriter.WriteStartElement("report");
                // Branch order matters: stop wins over report, and report wins over start, so a
                // request carrying both stop and report only stops.
                if (System.Web.HttpContext.Current.Request["stop"] != null)
                {
                    // The job should be stopped
                    if (_workerThread != null)
                    {
                        // Abort raises ThreadAbortException in the worker; StartConverting's catch
                        // marks the progress stopped, and its finally puts the mirroring handler
                        // back.
                        _workerThread.Abort();
                    }
                    // Cleared even when no thread was known, so the next plain request starts a
                    // new job.
                    _workerThread = null;
                    xmlWriter.WriteElementString("status", "stopped");
                }
                else if (System.Web.HttpContext.Current.Request["report"] != null)
                {
                    // The report branch only reads the file and never touches _workerThread, so a
                    // report request neither starts nor releases the job.
                    Progress progress = LoadProgress();
                    xmlWriter.WriteElementString("status", progress.Status);
                    // The count comes from the file, so it lags the worker by up to 100 rows of
                    // the current pass.
                    xmlWriter.WriteElementString("ConvertedProperties", GetConvertedPropertyCount(progress).ToString());
                    xmlWriter.WriteElementString("description", HttpUtility.HtmlEncode(progress.Description));
                    // Reading FailedProperties empties the queued names, so each name appears in
                    // one response only.
                    xmlWriter.WriteElementString("failedProperties", FailedProperties);

                    // Results are listed only once the file says completed; unlike the branch for
                    // a running job below, this one keeps the progress file.
                    if (string.Equals(progress.Status, "completed"))
                    {
                        WritePropertyConversionResult(xmlWriter, progress);
                    }
                }
                else if (_workerThread == null)
                {
                    // Example: props=12,abc,15 gives ids 12 and 15; a missing props gives an empty
                    // list, and ConvertPageTypes then converts no definitions.
                    _propertiesToConvert = GetPropertiesToConvert(Page.Request["props"]);

                    // Job not running
                    _workerThread = new Thread(StartConverting);
                    // The thread sets the status to inprogress itself, so this response says
                    // starting without reading the file.
                    _workerThread.Start();
                    xmlWriter.WriteElementString("status", "starting");
                    xmlWriter.WriteElementString("ConvertedProperties", "0");
                }
                else
                {
                    // Job already started
                    Progress progress = LoadProgress();
                    xmlWriter.WriteElementString("status", progress.Status);
                    xmlWriter.WriteElementString("ConvertedProperties", GetConvertedPropertyCount(progress).ToString());
                    xmlWriter.WriteElementString("description", HttpUtility.HtmlEncode(progress.Description));
                    xmlWriter.WriteElementString("failedProperties", FailedProperties);

                    // On completion the results are written and the progress file is deleted, so
                    // the next run starts from Initialized with fresh counters.
                    if (string.Equals(progress.Status, "completed"))
                    {
                        WritePropertyConversionResult(xmlWriter, progress);
                        // delete the xml file
                        var progressFile = new FileInfo(_progressFilePath);
                        progressFile.Delete();
                    }

                    // Any status other than inprogress, including stopped after an exception,
                    // frees the thread slot; a later request can then start again and resumes from
                    // the file if it still exists.
                    if (!string.Equals(progress.Status, "inprogress"))
                    {
                        // Job finished or aborted
                        _workerThread = null;
                    }
                }
                xmlWriter.WriteEndElement();

                // No XML declaration was written, so the body is just the UTF-8 bytes of the
                // report element.
                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
                Response.OutputStream.Write(buffer, 0, buffer.Length);
                Response.OutputStream.Flush();
                Response.StatusCode = 200;
            }
        }
        /// <summary>
        /// Soft link rows whose URL is not an http, mailto, fragment, file or empty link are the
        /// candidates for rewriting. Each Sql and Oracle pair below differs in NOLOCK hints, N
        /// prefixes and Oracle's extra append forms.
        /// </summary>
        private static string SqlReadSoftLink = "SELECT pkID, LinkURL FROM tblPageSoftlink WITH (NOLOCK) WHERE LinkURL NOT LIKE 'http://%' AND LinkURL NOT LIKE 'mailto%' AND LinkURL NOT LIKE '#%' AND LinkURL NOT LIKE 'file://%' AND LinkURL NOT LIKE ''";
        /// <summary>
        /// Placeholders: {0} is the new URL with its quotes already doubled, {1} the row id.
        /// </summary>
        private static string SqlUpdateSoftLink = "UPDATE tblPageSoftlink SET LinkURL = N'{0}' WHERE pkID = {1}";

        /// <summary>
        /// Reads published properties of the four link-carrying types. The id columns come first,
        /// then String and LongString; UpdateProperties counts the numeric columns to find the two
        /// text columns.
        /// </summary>
        private static string SqlReadProperties = "SELECT fkPageDefinitionID, fkPageID, fkLanguageBranchID, tblProperty.String, tblProperty.LongString FROM tblPageDefinitionType WITH (NOLOCK) INNER JOIN tblPageDefinition WITH (NOLOCK) ON tblPageDefinitionType.pkID = tblPageDefinition.fkPageDefinitionTypeID INNER JOIN tblProperty WITH (NOLOCK) ON tblPageDefinition.pkID = tblProperty.fkPageDefinitionID WHERE tblPageDefinitionType.Name IN('XhtmlString','DocumentUrl','Url','ImageUrl')";
        /// <summary>
        /// Placeholders: {0} to {2} are the three ids in read order, {3} is the column name taken
        /// from the reader, and {4} is the escaped value.
        /// </summary>
        private static string SqlUpdateProperties = "UPDATE tblProperty SET {3} = N'{4}' WHERE  fkPageDefinitionID = {0} and fkPageID = {1} and fkLanguageBranchID = {2}";
        /// <summary>
        /// Same column layout as the published read, but with two ids for work versions.
        /// </summary>
        private static string SqlReadWorkProperties = "SELECT fkWorkPageID, fkPageDefinitionID, tblWorkProperty.String, tblWorkProperty.LongString FROM tblWorkProperty WITH (NOLOCK) INNER JOIN tblPageDefinition WITH (NOLOCK) ON tblPageDefinition.pkID = tblWorkProperty.fkPageDefinitionID INNER JOIN tblPageDefinitionType WITH (NOLOCK) ON tblPageDefinitionType.pkID = tblPageDefinition.fkPageDefinitionTypeID WHERE tblPageDefinitionType.Name IN('XhtmlString','DocumentUrl','Url','ImageUrl')";
        private static string SqlUpdateWorkProperties = "UPDATE tblWorkProperty SET {2} = N'{3}' WHERE fkWorkPageID = {0} and fkPageDefinitionID = {1}";
        /// <summary>
        /// Selects LinkURL as the third column and a NULL as the fourth, so the shape matches the
        /// property reads and LinkURL fills the String slot.
        /// </summary>
        private static string SqlReadPageLanguageLinkURL = "SELECT fkPageID, fkLanguageBranchID, LinkURL, NULL as LongString FROM tblPageLanguage WITH (NOLOCK)";
        private static string SqlUpdatePageLanguageLinkURL = "UPDATE tblPageLanguage SET {2} = N'{3}' WHERE fkPageID = {0} and fkLanguageBranchID = {1}";
        private static string SqlReadWorkPage = "SELECT pkID, LinkURL, NULL as LongString FROM tblWorkPage WITH (NOLOCK)";
        private static string SqlUpdateWorkPage = "UPDATE tblWorkPage SET {1} = N'{2}' WHERE pkID = {0}";

        /// <summary>
        /// Rows with no URL segment; PublishedVersion, when not null, names the work page that gets
        /// the same segment.
        /// </summary>
        private static string SqlReadUrlSegment = "SELECT fkPageID, fkLanguageBranchID, PublishedVersion FROM tblPageLanguage WITH (NOLOCK) WHERE URLSegment IS NULL";
        private static string SqlUpdateUrlSegment = "UPDATE tblPageLanguage SET URLSegment = N'{0}' WHERE fkPageID = {1} and fkLanguageBranchID = {2}";
        private static string SqlUpdateWorkUrlSegment = "UPDATE tblWorkPage SET URLSegment = N'{0}' WHERE pkID = {1}";

        private static string OracleReadSoftLink = "SELECT pkID, LinkURL FROM tblPageSoftlink WHERE LinkURL NOT LIKE 'http://%' AND LinkURL NOT LIKE 'mailto%' AND LinkURL NOT LIKE '#%' AND LinkURL NOT LIKE 'file://%' AND LinkURL NOT LIKE ''";
        private static string OracleUpdateSoftLink = "UPDATE tblPageSoftlink SET LinkURL = '{0}' WHERE pkID = {1}";

        private static string OracleReadProperties = "SELECT fkPageDefinitionID, fkPageID, fkLanguageBranchID, tblProperty.String, tblProperty.LongString FROM tblPageDefinitionType INNER JOIN tblPageDefinition ON tblPageDefinitionType.pkID = tblPageDefinition.fkPageDefinitionTypeID INNER JOIN tblProperty ON tblPageDefinition.pkID = tblProperty.fkPageDefinitionID WHERE tblPageDefinitionType.Name IN('XhtmlString','DocumentUrl','Url','ImageUrl')";
        private static string OracleUpdateProperties = "UPDATE tblProperty SET {3} = '{4}' WHERE  fkPageDefinitionID = {0} and fkPageID = {1} and fkLanguageBranchID = {2}";
        /// <summary>
        /// Append form for the second and later chunks of a long value: {3}||'{4}' adds onto what
        /// the earlier chunks wrote.
        /// </summary>
        private static string OracleUpdatePropertiesLong = "UPDATE tblProperty SET {3} = {3}||'{4}' WHERE  fkPageDefinitionID = {0} and fkPageID = {1} and fkLanguageBranchID = {2}";

        private static string OracleReadWorkProperties = "SELECT fkWorkPageID,    fkPageDefinitionID,    tblWorkProperty.String,    tblWorkProperty.LongString        FROM tblWorkProperty, tblPageDefinition, tblPageDefinitionType WHERE tblPageDefinition.pkID = tblWorkProperty.fkPageDefinitionID AND tblPageDefinitionType.pkID = tblPageDefinition.fkPageDefinitionTypeID AND UPPER(tblPageDefinitionType.Name) IN ('XHTMLSTRING', 'DOCUMENTURL', 'URL', 'IMAGEURL')";
        /// <summary>
        /// Work-table counterpart of the append form, with the column at {2} and the chunk at {3}.
        /// </summary>
        private static string OracleUpdateWorkPropertiesLong = "UPDATE tblWorkProperty SET {2} = {2}||'{3}' WHERE fkWorkPageID = {0} and fkPageDefinitionID = {1}";
        private static string OracleUpdateWorkProperties = "UPDATE tblWorkProperty SET {2} = '{3}' WHERE fkWorkPageID = {0} and fkPageDefinitionID = {1}";

        /// <summary>
        /// Oracle form of the language LinkURL read; the NULL column's alias has no AS, and the
        /// statement is split across two joined literals.
        /// </summary>
        private static string OracleReadPageLanguageLinkURL = "SELECT fkPageID, fkLanguageBranchID, LinkURL, NULL LongString\r\n"
                                                            + "                                                                FROM tblPageLanguage";
        private static string OracleUpdatePageLanguageLinkURL = "UPDATE tblPageLanguage SET {2} = '{3}' WHERE fkPageID = {0} and fkLanguageBranchID = {1}";
        private static string OracleReadWorkPage = "SELECT pkID, LinkURL, NULL as LongString FROM tblWorkPage";
        private static string OracleUpdateWorkPage = "UPDATE tblWorkPage SET {1} = '{2}' WHERE pkID = {0}";

        private static string OracleReadUrlSegment = "SELECT fkPageID, fkLanguageBranchID, PublishedVersion FROM tblPageLanguage WHERE URLSegment IS NULL";
        private static string OracleUpdateUrlSegment = "UPDATE tblPageLanguage SET URLSegment = '{0}' WHERE fkPageID = {1} and fkLanguageBranchID = {2}";
        private static string OracleUpdateWorkUrlSegment = "UPDATE tblWorkPage SET URLSegment = '{0}' WHERE pkID = {1}";

        /// <summary>
        /// Worker thread entry point. It resumes from the saved progress, then marks it inprogress
        /// and saves at once so that reports see the change.
        /// </summary>
        public static void StartConverting()
        {
            _currentProgress = LoadProgress();
            _currentProgress.Status = "inprogress";
            _currentProgress.Description = string.Empty;
            SaveProgress(_currentProgress);

            try
            {
                // The mirroring handler is removed for the whole run and restored in finally, so
                // saves made here raise no mirroring events, even when the run fails.
                PageDB.BeforeSavingProperty -= MirroringManager.PropertyEvent;

                // Page type conversion comes first so that LongString definitions are already
                // XhtmlString when the reads filter by type name. Then come work properties,
                // published properties, language LinkURL and work page LinkURL.
                if (!_currentProgress.IsPagesDone)
                {
                    ConvertPageTypes();
                    UpdateProperties(
                        SqlReadWorkProperties,
                        SqlUpdateWorkProperties,
                        OracleReadWorkProperties,
                        OracleUpdateWorkProperties,
                        OracleUpdateWorkPropertiesLong);
                    UpdateProperties(SqlReadProperties,
                        SqlUpdateProperties,
                        OracleReadProperties,
                        OracleUpdateProperties,
                        OracleUpdatePropertiesLong);
                    // These reads return NULL in the LongString slot, so a non-empty LinkURL is
                    // written in one statement; null means no append form is given.
                    UpdateProperties(SqlReadPageLanguageLinkURL,
                        SqlUpdatePageLanguageLinkURL,
                        OracleReadPageLanguageLinkURL,
                        OracleUpdatePageLanguageLinkURL,
                        null);
                    UpdateProperties(SqlReadWorkPage,
                        SqlUpdateWorkPage,
                        OracleReadWorkPage,
                        OracleUpdateWorkPage,
                        null);
                    // IsPagesDone is saved right after this, so a later run skips the whole block.
                    UpdateSystemPageTypes();
                    _currentProgress.Description = ("softlink:Finished converting pages, starting updating soft links.");
                    _currentProgress.IsPagesDone = true;
                    SaveProgress(_currentProgress);
                }

                // These three passes have no progress flags and run again on every resumed run.
                UpdateDynamicProperties();

                UpdateSoftLinks();

                UpdateUrlSegments();
            }
            catch (Exception e)
            {
                // Any exception that escapes a pass ends the run: it is logged, its message and
                // stack go into the description, and the status becomes stopped, which lets
                // Page_Load free the thread slot.
                AddFailure(string.Empty, e);
                _currentProgress.Description = (e.Message + "\r\n" + e.StackTrace);
                _currentProgress.Status = "stopped";
                SaveProgress(_currentProgress);
                return;
            }
            finally
            {
                PageDB.BeforeSavingProperty += MirroringManager.PropertyEvent;
            }

            // Reached only when every pass returned normally.
            _currentProgress.Status = "completed";
            SaveProgress(_currentProgress);
        }


        /// <summary>
        /// Rewrites a URL whose file name carries ____ and an id before the extension into the
        /// plain file name with an id query value. Example: /Templates/Page____42.aspx has the
        /// marker at 15 and the dot at 21, giving /Templates/Page.aspx with id=42. Null, empty, or
        /// no marker or dot after it: returned unchanged.
        /// </summary>
        private static string ConvertRobotLink(string url)
        {
            try
            {
                if (string.IsNullOrEmpty(url))
                {
                    return url;
                }

                int robotIndicatorPosition = url.IndexOf("____");
                if (robotIndicatorPosition < 0)
                {
                    return url;
                }
                int robotDotPosition = url.IndexOf('.', robotIndicatorPosition);
                if (robotDotPosition < 0)
                {
                    return url;
                }
                // A ? after the dot marks where the path ends. If there is none there, a ? earlier
                // in the URL (past its first character) means the marker lies in the query, and
                // the URL is left alone.
                int questionMarkPosition = url.IndexOf('?', robotDotPosition);
                if (questionMarkPosition < 0)
                {
                    var index = url.IndexOf('?');
                    if (index > 0)
                    {
                        return url;
                    }
                }

                UrlBuilder orgUrl = new UrlBuilder(url);
                StringBuilder newUrlString = new StringBuilder(url.Length);
                newUrlString.Append(url.Substring(0, robotIndicatorPosition));
                // Keeps everything before the marker, then the text from the dot up to the query
                // or the end, which drops the marker and the id digits.
                newUrlString.Append(url.Substring(robotDotPosition, (questionMarkPosition < 0 ? url.Length : questionMarkPosition) - robotDotPosition));
                UrlBuilder newUrl = new UrlBuilder(newUrlString.ToString());
                // An id already in the query wins over the one in the path; otherwise the four
                // marker characters are skipped and the text up to the dot is taken.
                string id = orgUrl.QueryCollection["id"];
                if (string.IsNullOrEmpty(id))
                {
                    id = url.Substring(robotIndicatorPosition + 4, robotDotPosition - robotIndicatorPosition - 4);
                }
                newUrl.QueryCollection.Add("id", id);

                // Other query keys are copied after id is added; an id key in any letter case is
                // skipped so that it is not added twice.
                foreach (string key in orgUrl.QueryCollection.AllKeys)
                {
                    if (!string.Equals("id", key, StringComparison.OrdinalIgnoreCase))
                    {
                        newUrl.QueryCollection.Add(key, orgUrl.QueryCollection[key]);
                    }
                }
                return newUrl.ToString();
            }
            catch (Exception e)
            {
                // Any failure becomes an ArgumentException that names the URL; callers catch it
                // per row, so one bad link fails only its own row.
                throw new ArgumentException(String.Format("Failed to convert {0} from robotlink", url), e);
            }
        }


        /// <summary>
        /// Runs one table pass. It streams rows on one connection and sends updates on a second, so
        /// the open reader is not disturbed. For each row the non-empty text column is converted,
        /// its quotes doubled, and the value written back to the column it came from.
        /// </summary>
        private static void UpdateProperties(string SqlRead, string SqlUpdate, string OracleRead, string OracleUpdate, string OracleUpdateLong)
        {
            PropertyXhtmlString convertor = new PropertyXhtmlString();
            IDbConnection conReader = DataAccessBase.DatabaseFactory.CreateConnection();
            IDbConnection conWriter = DataAccessBase.DatabaseFactory.CreateConnection();

            try
            {
                IDbCommand cmdRead = conReader.CreateCommand();
                cmdRead.CommandTimeout = 600; //10 min, should be enough!
                cmdRead.CommandText = DataAccessBase.IsOracle ? OracleRead : SqlRead;

                IDbCommand cmdUpdate = conWriter.CreateCommand();
                cmdUpdate.CommandTimeout = 600; //10 min, should be enough!
                string updateCommand = DataAccessBase.IsOracle ? OracleUpdate : SqlUpdate;

                IDataReader reader = cmdRead.ExecuteReader();
                int rowCount = 0;
                while (reader.Read())
                {
                    try
                    {
                        List<string> updateParamers = new List<string>();
                        // Collects every int or decimal column value as text, in order, and reads
                        // both types back with GetInt32. NULLs are DBNull and are skipped.
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            if (reader.GetValue(i).GetType() == typeof(int) || reader.GetValue(i).GetType() == typeof(decimal))
                            {
                                updateParamers.Add(reader.GetInt32(i).ToString());
                                continue;
                            }
                        }
                        // The text columns follow right after the numeric ones: with three ids,
                        // String is column 3 and LongString column 4.
                        string xhtmlString = !reader.IsDBNull(updateParamers.Count) ? reader.GetString(updateParamers.Count) : null;
                        string longString = !reader.IsDBNull(updateParamers.Count + 1) ? reader.GetString(updateParamers.Count + 1) : null;

                        // A non-empty String is treated as a single URL. Otherwise
                        // ReplaceHtmlLinks finds the links inside LongString and calls
                        // ConvertPropertyXhtml for each one. Quotes are doubled for the SQL
                        // literal.
                        if (!string.IsNullOrEmpty(xhtmlString))
                        {
                            xhtmlString = ConvertPropertyXhtml(xhtmlString).Replace("'", "''");
                        }
                        else
                        {
                            longString = convertor.ReplaceHtmlLinks(longString, ConvertPropertyXhtml).Replace("'", "''");
                        }

                        string updateSting;
                        if (DataAccessBase.IsOracle)
                        {
                            // Reset on every row, since a chunked row below switches it to the
                            // append form.
                            updateCommand = OracleUpdate;
                            // Chunking applies only when LongString is longer than 4000
                            // characters. The column name is added first, so the chunk value takes
                            // the last placeholder.
                            if(!string.IsNullOrEmpty(longString) && longString.Length > 4000)
                            {
                                //first add property name to use in update statement
                                updateParamers.Add(!string.IsNullOrEmpty(xhtmlString) ? reader.GetName(updateParamers.Count) : reader.GetName(updateParamers.Count + 1));

                                int j = 0;
                                // Example: 9500 characters are written as 4000, 4000 and 1500; the
                                // first chunk replaces the column and the other two append. j
                                // advances by each chunk's real length, so a chunk cut to 3999
                                // characters moves the rest forward by one.
                                for (int k = 1; j < longString.Length; k++)
                                {
                                    if (longString.Length - j > 4000)
                                    {
                                        updateSting = longString.Substring(j, 4000);
                                        //an escaped quote pair is not split: an odd run of quotes at the end gives its last quote to the next cycle
                                        if ((updateSting.Length - updateSting.TrimEnd('\'').Length) % 2 == 1)
                                            updateSting = updateSting.Substring(0, 3999);
                                    }
                                    else
                                    {
                                        updateSting = longString.Substring(j, longString.Length - j);
                                    }

                                    //replace Oracle update statement with {3} = {3}||'{4}' when it is more than 1 cycle
                                    if(k != 1)
                                        updateCommand = OracleUpdateLong;

                                    // The value goes after the ids and the column name and is
                                    // removed again once its statement has run.
                                    updateParamers.Add(!string.IsNullOrEmpty(xhtmlString)? xhtmlString : updateSting);

                                    cmdUpdate.CommandText = string.Format(updateCommand, updateParamers.ToArray());

                                    cmdUpdate.ExecuteNonQuery();

                                    //remove the last element when it is executed
                                    updateParamers.Remove(updateSting);

                                    j = j + updateSting.Length;
                                }
                            }
                            else
                            {
                                //first add property name to use in update statement
                                updateParamers.Add(!string.IsNullOrEmpty(xhtmlString) ? reader.GetName(updateParamers.Count) : reader.GetName(updateParamers.Count + 1));
                                // Single statement: the column name and then the full value fill
                                // the last two placeholders.
                                updateParamers.Add(!string.IsNullOrEmpty(xhtmlString) ? xhtmlString : longString);

                                cmdUpdate.CommandText = string.Format(updateCommand, updateParamers.ToArray());

                                //execute the update command
                                cmdUpdate.ExecuteNonQuery();
                            }
                        }
                        else
                        {
                            //first add property name to use in update statement
                            updateParamers.Add(!string.IsNullOrEmpty(xhtmlString) ? reader.GetName(updateParamers.Count) : reader.GetName(updateParamers.Count + 1));
                            updateParamers.Add(!string.IsNullOrEmpty(xhtmlString) ? xhtmlString : longString);

                            cmdUpdate.CommandText = string.Format(updateCommand, updateParamers.ToArray());

                            //execute the update command
                            cmdUpdate.ExecuteNonQuery();
                        }

                        // Counted only after a successful write; a failing row is logged and the
                        // pass moves on to the next row.
                        _currentProgress.ConvertedProperties.Add(1);
                    }
                    catch (Exception e)
                    {
                        AddFailure("Failed to convert property, reason:", e);
                    }
                    // Because of the post-increment, saves happen on the 1st, 101st, 201st row and
                    // so on.
                    if (rowCount++ % _flushNumber == 0)
                    {
                        SaveProgress(_currentProgress);
                    }
                }
            }
            finally
            {
                // Both connections are closed even when the read itself fails; a failure outside
                // the per-row try still reaches StartConverting.
                if (conReader.State != ConnectionState.Closed)
                    conReader.Close();

                if (conWriter.State != ConnectionState.Closed)
                    conWriter.Close();
            }

            LazyIndexer.UnInitialize();
        }


        /// <summary>
        /// Converts one URL: first ConvertRobotLink, then a permanent-link lookup of the URL as
        /// given, then, in a virtual directory, a second lookup with the path rebuilt under the
        /// application root. If no lookup matches, the URL from the first step is returned.
        /// </summary>
        private static string ConvertPropertyXhtml(string url)
        {
            url = ConvertRobotLink(url);

            // From PermanentLinkMapStore. TryToPermanent works with non-app relative urls only.
            string permanentUrl;
            if (PermanentLinkMapStore.TryToPermanent(url, out permanentUrl))
            {
                return permanentUrl;
            }

            // A length above one means the application is not at /. Example: root /site and path
            // ~/Templates/Page.aspx become Templates/Page.aspx and then /site/Templates/Page.aspx.
            if (AppRoot.Length > 1)
            {
                try
                {
                    UrlBuilder urlBuilder = new UrlBuilder(url);
                    // Only URLs without a scheme and host are rebuilt.
                    if (!urlBuilder.HasAuthorityPart)
                    {
                        string appRelativePath = urlBuilder.Path;
                        // An empty path throws here, and the catch below turns that into returning
                        // the URL unchanged.
                        if (appRelativePath[0] == '~')
                        {
                            appRelativePath = appRelativePath.Substring(1);
                        }
                        if (appRelativePath[0] == '/')
                        {
                            appRelativePath = appRelativePath.Substring(1);
                        }
                        if (PermanentLinkMapStore.TryToPermanent(VirtualPathUtility.Combine(VirtualPathUtility.AppendTrailingSlash(AppRoot), appRelativePath), out permanentUrl))
                        {
                            return permanentUrl;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            return url;
        }
        /// <summary>
        /// Filled on first read and reused after that.
        /// </summary>
        static string AppRoot
        {
            get
            {
                if (_appRoot == null)
                {
                    _appRoot = System.Web.Hosting.HostingEnvironment.ApplicationVirtualPath;
                }
                return _appRoot;
            }
        }


        /// <summary>
        /// Rewrites each candidate soft link to its permanent form. A row is updated only when a
        /// mapping exists and its URL differs, ignoring case, from the converted one.
        /// </summary>
        private static void UpdateSoftLinks()
        {
            IDbConnection conReader = DataAccessBase.DatabaseFactory.CreateConnection();
            IDbConnection conWriter = DataAccessBase.DatabaseFactory.CreateConnection();

            try
            {
                IDbCommand cmdRead = conReader.CreateCommand();
                cmdRead.CommandTimeout = 600; //10 min, should be enough!
                cmdRead.CommandText = DataAccessBase.IsOracle ? OracleReadSoftLink : SqlReadSoftLink;

                IDbCommand cmdUpdate = conWriter.CreateCommand();
                cmdUpdate.CommandTimeout = 600; //10 min, should be enough!
                string updateCommand = DataAccessBase.IsOracle ? OracleUpdateSoftLink : SqlUpdateSoftLink;

                IDataReader reader = cmdRead.ExecuteReader();
                int rowCount = 0;
                while (reader.Read())
                {
                    string url = string.Empty;
                    try
                    {
                        // url is set before the lookup, so a failure message names the converted
                        // link; if ConvertRobotLink itself throws, the message shows an empty URL.
                        url = ConvertRobotLink(reader.GetString(1));
                        var permanentMap = PermanentLinkMapStore.Find(new UrlBuilder(url));
                        if (permanentMap != null && permanentMap.PermanentLinkUrl != null && !string.Equals(url, permanentMap.PermanentLinkUrl.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            // Quotes in the permanent URL are doubled; the row id comes from
                            // column 0.
                            cmdUpdate.CommandText = string.Format(updateCommand, permanentMap.PermanentLinkUrl.ToString().Replace("'", "''"), reader.GetInt32(0).ToString());
                            cmdUpdate.ExecuteNonQuery();
                        }
                    }
                    catch (Exception e)
                    {
                        AddFailure(String.Format("Failed to convert softlink {0}", url), e);
                    }
                    // rowCount has already been incremented when the text is built, so the saves
                    // report 1, 101, 201 soft links processed.
                    if (rowCount++ % _flushNumber == 0)
                    {
                        _currentProgress.Description = (string.Format("softlink:Processed {0} softlinks", rowCount.ToString()));
                        SaveProgress(_currentProgress);
                    }
                }
            }
            finally
            {
                if (conReader.State != ConnectionState.Closed)
                    conReader.Close();

                if (conWriter.State != ConnectionState.Closed)
                    conWriter.Close();
            }

            LazyIndexer.UnInitialize();
        }

        /// <summary>
        /// Gives each page language that lacks a URL segment a unique one and copies it to the
        /// published work version when one is recorded. This pass saves no progress.
        /// </summary>
        private static void UpdateUrlSegments()
        {
            IDbConnection conReader = DataAccessBase.DatabaseFactory.CreateConnection();
            IDbConnection conWriter = DataAccessBase.DatabaseFactory.CreateConnection();

            try
            {
                IDbCommand cmdRead = conReader.CreateCommand();
                cmdRead.CommandTimeout = 600; //10 min, should be enough!
                cmdRead.CommandText = DataAccessBase.IsOracle ? OracleReadUrlSegment : SqlReadUrlSegment;

                IDbCommand cmdUpdate = conWriter.CreateCommand();
                cmdUpdate.CommandTimeout = 600; //10 min, should be enough!
                string updateCommand = DataAccessBase.IsOracle ? OracleUpdateUrlSegment : SqlUpdateUrlSegment;

                IDataReader reader = cmdRead.ExecuteReader();
                while (reader.Read())
                {
                    try
                    {
                        // The branch is loaded from the row's language id so that the page is
                        // fetched in that language.
                        LanguageBranch languageBranch = LanguageBranch.Load(reader.GetInt32(1));
                        PageData page = DataFactory.Instance.GetPage(new PageReference(reader.GetInt32(0)), new LanguageSelector(languageBranch.LanguageID));
                        string name = UrlSegment.GetUniqueURLSegment(page);
                        // Quotes are doubled for the literal; a null name stays null, and
                        // string.Format renders it as empty text.
                        string escapedName = name == null ? null : name.Replace("'", "''");
                        cmdUpdate.CommandText = string.Format(updateCommand, escapedName, page.PageLink.ID.ToString(), languageBranch.ID.ToString());
                        cmdUpdate.ExecuteNonQuery();

                        // Column 2 is PublishedVersion; when present, it is the work page id that
                        // gets the same segment.
                        if (!reader.IsDBNull(2))
                        {
                            string workUpdateCommand = DataAccessBase.IsOracle ? OracleUpdateWorkUrlSegment : SqlUpdateWorkUrlSegment;
                            cmdUpdate.CommandText = string.Format(workUpdateCommand, escapedName, reader.GetInt32(2).ToString());
                            cmdUpdate.ExecuteNonQuery();
                        }
                    }
                    catch (Exception e)
                    {
                        // The ids are read again from the current row for the message, and the
                        // loop goes on to the next row.
                        AddFailure(String.Format("Failed to update URLSegment for page {0} on language {1}", reader.GetInt32(0).ToString(), reader.GetInt32(1).ToString()), e);
                        continue;
                    }
                }
            }
            finally
            {
                if (conReader.State != ConnectionState.Closed)
                    conReader.Close();

                if (conWriter.State != ConnectionState.Closed)
                    conWriter.Close();
            }
        }


        /// <summary>
        /// Collects dynamic properties whose value is XhtmlString or Url, groups them by page, and
        /// saves each page's group once with SaveCollection.
        /// </summary>
        private static void UpdateDynamicProperties()
        {
            Dictionary<PageReference, DynamicPropertyCollection> dynamicCollections = new Dictionary<PageReference, DynamicPropertyCollection>();

            DynamicPropertyCollection collection = DynamicProperty.ListTree();
            foreach (DynamicProperty dynamicProperty in collection)
            {
                if((dynamicProperty.PropertyValue is PropertyXhtmlString) || (dynamicProperty.PropertyValue is PropertyUrl))
                {
                    try
                    {
                        // Assigns the raw value back to itself and flags the value as modified
                        // before the group is saved.
                        dynamicProperty.RawPropertyValue = dynamicProperty.RawPropertyValue;
                        dynamicProperty.PropertyValue.IsModified = true;
                    }
                    catch (Exception e)
                    {
                        AddPropertyFailure(dynamicProperty.PropertyValue.Name, "Failed to set dynamic property " + dynamicProperty.PropertyValue.Name + " for page:{0}", e);
                    }
                    // The property joins its page's group even when the step above failed.
                    DynamicPropertyCollection pageProperties;
                    if (!dynamicCollections.TryGetValue(dynamicProperty.PageLink, out pageProperties))
                    {
                        pageProperties = new DynamicPropertyCollection();
                        dynamicCollections[dynamicProperty.PageLink] = pageProperties;
                    }
                    pageProperties.Add(dynamicProperty);
                }
            }

            foreach (KeyValuePair<PageReference, DynamicPropertyCollection> page in dynamicCollections)
            {
                try
                {
                    // Each page is saved once with all its gathered properties; a failure skips
                    // only that page.
                    DynamicProperty.SaveCollection(page.Key, page.Value);
                }
                catch (Exception e)
                {
                    AddFailure(String.Format("Failed to convert dynamic properties for page:{0}", page.Key.ID.ToString()), e);
                    continue;
                }
            }
        }

        /// <summary>
        /// Example: 12%2C15 decodes to 12,15 and gives 12 and 15. Blank entries and non-numbers are
        /// dropped, and empty input gives an empty list.
        /// </summary>
        private List<int> GetPropertiesToConvert(string requestData)
        {
            List<int> arguments = new List<int>();
            if (string.IsNullOrEmpty(requestData))
            {
                return arguments;
            }
            string[] data = HttpUtility.UrlDecode(requestData).Split(',');
            foreach (string argument in data)
            {
                int id;
                if (Int32.TryParse(argument, out id))
                {
                    arguments.Add(id);
                }
            }
            return arguments;
        }

        /// <summary>
        /// Switches the chosen LongString definitions to XhtmlString and records each success under
        /// its page type name. Does nothing once any result has been recorded.
        /// </summary>
        private static void ConvertPageTypes()
        {

            if (_currentProgress.ConvertedXhtmlProperties != null)
            {
                return;
            }
            new PageDefinitionDB().QueryTimeout = 600; // 10 min, should be enough!
            _currentProgress.ConvertedXhtmlProperties = new Dictionary<string, List<string>>();
            PageDefinitionType longString = null;
            PageDefinitionType xhtmlString = null;
            // Finds the two definition types by exact name.
            foreach (PageDefinitionType pageDefinitionType in PageDefinitionType.List())
            {
                if (string.Equals("LongString", pageDefinitionType.Name))
                {
                    longString = pageDefinitionType;
                    continue;
                }
                if (string.Equals("XhtmlString", pageDefinitionType.Name))
                {
                    xhtmlString = pageDefinitionType;
                }
            }
            List<PageDefinition> longStringDefinitions = new List<PageDefinition>();
            foreach (var definitionId in _propertiesToConvert)
            {
                PageDefinition pDef = PageDefinition.Load(definitionId);
                // Ids whose definition is not of the LongString type are ignored.
                if(pDef.Type.ID == longString.ID) longStringDefinitions.Add(pDef);
            }

            foreach (PageDefinition pageDefinition in longStringDefinitions)
            {

                // Loaded before the save so that the result can be keyed by page type name.
                PageType pageType = PageType.Load(pageDefinition.PageTypeID);

                try
                {
                    pageDefinition.Type = xhtmlString;
                    pageDefinition.Save();
                }
                catch (Exception ex)
                {
                    AddPropertyFailure(pageDefinition.Name, "Failed to convert property {0} to XhtmlString", ex);
                    // A failed definition gets an empty entry, which puts its name in the failures
                    // part of the progress file.
                    _currentProgress.FailedPropertyConversions[pageDefinition.Name] = new List<PageProperty>();
                    continue;
                }

                List<string> pageProperties;
                // Properties on one page type share a list: Title and Body on Article give Article
                // mapped to both names.
                if (!_currentProgress.ConvertedXhtmlProperties.TryGetValue(pageType.Name, out pageProperties))
                {
                    pageProperties = new List<string>();
                }
                pageProperties.Add(pageDefinition.Name);
                _currentProgress.ConvertedXhtmlProperties[pageType.Name] = pageProperties;
            }
        }

        /// <summary>
        /// Points the page types of the root page and the wastebasket at edit UI files resolved
        /// from settings, and saves each type.
        /// </summary>
        private static void UpdateSystemPageTypes()
        {
            string webEditUIRelativeWebPath = UriSupport.ResolveUrlFromUIBySettings("edit/WastebasketPage.aspx");
            string workSpaceUIRelativeWebPath = UriSupport.ResolveUrlFromUIBySettings("edit/workspace.aspx");
            // Both pages are read in the master language to find their page type ids.
            PageType workSpacePageType = PageType.Load(DataFactory.Instance.GetPage(PageReference.RootPage, LanguageSelector.MasterLanguage()).PageTypeID);
            workSpacePageType.FileName = workSpaceUIRelativeWebPath;
            workSpacePageType.Save();
            PageType wasteBasketPageType = PageType.Load(DataFactory.Instance.GetPage(PageReference.WasteBasket, LanguageSelector.MasterLanguage()).PageTypeID);
            wasteBasketPageType.FileName = webEditUIRelativeWebPath;
            wasteBasketPageType.Save();
        }


        private int GetConvertedPropertyCount(Progress progress)
        {
            return progress.ConvertedProperties.Count;
        }

        /// <summary>
        /// Writes an XML report of the conversion process, part of the current job output.
        /// </summary>
        private void WritePropertyConversionResult(XmlTextWriter xmlWriter, Progress progress)
        {
            // Successes read like Body on pagetype Article; the failure section writes one line
            // per PageProperty in each list.
            xmlWriter.WriteStartElement("convertedProperties");
            foreach (KeyValuePair<string, List<string>> propKV in progress.ConvertedXhtmlProperties)
            {
                foreach (string prop in propKV.Value)
                {
                    xmlWriter.WriteElementString("converted", string.Format("{0} on pagetype {1}",prop, propKV.Key));
                }
            }
            xmlWriter.WriteEndElement();
            xmlWriter.WriteStartElement("failedconversions");
            foreach (KeyValuePair<string, List<PageProperty>> propKV in progress.FailedPropertyConversions)
            {
                foreach (PageProperty prop in propKV.Value)
                {
                    xmlWriter.WriteElementString("failed", string.Format("Failed to convert property {0} on pagetype {1} due to page {2}", prop.PropertyName, propKV.Key, prop.PageId.ToString()));
                }
            }
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Appends to the error file. When a name is given, the formatted message is written and
        /// the name is queued for the next report.
        /// </summary>
        private static void AddPropertyFailure(string name, string messageFormat, Exception ex)
        {
            using (StreamWriter writer = new StreamWriter(_errorFilePath, true))
            {
                if (!string.IsNullOrEmpty(name))
                {
                    writer.WriteLine(string.Format(messageFormat, name));
                    AddFailedProperties(name);
                }
                writer.WriteLine(ex.Message);
                writer.WriteLine(ex.StackTrace);
                writer.WriteLine("");
            }
        }

        /// <summary>
        /// The message is written without a line break, so the exception text follows on the same
        /// line.
        /// </summary>
        private static void AddFailure(string message, Exception ex)
        {
            using (StreamWriter writer = new StreamWriter(_errorFilePath, true))
            {
                if (!string.IsNullOrEmpty(message))
                {
                    writer.Write(message);
                }
                writer.WriteLine(ex.Message);
                writer.WriteLine(ex.StackTrace);
                writer.WriteLine("");
            }
        }

        private static void AddFailedProperties(string name)
        {
            lock (_threadSyncronizer)
            {
                _failedProperties.Add(name);
            }
        }

        /// <summary>
        /// Returns the queued names, each followed by a comma and a space (as in Body, Title, ),
        /// and clears the queue inside the same lock, so no name is lost or repeated between
        /// requests.
        /// </summary>
        private static string FailedProperties
        {
            get
            {
                StringBuilder builder = new StringBuilder();
                lock (_threadSyncronizer)
                {
                    foreach (string property in _failedProperties)
                    {
                        builder.AppendFormat("{0}, ", property);
                    }
                    _failedProperties.Clear();
                }

                return builder.ToString();
            }
        }

        /// <summary>
        /// Loads the progress of the _workerThread from file.
        /// </summary>
        private static Progress LoadProgress()
        {
            // With no file, a fresh Initialized progress is returned, which is how a first run
            // begins.
            FileInfo fileInfo = new FileInfo(_progressFilePath);
            if (fileInfo.Exists)
            {
                Progress progress;
                // Reading under the same lock as SaveProgress keeps a request from parsing a
                // half-written file.
                lock (_threadSyncronizer)
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(_progressFilePath);
                    progress = Deserialize(doc);
                }
                return progress;
            }
            return new Progress("Initialized");
        }

        /// <summary>
        /// Saves the progress of the _workerThread to file.
        /// </summary>
        private static void SaveProgress(Progress progress)
        {
            lock (_threadSyncronizer)
            {
                Serialize(progress);
            }
        }

        /// <summary>
        /// Serializes the progress to an xml file.
        /// </summary>
        private static void Serialize(Progress progress)
        {
            // Overwrites the whole file on each save; with no encoding given, it is written as
            // UTF-8.
            XmlTextWriter xmlWriter = new XmlTextWriter(_progressFilePath, null);
            // Start document
            xmlWriter.WriteStartDocument();

            // Start progress element
            xmlWriter.WriteStartElement("progress");
            xmlWriter.WriteElementString("status", progress.Status);
            xmlWriter.WriteElementString("description", progress.Description);
            // Written as True or False, which Deserialize reads back with Boolean.TryParse.
            xmlWriter.WriteElementString("ispagesdone", progress.IsPagesDone.ToString());
            xmlWriter.WriteElementString("ConvertedProperties", ListToCommaSeparatedString(progress.ConvertedProperties));
            //convertedpagetype elements
            xmlWriter.WriteStartElement("convertedpagetypes");
            // Before page types are converted the map is null, and an empty element is written;
            // reading that back gives an empty map that is not null.
            if (progress.ConvertedXhtmlProperties != null)
            {
                foreach (KeyValuePair<string, List<string>> pageType in progress.ConvertedXhtmlProperties)
                {
                    xmlWriter.WriteStartElement("pagetype");
                    xmlWriter.WriteElementString("name", pageType.Key);
                    xmlWriter.WriteElementString("properties", ListToCommaSeparatedString(pageType.Value));
                    xmlWriter.WriteEndElement();
                }
            }
            xmlWriter.WriteEndElement();
            // failed property conversions
            xmlWriter.WriteStartElement("failedconversions");
            foreach (KeyValuePair<string, List<PageProperty>> pageType in progress.FailedPropertyConversions)
            {
                xmlWriter.WriteStartElement("pagetype");
                xmlWriter.WriteElementString("name", pageType.Key);
                foreach (PageProperty property in pageType.Value)
                {
                    xmlWriter.WriteStartElement("failedProperties");
                    xmlWriter.WriteElementString("pageid", property.PageId.ToString());
                    xmlWriter.WriteElementString("property", property.PropertyName);
                    xmlWriter.WriteEndElement();
                }
                xmlWriter.WriteEndElement();
            }
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndDocument();
            xmlWriter.Close();
        }

        private static Progress Deserialize(XmlDocument doc)
        {
            // Every element read here is one that Serialize always writes; a missing one throws
            // when its InnerText is read.
            Progress progress = new Progress(doc.SelectSingleNode("/progress/status").InnerText);
            progress.Description = doc.SelectSingleNode("/progress/description").InnerText;
            // An unreadable value falls back to false, so the page passes would run again.
            if (!Boolean.TryParse(doc.SelectSingleNode("/progress/ispagesdone").InnerText, out progress.IsPagesDone))
            {
                progress.IsPagesDone = false;
            }
            progress.ConvertedProperties = CommaSeparatedStringToIntList(doc.SelectSingleNode("/progress/ConvertedProperties").InnerText);
            progress.ConvertedXhtmlProperties = new Dictionary<string, List<string>>();
            foreach (XmlNode pageTypeNode in doc.SelectNodes("/progress/convertedpagetypes/pagetype"))
            {
                string pageType = pageTypeNode.SelectSingleNode("name").InnerText;
                List<string> properties = CommaSeparatedStringToStringList(pageTypeNode.SelectSingleNode("properties").InnerText);
                progress.ConvertedXhtmlProperties[pageType] = properties;
            }
            foreach (XmlNode pageTypeNode in doc.SelectNodes("/progress/failedconversions/pagetype"))
            {
                string pageType = pageTypeNode.SelectSingleNode("name").InnerText;
                List<PageProperty> properties = new List<PageProperty>();
                foreach (XmlNode propertyNode in pageTypeNode.SelectNodes("failedProperties"))
                {
                    // Page ids must parse as integers, or loading fails.
                    properties.Add(new PageProperty(int.Parse(propertyNode.SelectSingleNode("pageid").InnerText), propertyNode.SelectSingleNode("property").InnerText));
                }
                progress.FailedPropertyConversions[pageType] = properties;
            }
            return progress;
        }

        /// <summary>
        /// Empty input gives an empty list; otherwise each comma-separated part is kept as it is,
        /// empty parts included.
        /// </summary>
        private static List<string> CommaSeparatedStringToStringList(string input)
        {
            List<string> output = new List<string>();
            if (string.IsNullOrEmpty(input))
            {
                return output;
            }
            string[] args = input.Split(',');
            foreach (string arg in args)
            {
                output.Add(arg);
            }
            return output;
        }

        private static List<int> CommaSeparatedStringToIntList(string input)
        {
            List<int> output = new List<int>();
            if (string.IsNullOrEmpty(input))
            {
                return output;
            }
            string[] args = input.Split(',');
            foreach (string arg in args)
            {
                // Every part must be an integer; a stray comma or blank part throws
                // FormatException.
                output.Add(Int32.Parse(arg));
            }
            return output;
        }

        /// <summary>
        /// Joins items with commas and no trailing comma: 1, 1, 1 gives 1,1,1, and an empty list
        /// gives an empty string.
        /// </summary>
        private static string ListToCommaSeparatedString<T>(List<T> list)
        {
 	    StringBuilder sb  = new StringBuilder();
	    foreach(T item in list)
	    {
		sb.Append(item.ToString()+",");
	    }
	    string toReturn = sb.ToString();
	    if(toReturn.EndsWith(","))
	    {
		return toReturn.Substring(0, toReturn.Length-1);
	    }
            else
            {
                return toReturn;
            }        
        }
    }
}
