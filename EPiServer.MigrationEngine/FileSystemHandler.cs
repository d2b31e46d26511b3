/*
 * Moves EPiServer file stores between formats and registers them with the Indexing Service. Native
 * stores are converted by the site itself: ConvertNativeFileSystem deploys a converter page and
 * polls it through MakeConvertFileSystemRequest every 30 seconds until it reports a final status,
 * calling StopConvertFileSystem if the migration is stopping. Versioning stores are copied locally
 * into a two-level folder layout built from file names, and MoveNativeFileSystem copies a native
 * tree folder by folder. Each conversion first gives its target folder the access rules of the
 * target site's VPP root. EnableIndexing adds an index entry per versioning provider to the
 * Indexing Service configuration and restarts that service when anything changed.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.IO;
using System.Net;
using System.Security.AccessControl;
using System.Text;
using System.Web;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace EPiServer.Migration
{
    ///<summary>Contains methods to convert, move and index filesystem </summary>
	public static class FileSystemHandler
	{
        /// <summary>
        /// Process-wide list shared by every caller; nothing here removes entries.
        /// </summary>
        internal static List<string> HandledFileRoots = new List<string>();
        /// <summary>
        /// Joins the roots with commas and strips the final one: A and B give "A,B", and an empty
        /// list gives an empty string. A root that contains a comma is split apart when read back.
        /// </summary>
        internal static string HandledFileRootsStorageFormat
        {
            get 
            {
                string format = string.Empty;
                foreach (string s in HandledFileRoots)
                {
                    format += s + ",";
                }

                return format.EndsWith(",") ? format.Substring(0, format.Length - 1) : format;
            }
            set
            {
                // The setter appends to the existing list rather than replacing it, so loading
                // "A,B" into a list already holding A gives A, A, B; null or empty leaves the list
                // as it is.
                if (string.IsNullOrEmpty(value))
                    return;

                foreach (string root in value.Split(','))
                {
                    HandledFileRoots.Add(root);
                }
            }
        }

        /// <summary>
        /// Converts the Native filesystem.
        /// </summary>
        /// <param name="sourceLocation">Location of the source store.</param>
        /// <param name="targetLocation">Location of the target store.</param>
        /// <param name="vppRoot">Name of the vppRoot</param>
        public static bool ConvertNativeFileSystem(string sourceLocation, string targetLocation, string vppRoot)
        {
            MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, "Converting native filesystem with root '{0}' to versioning filesystem", vppRoot);

            // Also creates the target folder if needed, before the site is asked to write into it.
            CopyDirectoryACLs(targetLocation);
            
            SiteRequestSupport.DeployPages("ConvertNativeFileSystem.aspx", true);

            // Checked after deployment; no request is sent unless IIS is running.
            if(!SiteRequestSupport.IISStarted)
            {
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Error, "Failed to start IIS");
                return false;
            }

            // Each pass either asks the converter to stop, which ends the loop as failed, or sends
            // one request; the loop only continues while the reply maps to inprogress, which
            // covers the page's inprogress and starting answers.
            RequestStatus status = RequestStatus.inprogress;

            do
            {
                if (MigrationEngine.CurrentContext.State == MigrationState.Stopping)
                {
                    StopConvertFileSystem();
                    status = RequestStatus.failed;
                }
                else
                {
                    status = MakeConvertFileSystemRequest(sourceLocation, targetLocation, vppRoot);
                }
            	// Sleeps 30 seconds only when another poll follows, so a final status returns at
            	// once.
            	if (status == RequestStatus.inprogress)
                    System.Threading.Thread.Sleep(30000);
            } while (status == RequestStatus.inprogress);

            // Only a completed status returns true; failed and stopped runs both fall through to
            // return false.
            if (status == RequestStatus.complete)
            {
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, "You can now remove old native filesystem located at '{0}'", sourceLocation);
                return true;
            }
            else
            {
                // call fire_AfterFileMigration when migrating from the agent (agent does not raise event if stopped )
                if (MigrationEngine.CurrentContext.State != MigrationState.Stopping)
                {
                    MigrationEngine.CurrentContext.Events.Fire_AfterFileMigration(null, new MigrationEventArgs(MigrationEngine.CurrentContext));
                    MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, "Finished converting filesystem '{0}'", vppRoot);
                }
            }
            return false;
        }
        
        /// <summary>
        /// Converts the Versioning filesystem.
        /// </summary>
        /// <param name="sourceLocation">Location of the source store.</param>
        /// <param name="targetLocation">Location of the target store.</param>
        /// <param name="virtualName">Virtual name</param>
        public static void ConvertVersioningFileSystem(string sourceLocation, string targetLocation, string virtualName)
        {
            MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, "Converting versioning filesystem with virtualName '{0}'", virtualName);

            // Gives the target folder the VPP root's access rules, creating the folder first if it
            // is missing.
            CopyDirectoryACLs(targetLocation);

            DirectoryInfo source = new DirectoryInfo(sourceLocation);
            DirectoryInfo target = new DirectoryInfo(targetLocation);

            try
            {
                // Only files exactly two levels below the source root are copied; files at the
                // root or deeper are left behind. Each goes through MoveFile, which copies rather
                // than moves, so the source stays intact.
                DirectoryInfo[] dirList1 = source.GetDirectories();
                foreach (DirectoryInfo dir1 in dirList1)
                {
                    DirectoryInfo[] dirList2 = dir1.GetDirectories();
                    foreach (DirectoryInfo dir2 in dirList2)
                    {
                        FileInfo[] fileList = dir2.GetFiles();
                        foreach (FileInfo file in fileList)
                            MoveFile(target, file);
                    }
                }
            }
            catch (Exception exc)
            {
                // Any failure, including a file name too short for MoveFile, stops the whole
                // migration before the warning is logged; files already copied remain in the
                // target.
                MigrationEngine.InternalStop();
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Warning, "Failed to convert versioning filesystem located at '{0}'. It is possible to continue existing migration. reason:{1}", sourceLocation, exc.Message);
                Thread.Sleep(100);
                return;
            }
            MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, "You can now remove old versioning filesystem located at '{0}'", sourceLocation);
		}

        /// <summary>
        /// Moves the native filesystem.
        /// </summary>
        /// <param name="sourceDirectory">The source directory.</param>
        /// <param name="targetDirectory">The target directory.</param>
        public static void MoveNativeFileSystem(string sourceDirectory, string targetDirectory)
        {
            // The same path, compared case-insensitively, is a no-op.
            if (string.Equals(sourceDirectory, targetDirectory, System.StringComparison.OrdinalIgnoreCase))
                return;

            DirectoryInfo sourceDir = new DirectoryInfo(sourceDirectory);
            DirectoryInfo targetDir = new DirectoryInfo(targetDirectory);

            // A missing source folder is skipped without a message, which also ends the recursion
            // for that branch.
            if (!sourceDir.Exists)
                return;

            // Creates the target folder before any file is copied into it and sets its access
            // rules; every recursive call does this for its own subfolder.
            CopyDirectoryACLs(targetDirectory);
            
            FileInfo[] fileList = sourceDir.GetFiles();
           
            for (int i = 0; i < fileList.Length; i++)
            {
                try
                {
                    // Existing files are overwritten; a file that fails is logged and the rest
                    // continue.
                    File.Copy(fileList[i].FullName, targetDir.FullName + @"\" + fileList[i].Name, true);
                }
                catch
                {
                    MigrationEngine.CurrentContext.Log.Write(LogLevel.Error, "Failed to copy file {0} to {1}", fileList[i].FullName, targetDir.FullName);
                }
            }

            DirectoryInfo[] dirList = sourceDir.GetDirectories();
            for (int i = 0; i < dirList.Length; i++)
            {
                // Recurses with the matching subfolder path under the target, so the tree shape is
                // kept; sources are copied and never deleted.
                MoveNativeFileSystem(dirList[i].FullName, targetDir.FullName + @"\" + dirList[i].Name);
            }
        }

       /// <summary>
       /// The rules come from the target site's physical VPP root, not from the folder being
       /// converted. Only the access section is copied, through its SDDL text; owner, group and
       /// audit rules are not.
       /// </summary>
       private static void CopyDirectoryACLs(string targetLocation)
        {
            DirectoryInfo sourceDirInfo = new DirectoryInfo(MigrationEngine.ConfigurationHandler.TargetConfig.PhysicalVppRoot);
            DirectoryInfo targetDirInfo = new DirectoryInfo(targetLocation);
            if (!targetDirInfo.Exists)
                targetDirInfo.Create();

            DirectorySecurity sourceSecurity = sourceDirInfo.GetAccessControl();

            DirectorySecurity targetSecurity = new DirectorySecurity();
            targetSecurity.SetSecurityDescriptorSddlForm(sourceSecurity.GetSecurityDescriptorSddlForm(AccessControlSections.Access), AccessControlSections.Access);
            // Turns protection off so the target also inherits rules from its parent folder on top
            // of the copied ones.
            targetSecurity.SetAccessRuleProtection(false, false);
            targetDirInfo.SetAccessControl(targetSecurity);
        }

        /// <summary>
        /// Registers each VirtualPathVersioningProvider of the target configuration as an index in
        /// the Indexing Service's own config file, skipping providers already indexed by path.
        /// Providers are matched on the exact type string, spacing included.
        /// </summary>
        internal static void EnableIndexing(WebConfig sourceConfig, WebConfig targetConfig)
        {
            XmlNamespaceManager nsMgr = new XmlNamespaceManager(targetConfig.WebConfigXml.NameTable);
            nsMgr.AddNamespace("epi", "http://EPiServer.Configuration.EPiServerSection");
            XmlNodeList versioningProvidersToBeAdded = targetConfig.WebConfigXml.SelectNodes("//epi:virtualPath//epi:providers//epi:add[@type='EPiServer.Web.Hosting.VirtualPathVersioningProvider,EPiServer']", nsMgr);

            // Looks first under the Program Files folder the process sees, then under the same
            // folder name with " (x86)" appended.
            string indexingServiceConfigPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string indexingServiceConfig = indexingServiceConfigPath + "\\EPiServer\\Shared\\Services\\Indexing Service\\EPiServer.IndexingService.exe.config";
            if (!File.Exists(indexingServiceConfig))
            {
                indexingServiceConfigPath += " (x86)";
                indexingServiceConfig = indexingServiceConfigPath + "\\EPiServer\\Shared\\Services\\Indexing Service\\EPiServer.IndexingService.exe.config";
            }
            // With no config file found nothing is changed and the service is not restarted.
            if (!File.Exists(indexingServiceConfig))
            {
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Warning, "Cannot find any configuration file for EPiServer Indexing Service");
                return;
            }

            XmlDocument indexingConfigXml = new XmlDocument();
            indexingConfigXml.Load(indexingServiceConfig);
            XmlNode indexesNode = indexingConfigXml.DocumentElement.SelectSingleNode("episerver.indexingService/indexes");
            
            // Per-provider problems are collected here and logged as one error after the loop, so
            // one bad provider does not stop the others.
            StringBuilder errorDescriptions = new StringBuilder("The following errors occured when registering IndexingService indexes:\r\n");
            bool hasErrors = false;
            bool configHasChanged = false;
            // Absolute means a drive letter and colon at the start, or a leading double backslash;
            // anything else, such as a site-relative path, is rejected.
            Regex absolutePathRegex = new Regex(@"(?:^[a-zA-Z]:)|(?:^\\\\)");
            foreach (XmlNode node in versioningProvidersToBeAdded)
            {
                var physicalPath = node.Attributes["physicalPath"].Value;
                var virtualName = node.Attributes["virtualName"].Value;
                // Skips providers whose physicalPath already appears verbatim as an index
                // filePath, so running this twice adds nothing; a different spelling of the same
                // folder would add a second index.
                if (indexesNode.SelectSingleNode(string.Format("add[@filePath=\"{0}\"]", physicalPath)) == null)
                {
                    if (!absolutePathRegex.IsMatch(physicalPath))
                    {
                        errorDescriptions.AppendLine(
                            string.Format(
                                "The \"{0}\" VirtualPathVersioningProvider has an illegal physicalPath attribute: \"{1}\" is not an absolute path",
                                virtualName, physicalPath));
                        hasErrors = true;
                        continue;
                    }

                    // The folder is created up front; if that fails, an error is recorded and no
                    // index is added.
                    try
                    {
                        var fileSystemDir = new DirectoryInfo(physicalPath);
                        if (!fileSystemDir.Exists) 
                            fileSystemDir.Create();
                    }
                    catch(Exception)
                    {
                        errorDescriptions.AppendLine(
                            string.Format(
                                "Failed to create directory \"{0}\" as specified in the physicalPath attribute of the \"{1}\" VirtualPathVersioningProvider",
                                physicalPath, virtualName));

                        hasErrors = true;
                        continue;
                    }

                    XmlNode indexNode = indexingConfigXml.CreateElement("add");

                    var attr = indexingConfigXml.CreateAttribute("connectionString");
                    // The connection string and database kind come from the source configuration.
                    attr.Value = sourceConfig.ConnectionString;
                    indexNode.Attributes.Append(attr);

                    attr = indexingConfigXml.CreateAttribute("databaseClient");
                    attr.Value = sourceConfig.IsOracle ? "Oracle" : "";
                    indexNode.Attributes.Append(attr);

                    attr = indexingConfigXml.CreateAttribute("filePath");
                    attr.Value = physicalPath;
                    if(attr.Value.StartsWith("/"))
                    {
                        attr.Value = Path.Combine(Path.GetDirectoryName(targetConfig.Location), attr.Value.Substring(1).Replace("/", "\\"));
                    }
                    indexNode.Attributes.Append(attr);

                    attr = indexingConfigXml.CreateAttribute("itemRoot");
                    // A virtualPath of ~/Global/ gives itemRoot /Global: TrimStart drops the tilde
                    // and TrimEnd the trailing slash.
                    attr.Value = node.Attributes["virtualPath"].Value.TrimStart('~').TrimEnd('/');
                    indexNode.Attributes.Append(attr);

                    indexesNode.AppendChild(indexNode);

                    configHasChanged = true;
                    // Information messages are skipped when there is no current migration context.
                    if (MigrationEngine.CurrentContext != null)
                        MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, "Enabled indexing of versioning filesystem with root {0}", virtualName);
                }
            }
            if (hasErrors)
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Error, errorDescriptions.ToString());

            // Saves and restarts only when at least one index was added; a failed save is logged
            // as a warning, but the service is still restarted.
            if(configHasChanged)
            {
                try
                {
                    indexingConfigXml.Save(indexingServiceConfig);
                }
                catch(Exception exc)
                {
                    MigrationEngine.CurrentContext.Log.Write(LogLevel.Warning, "Failed to update configuration for EPiServerIndexingService. Reason :{0}", exc.Message);
                }
                if (MigrationEngine.CurrentContext != null)
                    MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, "Restarting Indexing Service");
                RestartService();
            }
        }

        /// <summary>
        /// Stops the service if it is running and waits up to 10 seconds; a timeout is ignored and
        /// Start is tried anyway. A stopped service is simply started, and a failed start is logged
        /// as a warning, not raised.
        /// </summary>
        private static void RestartService()
        {
            using (ServiceController ctl = new ServiceController("EPiServerIndexingService"))
            {
                if (ctl.Status == ServiceControllerStatus.Running)
                {
                    ctl.Stop();
                    try
                    {
                        ctl.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                    }
                    catch (System.ServiceProcess.TimeoutException)
                    {
                    }
                }
                try
                {
                    ctl.Start();
                }
                catch (Exception exc)
                {
                    MigrationEngine.CurrentContext.Log.Write(LogLevel.Warning, "Failed to start EPiServerIndexingService. Exception: {0}", exc.Message);
                }
            }
        }
        
        
        /// <summary>
        /// Move the file.
        /// </summary>
        /// <param name="targetRootDir">Root dir of target filesystem.</param>
        /// <param name="file">File to move.</param>
        private static void MoveFile(DirectoryInfo targetRootDir, FileInfo file)
        {
            // Buckets by file name: abcdef.dat goes to target\ab\cd\abcdef.dat. Names shorter than
            // four characters make Substring throw, and the caller catches that.
            String path1 = String.Format("{0}\\{1}", targetRootDir.FullName, file.Name.Substring(0, 2));
            DirectoryInfo dir1 = new DirectoryInfo(path1);
            if (!dir1.Exists)
                dir1.Create();

            String path2 = String.Format("{0}\\{1}", path1, file.Name.Substring(2, 2));
            DirectoryInfo dir2 = new DirectoryInfo(path2);
            if (!dir2.Exists)
                dir2.Create();

            String targetPath = String.Format("{0}\\{1}", path2, file.Name);
            // Overwrites an existing copy; the source file is not deleted.
            file.CopyTo(targetPath, true);
        }

        /// <summary>
        /// Makes the convert file system request.
        /// </summary>
        /// <param name="sourceLocation">Location of the source store.</param>
        /// <param name="targetLocation">Location of the target store.</param>
        /// <returns>RequestStatus</returns>
        private static RequestStatus MakeConvertFileSystemRequest(string sourceLocation, string targetLocation, string vppRoot)
        {
            // SiteUrl is used as a plain prefix, so it must end with a slash for the page name to
            // join correctly.
            string url = MigrationEngine.ConfigurationHandler.TargetConfig.SiteUrl + "ConvertNativeFileSystem.aspx";
            // The parameters are URL-encoded and sent as the POST body.
            string param = string.Format("vppRoot={0}&nativePath={1}&targetPath={2}", HttpUtility.UrlEncode(vppRoot),
                                         HttpUtility.UrlEncode(sourceLocation), HttpUtility.UrlEncode(targetLocation));
            string output = string.Empty;
            try
            {
                output = SiteRequestSupport.MakeSitePostRequest(new Uri(url), param);
            } 
            catch (WebException ex)
            {
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Warning, string.Format("Failed to convert filesystem {0}, reason:", vppRoot) ,ex);
                return RequestStatus.failed;
            }
            XmlDocument response = new XmlDocument();
            // Stops the parser from resolving external resources while it reads the page's answer.
            response.XmlResolver = null;
            response.LoadXml(output);
            // The reply must be XML with a report root holding status; convertedPaths is also read
            // unless the status is stopped.
            string status = response.SelectSingleNode("/report/status").InnerText;

            if (string.Equals("stopped", status, StringComparison.OrdinalIgnoreCase))
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Error, "Migration of filesystem {0} stopped, status {1}, reason: {2}", vppRoot, status, HttpUtility.HtmlDecode(response.SelectSingleNode("/report/description").InnerText));
            else
            {
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, "Migrated {0} files/folders, status {1}", response.SelectSingleNode("/report/convertedPaths").InnerText, status);
                
                var warningsNode = response.SelectSingleNode("/report/warnings");
                if(warningsNode != null && !string.IsNullOrEmpty(warningsNode.InnerText))
                {
                    MigrationEngine.CurrentContext.Log.Write(LogLevel.Warning, HttpUtility.HtmlDecode(warningsNode.InnerText));
                }    
            }
                

            // completed ends with success, inprogress and starting keep polling, and any other
            // value, stopped included, is a failure. Matching here is case-sensitive.
            switch (status)
            {
                case "completed":
                    return RequestStatus.complete;
                case "inprogress":
                    return RequestStatus.inprogress;
                case "starting":
                    return RequestStatus.inprogress;
                default:
                    return RequestStatus.failed;
            }
        }

     
        private static void StopConvertFileSystem()
        {
            // The stop flag travels in the query string rather than a POST body; SiteUrl must end
            // with a slash here too.
            string url = MigrationEngine.ConfigurationHandler.TargetConfig.SiteUrl + "ConvertNativeFileSystem.aspx?stop=true";

                // Create a request using a URL that can receive a post.
                HttpWebRequest request = WebRequest.Create(new Uri(url)) as HttpWebRequest;
                // Set the User-Agent as this might be called from a site 
                // starting migration after the 'upgrades to EPiServer CMS6' migration
                // and the EPiServer cache invalidation plugin will throw an exception if this plugin triggers.
                request.UserAgent = "Mozilla/4.0 (compatible; MSIE 5.5; Windows NT 4.0)";        
                
                // Get the repsonse without handling the response stream
                // this will so the siteagent to stop immediately.
                request.GetResponse().Close();

        }
	}
}
