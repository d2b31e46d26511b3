/*
 * Copies a native folder tree into a versioning virtual path provider on a background thread, and
 * answers each request with a small XML report. A request with nativePath, vppRoot and targetPath
 * starts the worker. Later requests poll its state through a progress XML file on disk, and a
 * "stop" request aborts it. The page and the worker share static fields: the paths, the current
 * Progress, a warnings buffer and the excluded folder list. Progress file access and the warnings
 * buffer go through one lock object. Each copied file is checked in, and its rows from the unified
 * path property tables are copied into its summary.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.Hosting;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.IO;
using System.Text;
using System.Xml;
using System.Threading;
using EPiServer.BaseLibrary.IO;
using EPiServer.DataAccess;
using EPiServer.Web.Hosting;
using System.Collections.Generic;

namespace EPiServer.Migration
{
	public class ConvertNativeFileSystem : System.Web.UI.Page
	{
		/// <summary>
		/// Progress is written to disk only when the converted count reaches a multiple of this,
		/// for example after the 100th and 200th path.
		/// </summary>
		private const int _flushNumber = 100;
        private const int _maxFailedNumber = 10;
		/// <summary>
		/// Failed file copies counted for the current run; StartConverting resets it to zero.
		/// </summary>
		private static int _currentFailedNumber = 0;
		private static string SqlMetaDataQuery =
@"SELECT tblUnifiedPathProperty.KeyName, tblUnifiedPathProperty.StringValue FROM 
	tblUnifiedPath INNER JOIN tblUnifiedPathProperty ON 
	tblUnifiedPath.pkID = tblUnifiedPathProperty.fkUnifiedPathID
		WHERE tblUnifiedPath.Path = @Path";

		/// <summary>
		/// Same query for Oracle, which binds the path as :Path.
		/// </summary>
		private static string OracleMetaDataQuery =
@"SELECT tblUnifiedPathProperty.KeyName, tblUnifiedPathProperty.StringValue FROM 
	                                                         tblUnifiedPath INNER JOIN tblUnifiedPathProperty ON 
	                                                         tblUnifiedPath.pkID = tblUnifiedPathProperty.fkUnifiedPathID
		                                                     WHERE tblUnifiedPath.Path = :Path";


		/// <summary>
		/// Static so it outlives the request that started it; null means the page treats no run as
		/// active.
		/// </summary>
		private static Thread _workerThread;
		private static Progress _currentProgress;
		private static StringBuilder _warnings = new StringBuilder();
		private static string _progressFilePath;
		private static string _vppRoot;
		private static string _nativeFilePathRoot;
		private static DirectoryInfo _targetFilePathRoot;
		private static string _excludedFoldersConfigPath;
		/// <summary>
		/// Holds lowercase app-relative folder paths without the leading "~/" or a trailing slash,
		/// the same form ConvertDirectory builds for comparison.
		/// </summary>
		private static List<String> _excludedFolders = new List<string>();
        /// <summary>
        /// Guards the progress file and the warnings buffer, which the page thread and the worker
        /// both touch.
        /// </summary>
        private static object _threadSyncronizer = new object();


		/// <summary>
		/// Picks one action per request: missing parameters, stop, report, start, or poll. Every
		/// branch writes into a single report element that is sent at the end.
		/// </summary>
		protected void Page_Load(object sender, System.EventArgs e)
		{
			_progressFilePath = HttpContext.Current.Server.MapPath("~/convertingFileSystem.xml");
			_excludedFoldersConfigPath = HttpContext.Current.Server.MapPath("~/excludedFolders.config");
			HttpContext.Current.Response.ContentType = "text/xml";
			StringBuilder sb = new StringBuilder();
			StringWriter sw = new StringWriter(sb);
			XmlTextWriter resultXml = new XmlTextWriter(sw);
			resultXml.WriteStartElement("report");
			// The parameter check is skipped for stop requests, so stopping needs no paths.
			if(Request["stop"] == null && (String.IsNullOrEmpty(Request["nativePath"]) || String.IsNullOrEmpty(Request["vppRoot"]) || String.IsNullOrEmpty(Request["targetPath"])))
			{
				resultXml.WriteElementString("status", "stopped");
				resultXml.WriteElementString("convertedPaths", "0");
				resultXml.WriteElementString("description", "nativePath, vppRoot and targetPath must be given");
			}
			else if (HttpContext.Current.Request["stop"] != null)
			{
                if (_workerThread != null)
                {
                    _workerThread.Abort();
                }
                _workerThread = null;
                resultXml.WriteElementString("status", "stopped");
                resultXml.WriteElementString("description", "requested");
            }
			 else if (HttpContext.Current.Request["report"] != null)
            {
                // A report request only reads the progress file and never starts or clears a run.
                Progress progress = LoadProgress();
                resultXml.WriteElementString("status", progress.Status);
                resultXml.WriteElementString("convertedPaths", progress.ConvertedPaths.ToString());
                resultXml.WriteElementString("description", HttpUtility.HtmlEncode(progress.Description));
				resultXml.WriteElementString("warnings", HttpUtility.HtmlEncode(Warnings));
			}
                else if (_workerThread == null)
            {
                // Starting is possible only while no worker is recorded. The worker reads these
                // static paths rather than taking arguments.
                _vppRoot = HttpUtility.UrlDecode(Request["vppRoot"]);
				_nativeFilePathRoot = HttpUtility.UrlDecode(Request["nativePath"]);
				_targetFilePathRoot = new DirectoryInfo(HttpUtility.UrlDecode(Request["targetPath"]));
                _workerThread = new Thread(StartConverting);
                _workerThread.Start();
                resultXml.WriteElementString("status", "starting");
                resultXml.WriteElementString("convertedPaths", "0");
			}
			else
			{
                Progress progress = LoadProgress();
                resultXml.WriteElementString("status", progress.Status);
                resultXml.WriteElementString("convertedPaths", progress.ConvertedPaths.ToString());
                resultXml.WriteElementString("description", HttpUtility.HtmlEncode(progress.Description));
				resultXml.WriteElementString("warnings", HttpUtility.HtmlEncode(Warnings));
                // "Initialized" means the worker has not saved its first status yet, so it still runs.
                if (!string.Equals(progress.Status, "inprogress") && !string.Equals(progress.Status, "Initialized"))
                {
                    // Once the run has finished or stopped, deleting the file and clearing the
                    // thread lets the next request with parameters start a fresh run at zero.
                    FileInfo info = new FileInfo(_progressFilePath);
                    info.Delete();
                    _workerThread = null;
                }
			}
			resultXml.WriteEndElement();
			// The report is sent as UTF-8 bytes written straight to the output stream.
			byte [] res = Encoding.UTF8.GetBytes(sb.ToString());
			HttpContext.Current.Response.OutputStream.Write(res, 0, res.Length);
			HttpContext.Current.Response.OutputStream.Flush();
			HttpContext.Current.Response.StatusCode = 200;
		}

		/// <summary>
		/// Worker entry point. It reports "stopped" with a reason if either root is missing,
		/// "completed" after a full pass, and "stopped" with the exception text if ConvertDirectory
		/// throws.
		/// </summary>
		public static void StartConverting()
		{
			// An existing progress file carries its count into this run; otherwise counting starts
			// from an "Initialized" Progress at zero.
			_currentProgress = LoadProgress();
			_currentFailedNumber = 0;
			DirectoryInfo sourceDir = new DirectoryInfo(_nativeFilePathRoot);
			if (!sourceDir.Exists)
			{
				_currentProgress.Status = "stopped";
				_currentProgress.Description = String.Format("Native file root '{0}' does not exist", _nativeFilePathRoot);
				SaveProgress(_currentProgress);
				return; 
			}
			
			// The "as" cast yields null when the path does not resolve to a versioning directory,
			// and that case is reported as missing.
			VersioningDirectory targetDir = HostingEnvironment.VirtualPathProvider.GetDirectory(_vppRoot) as VersioningDirectory;
			if(targetDir == null)
			{
				_currentProgress.Status = "stopped";
				_currentProgress.Description = String.Format("Versioning VPP with root '{0}' does not exist", _vppRoot);
				SaveProgress(_currentProgress);
				return; 
			}
            
			// Saved before any copying, so a poll during the first 100 paths already sees
			// "inprogress".
			_currentProgress.Status = "inprogress";
			SaveProgress(_currentProgress);
			try
			{
				ReadExcludedFolders();
				ConvertDirectory(sourceDir, targetDir, false, true);
			}
			catch(Exception ex)
			{
				_currentProgress.Description = ex.Message + "\r\n" + ex.StackTrace; 
				_currentProgress.Status = "stopped";
				SaveProgress(_currentProgress);
				return; 
			}
			_currentProgress.Status = "completed";
			SaveProgress(_currentProgress);
		}

		/// <summary>
		/// Copies one folder level, then recurses. isNew marks a target folder that was just
		/// created, so its files need no existence check. isRoot limits the target-folder skip to
		/// the top level.
		/// </summary>
		private static void ConvertDirectory(DirectoryInfo sourceDir, VersioningDirectory targetDir, bool isNew, bool isRoot)
		{
			// For example, a virtual path "/Global/Docs/" becomes "~/Global/Docs/", then
			// "Global/Docs/", then "global/docs". An excluded folder's files and subfolders are
			// both skipped.
			if (_excludedFolders.Contains(VirtualPathUtility.RemoveTrailingSlash(VirtualPathUtility.ToAppRelative(targetDir.VirtualPath).Substring(2)).ToLower()))
			{
				return;
			}
			foreach(FileInfo file in sourceDir.GetFiles())
			{
				// Files already present in the target are left alone, so a rerun adds only what is
				// missing.
				if (isNew || !targetDir.Provider.FileExists(VirtualPathUtility.Combine(targetDir.VirtualPath, file.Name)))
				{
					try
					{
						VersioningFile vFile = (VersioningFile)targetDir.CreateFile(file.Name);
						vFile.CheckOut();
						using (Stream source = file.OpenRead())
						{
							using (Stream target = vFile.Open(FileMode.OpenOrCreate, FileAccess.ReadWrite))
							{
								StreamConsumer.CopyToEnd(source, target);
							}
						}
						// Metadata is written after the content, while the file is still checked
						// out.
						WriteMetadata(vFile);
						// The check-in runs only if the file is still checked out after
						// WriteMetadata.
						if (vFile.IsCheckedOut)
						{
							vFile.CheckIn("Converted native file");
						}
                        IncreaseProgressNumber();
					}
					catch(Exception ex)
					{
						// The post-increment tolerates ten failures. On the eleventh, the counter
						// already reads 10, so the exception is rethrown and ends the whole run.
						if (_currentFailedNumber++ >= _maxFailedNumber)
                        {
                            throw;
                        }
						Warnings = string.Format("Failed to create file {0}, due to {1}", targetDir.VirtualPath + file.Name, ex.Message); 
					}
				}
			}
			// process subi directories
			foreach(DirectoryInfo directory in sourceDir.GetDirectories())
			{
				// At the top level, a subfolder equal to the target path is not copied, so the
				// output folder is not converted into itself.
				if (!isRoot || !string.Equals(directory.FullName, _targetFilePathRoot.FullName, StringComparison.OrdinalIgnoreCase))
				{
					bool isNewSubfolder = false;
					// An existing target subfolder is reused. A created one counts as a converted
					// path, and its files are copied without per-file existence checks.
					VersioningDirectory targetSubfolder = HostingEnvironment.VirtualPathProvider.GetDirectory(VirtualPathUtility.Combine(targetDir.VirtualPath, directory.Name)) as VersioningDirectory;
					if (targetSubfolder == null)
					{
						isNewSubfolder = true;
						targetSubfolder = (VersioningDirectory)targetDir.CreateSubdirectory(directory.Name);
                        IncreaseProgressNumber();
					}
					ConvertDirectory(directory, targetSubfolder, isNewSubfolder, false);
				}
			}
		}

        /// <summary>
        /// Counts both copied files and created folders, and persists on every multiple of
        /// _flushNumber.
        /// </summary>
        private static void IncreaseProgressNumber()
        {
            _currentProgress.ConvertedPaths++;
			if (_currentProgress.ConvertedPaths % _flushNumber == 0)
			{
				SaveProgress(_currentProgress);
			}
        }

		private static void WriteMetadata(VersioningFile file)
		{
			bool wasLoaded = false;
			// For example, "~/Global/a.txt" becomes "/Global/a.txt", the form used as the lookup
			// key in tblUnifiedPath.Path.
			string vPath = VirtualPathUtility.ToAppRelative(file.VirtualPath);
			if (vPath.StartsWith("~"))
			{
				vPath = vPath.Substring(1);
			}
            string query = DataAccessBase.IsOracle ? OracleMetaDataQuery : SqlMetaDataQuery;
            IDbConnection dbConn = DataAccessBase.DatabaseFactory.CreateConnection();
			try
			{			
                IDbCommand dbCmd = dbConn.CreateCommand();
				dbCmd.CommandTimeout = 600;
                dbCmd.CommandText = query;
                IDbDataParameter pathParameter = dbCmd.CreateParameter();
                pathParameter.ParameterName = DataAccessBase.IsOracle ? "Path" : "@Path";
                pathParameter.Value = vPath;
                dbCmd.Parameters.Add(pathParameter);
				try
				{
					IDataReader dr = dbCmd.ExecuteReader();
					while (dr.Read())
					{
						file.Summary.Dictionary.Add(dr.GetString(0),dr.GetString(1));
						wasLoaded = true;
					}
				}
				catch(System.Data.Common.DbException)
				{
					Warnings = "Warning: Failed to load metadata for " + file.VirtualPath + ". If it had some metadata it is not converted\r\n";
				}				
			}
			finally
			{
				if (dbConn.State != ConnectionState.Closed)
				{
					dbConn.Close();
				}
				// SaveChanges runs from the finally block, and only when at least one metadata row
				// was added.
				if (wasLoaded)	
				{
					file.Summary.SaveChanges();
				}
			}
		}

		/// <summary>
		/// Reading drains the buffer, so each report shows only warnings raised since the previous
		/// read. Assigning appends text rather than replacing it.
		/// </summary>
		private static string Warnings
		{
			get 
			{
                string res;
                lock (_threadSyncronizer)
                {
                    res = _warnings.ToString();
                    _warnings = new StringBuilder();
                }
				return res;
			}
			set
			{
                lock (_threadSyncronizer)
                {
                    _warnings.Append(value);
                }
			}
		}

		/// <summary>
		/// Each /folders/folder entry is lowercased to match the key built in ConvertDirectory.
		/// With no config file, nothing is excluded.
		/// </summary>
		private static void ReadExcludedFolders()
		{
			FileInfo excludedFoldersConfig = new FileInfo(_excludedFoldersConfigPath);
			
			if(excludedFoldersConfig.Exists)
			{
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.Load(_excludedFoldersConfigPath);
				foreach(XmlNode excludedFolder in doc.SelectNodes("/folders/folder"))
				{
					_excludedFolders.Add(excludedFolder.InnerText.ToLower());
				}
			}
		}
		/// <summary>
		/// Reads under the lock so it never sees a half-written file from SaveProgress. A missing
		/// file yields a fresh "Initialized" Progress.
		/// </summary>
		private static Progress LoadProgress()
		{
			FileInfo progressfile = new FileInfo(_progressFilePath);
			if (progressfile.Exists)
			{
                lock (_threadSyncronizer)
                {
                    XmlDocument progressdoc = new XmlDocument();
                    progressdoc.XmlResolver = null;
                    progressdoc.Load(_progressFilePath);
                    return Deserialize(progressdoc);
                }
			}
			else
			{
				return new Progress("Initialized");
			}
		}

		private static void SaveProgress(Progress progress)
		{
            lock (_threadSyncronizer)
            {
                Serialize(progress);
            }
		}
	
		/// <summary>
		/// Overwrites the whole progress file each time. The element names must match those
		/// Deserialize selects.
		/// </summary>
		private static void Serialize(Progress progress)
		{
			XmlTextWriter writer = new XmlTextWriter(_progressFilePath, null);
			writer.WriteStartDocument();
			writer.WriteStartElement("progress");
			writer.WriteElementString("status", progress.Status);
			writer.WriteElementString("description", progress.Description);
			writer.WriteElementString("covertedpaths", progress.ConvertedPaths.ToString());
			writer.WriteEndElement();
			writer.WriteEndDocument();
			writer.Close();
		}

		/// <summary>
		/// Rebuilds a Progress from the three elements Serialize writes. The count goes through
		/// int.Parse.
		/// </summary>
		private static Progress Deserialize(XmlDocument doc)
		{
			return new Progress(doc.SelectSingleNode("/progress/status").InnerText)
			{ 
				Description = doc.SelectSingleNode("/progress/description").InnerText, 
				ConvertedPaths = int.Parse(doc.SelectSingleNode("/progress/covertedpaths").InnerText)
			};
		}

		/// <summary>
		/// Holds the run state the page reports: status text, description, and number of converted
		/// files and folders.
		/// </summary>
		[Serializable]
		public class Progress
		{
			public int ConvertedPaths;
			public string Status;
			public string Description;
			public Progress(string status)
			{
				Status = status;
				Description = string.Empty;
			}
		}
	}
}
