/*
 * Reads settings for migration from an older-format web.config held in WebConfigXml, mostly
 * appSettings entries with fixed fallbacks, and builds _fileMappings from its unified file system
 * section. ValidateFileSystem drives the mapping. It resets _fileMappings and lets ResolveMappings
 * add the map entries under generated keys. It then resolves each handler's folder with
 * GetUFSDirectory and registers the handler by virtual name through MapUFS. An upload folder named
 * in appSettings that no handler covers gets a detached native handler node from
 * CreateUploadMapping. ValidateSiteAccess checks assemblies inside throwaway AppDomains.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Policy;
using System.Reflection;
using EPiServer.Core;

namespace EPiServer.Migration
{
	/// <summary>
	/// Retrieves settings from 4.62 web.config
	/// </summary>
	[Serializable]
	public class WebConfig4 : WebConfig
	{
		/// <summary>
		/// The location goes to the base class; relative paths below are resolved against the
		/// folder of Location via Path.GetDirectoryName.
		/// </summary>
		public WebConfig4(string location) : base(location) { }
		
		/// <summary>
		/// Validates UFS setup in 4.62 friendly manner and maps filesystemhandlers to EPiServer50 settings based on mappings
		/// </summary>
		/// <returns>Error if any</returns>
		public override IList<string> ValidateFileSystem()
		{
			List<string> errors = new List<string>();
			// Recreated on every call, so repeated validation starts empty; keys compare
			// case-insensitively, so Dictionary.Add throws ArgumentException if two handler
			// virtual names differ only in case.
			_fileMappings = new Dictionary<string, FileSystemMapping>(StringComparer.OrdinalIgnoreCase);
			// Map entries go in first, keyed Mapping0, Mapping1 and so on, before any handler is
			// keyed by its virtual name.
			ResolveMappings();
			// Site uses a separate VPP for upload files, but before we map it determine if it is also present in mappings
			string uploadDir = string.Empty;
            // The EPsUploadDir value passes through TrimVirtualName before being compared,
            // case-insensitively, with each handler's virtualName; an absent key leaves uploadDir
            // empty, which skips the extra upload mapping after the loop.
            XmlNode uploadDirNode = WebConfigXml.SelectSingleNode("/configuration/appSettings/add[@key='EPsUploadDir']");
            if (uploadDirNode != null)
                uploadDir = TrimVirtualName(uploadDirNode.Attributes["value"].Value);
            bool uploadIsMapped = false;
			bool hasPageDirectory = false;
			// Loop current ufs setup
            XmlNodeList ufsNodes = WebConfigXml.SelectNodes("/configuration/episerver/unifiedFileSystem/handlers/handler");
			foreach (XmlNode ufsNode in ufsNodes)
			{
				string vName = ufsNode.Attributes["virtualName"].Value;
				// bool.Parse accepts only "True" or "False" in any case, and any other value throws
				// a FormatException. A missing attribute counts as false.
				bool isPageFolder = ufsNode.Attributes["pageDirectory"] != null && bool.Parse(ufsNode.Attributes["pageDirectory"].Value);
				if (isPageFolder) 
					hasPageDirectory = true;
				// Both flags are set before MapUFS runs, so a handler serving the upload folder
				// counts as mapped even if MapUFS later rejects it.
				if (string.Equals(uploadDir, vName, StringComparison.OrdinalIgnoreCase))
					uploadIsMapped = true;
				// GetUFSDirectory may return null and appends its own messages to the shared list;
				// MapUFS returns true only with a non-null directory, so the Exists check below
				// never sees null.
				DirectoryInfo ufsDir = GetUFSDirectory(ufsNode, ref errors);
				// A false result covers unsupported handler types as well as native or versioning
				// handlers without a resolved folder; only page directories add a message here,
				// the rest are skipped.
				if(!MapUFS(ufsNode, ufsDir))
				{
					if (isPageFolder)
						errors.Add(string.Format("Could not determine type of file system for pageDirectory {0}. Supported types are NativeFileSystem and VersioningFileSystem.", vName));
					continue;
				}
				if (!ufsDir.Exists)
				{
					errors.Add(string.Format("Mapped file system directory '{0}' does not exist. If it is a IIS virtual directory move folder inside application root before migration.", ufsDir.FullName));
					continue;
				}
				// Rules are read with explicit and inherited entries (true, true) as NTAccount
				// names, and HasFileSystemRights decides whether they grant Read.
				AuthorizationRuleCollection collection = ufsDir.GetAccessControl().GetAccessRules(true, true, typeof(NTAccount));
				if (!HasFileSystemRights(collection, FileSystemRights.Read))
					errors.Add(string.Format("Migration user must have read rights to '{0}'", ufsDir.FullName));
			}
			// Try to map separate upload folder VPP if site has one defined

			if (!uploadIsMapped && !string.IsNullOrEmpty(uploadDir))
            {
                DirectoryInfo uploadVppDir = new DirectoryInfo(Path.Combine(Path.GetDirectoryName(Location), uploadDir));
                if (!uploadVppDir.Exists)
					errors.Add(string.Format("Could not locate physical root for '{0}'. If it is a IIS virtual directory move folder inside application root before migration.", uploadDir));
                else
                {
                    AuthorizationRuleCollection collection = uploadVppDir.GetAccessControl().GetAccessRules(true, true, typeof(NTAccount));
                    if (!HasFileSystemRights(collection, FileSystemRights.Read))
                        errors.Add(string.Format("Migration user must have read rights to '{0}'", uploadVppDir.FullName));
                }
                // The mapping is added even when the folder is missing, using a detached handler
                // node; it becomes the page directory only when no handler had pageDirectory=true,
                // and hasPageDirectory is then forced true so the check below passes.
                _fileMappings.Add(uploadDir, new FileSystemMapping(CreateUploadMapping(uploadDir, !hasPageDirectory), FileSystemType.Native, uploadVppDir.FullName, string.Empty));
                hasPageDirectory = true;
            }
			// Reached without a page directory only when no handler had pageDirectory=true and no
			// separate upload mapping was added; if a handler serves the upload folder, its config
			// node is promoted in place instead of an error being reported.
			if (!hasPageDirectory)
			{
				if (uploadIsMapped)
					((XmlElement)_fileMappings[uploadDir].ConfigNode).SetAttribute("pageDirectory", "True");
				else
					errors.Add("No UFS handler was set to handle page files. One must have pageDirectory=true");
			}
			return errors;
		}

		public override IList<string> ValidateSiteAccess()
		{
			var validationErrors = new List<string>();
			//verify 4.62 assemblies by loading them in a new appdomain
			AppDomainSetup ads = new AppDomainSetup();
			// The test domain probes the engine's own folder and its bin subfolder, so
			// VerifyAssemblies must load from there; a separate domain can be unloaded afterwards
			// together with whatever assemblies it loaded.
			ads.ApplicationBase = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			ads.PrivateBinPath = "bin";
			AppDomain testDomain = AppDomain.CreateDomain("testDomain", null, ads);
			var objHandle = testDomain.CreateInstance("EPiServer.MigrationEngine", "EPiServer.Migration.VerifyAssemblies");
			var verifyAssemblies = objHandle.Unwrap() as VerifyAssemblies;
			// The site's bin\episerver.dll path is built from SiteLocation; a non-empty result
			// string is taken as an error message.
			var result = verifyAssemblies.LoadAssemblyFromPath(Path.Combine(SiteLocation + "\\", "bin\\episerver.dll"), 4, 62, 0, 533);
			if (!string.IsNullOrEmpty(result))
                validationErrors.Add(result);
			AppDomain.Unload(testDomain);
            validationErrors.AddRange(ValidateGacInstalled());
			return validationErrors;
		}
        /// <summary>
        /// Same isolated-domain setup as ValidateSiteAccess, but it asks VerifyAssemblies for its
        /// GAC checks and passes the returned list through unchanged.
        /// </summary>
        private IList<string> ValidateGacInstalled()
        {
            AppDomainSetup ads = new AppDomainSetup();
            ads.ApplicationBase = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            ads.PrivateBinPath = "bin";
            AppDomain testDomain = AppDomain.CreateDomain("testDomain", null, ads);
            var objHandle = testDomain.CreateInstance("EPiServer.MigrationEngine", "EPiServer.Migration.VerifyAssemblies");
            var verifyAssemblies = objHandle.Unwrap() as VerifyAssemblies;
            var gacErrors = verifyAssemblies.Verify4AssembliesInGAC();
            AppDomain.Unload(testDomain);
            return gacErrors;
        }
		/// <summary>
		/// Maps each mapping file in 4.62 config and prepares XmlNode for 50 config
		/// </summary>
		private void ResolveMappings()
		{
			// The counter gives each map element a unique key by position, for example the third
			// map becomes Mapping2.
			int i = 0;
            XmlNodeList mappingNodes = WebConfigXml.SelectNodes("/configuration/episerver/unifiedFileSystem/mappings/map");
			foreach (XmlNode node in mappingNodes)
			{
				string type = node.Attributes["type"].Value;
				string key = "Mapping" + i++;
				// The type attribute matches by case-insensitive substring, so assembly-qualified
				// names or any casing still match; any other mapping type is kept as Unknown
				// rather than dropped.
				if (type.IndexOf("episerver.filesystem.mapping.simplemapping", 0, StringComparison.OrdinalIgnoreCase) != -1)
				{
					_fileMappings.Add(key, new FileSystemMapping(node, FileSystemType.Mapping, null, string.Empty));
					continue;
				}
				if (type.IndexOf("episerver.filesystem.mapping.pagedirectorymapping", 0, StringComparison.OrdinalIgnoreCase) != -1)
				{
					_fileMappings.Add(key, new FileSystemMapping(node, FileSystemType.PageMapping, null, string.Empty));
					continue;
				}
				_fileMappings.Add(key, new FileSystemMapping(node, FileSystemType.Unknown, null, string.Empty));
			}
		}

		/// <summary>
		/// Creates a DirectoryInfo object for UFS handler location
		/// </summary>
		private DirectoryInfo GetUFSDirectory(XmlNode ufsConfig, ref List<string> errors)
		{
			DirectoryInfo directory;
			string vName = ufsConfig.Attributes["virtualName"].Value;
			FileSystemType ufsType = GetFileSystemType(ufsConfig);
			// virtualShare is required: a missing attribute gives a NullReferenceException and a
			// value other than true or false in any case gives a FormatException.
			if (bool.Parse(ufsConfig.Attributes["virtualShare"].Value))
			{
				//1) virtualShare="true" with data mapped to physical-folder: Map to specified folder
				//  handler virtualShare="true" virtualName="Global/Uploads/"
				//  <customSettings FilePath="\Uploads"/>
				XmlNode customSettings = ufsConfig.SelectSingleNode("customSettings");
				if (customSettings == null)
				{
					// Handlers of unknown type get no message; their null directory makes MapUFS
					// record them as Unknown with an empty path.
					if (ufsType != FileSystemType.Unknown)
						errors.Add(string.Format("Could not map {0} to a physical location. Misses customSettings element", vName));
					return null;
				}
				else if (customSettings.Attributes["PhysicalPath"] != null)
				{
					// PhysicalPath takes precedence over FilePath and is used as given; a relative
					// value resolves against the process's current directory, not the config
					// folder.
					directory = new DirectoryInfo(customSettings.Attributes["PhysicalPath"].Value);
				}
				else if (customSettings.Attributes["FilePath"] != null)
				{
					// FilePath "/Uploads" becomes "\Uploads", then "Uploads", and resolves to
					// <config folder>\Uploads; a leading backslash would make Path.Combine treat
					// it as rooted and drop the config folder.
					string physicalPath = customSettings.Attributes["FilePath"].Value.Replace("/", "\\");
					// Starts with "\" if imported from EPiServer50 XML. Has no effect if not
					if (physicalPath.StartsWith("\\"))
						physicalPath = physicalPath.Substring(1);
					// UFS filepath is relative physical path
					directory = new DirectoryInfo(Path.Combine(Path.GetDirectoryName(Location), physicalPath));
					// The directory is still returned when missing, so ValidateFileSystem also
					// reports it through its own Exists check.
					if (!directory.Exists)
						errors.Add(string.Format("Could not locate physical root for '{0}'. If it is a IIS virtual directory move folder inside application root before migration.", physicalPath));
				}
				else
				{
                    if (ufsType != FileSystemType.Unknown)
                        errors.Add(string.Format("Could not map {0} to a physical location. Misses PhysicalPath/FilePath", vName));
					return null;
				}
			}
			else
			{
				//2) virtualShare="false": Map to folder relative to webroot
				directory = new DirectoryInfo(Path.Combine(Path.GetDirectoryName(Location), vName));
			}
			return directory;
		}


		/// <summary>
		/// EPiServer 4.62 Validates database connection string
		/// </summary>
		public override IList<string> ValidateDBAccess()
		{
            List<String> errors = new List<String>();
                // Only a new migration checks the database; otherwise the list stays empty.
                if (IsNewMigration)
                    errors.AddRange(DataAccess.CreateInstance(this).ValidateDatabase(ConnectionString));
            return errors;
        }

		public override string ConnectionString
		{
			get
			{
                // No fallback applies here: an EPsConnection entry with a value attribute must
                // exist.
                XmlNode connString = WebConfigXml.SelectSingleNode("/configuration/appSettings/add[@key='EPsConnection']");
				return connString.Attributes["value"].Value;
			}
			set { throw new Exception("The method or operation is not implemented."); }
		}

		public override int StartPage
		{
			get 
			{
                // Top-level appSettings are checked first, then the Enterprise section's
                // appSettings; an EPiServerException is thrown only when both lack EPnStartPage,
                // and a non-numeric value makes int.Parse throw.
                XmlNode startPageNode = WebConfigXml.SelectSingleNode("/configuration/appSettings/add[@key='EPnStartPage']");
                if (startPageNode == null)
                {
                    // Fall back to the Enterprise appSettings section
                    startPageNode = WebConfigXml.SelectSingleNode("/configuration/episerver/Enterprise/appSettings/add[@key='EPnStartPage']");
                }
                if (startPageNode == null)
                    throw new EPiServerException("Could not locate appsetting EPnStartPage in 4.62 config file");
				return int.Parse(startPageNode.Attributes["value"].Value);
			}
			set { throw new Exception("The method or operation is not implemented."); }
		}

        public override int RootPage
        {
            get 
            {
                XmlNode rootPageNode = WebConfigXml.SelectSingleNode("/configuration/appSettings/add[@key='EPnRootID']");

                // Absent keys give fixed defaults, 1 for the root page here and 2 for the
                // wastebasket below; present values must parse as integers.
                if (rootPageNode != null)
                {
                    return int.Parse(rootPageNode.Attributes["value"].Value);
                }
                else
                {
                    return 1;
                }
            }
            set { throw new Exception("The method or operation is not implemented."); }
        }

        public override int WasteBasket
        {
            get
            {
                XmlNode wasteBasketNode = WebConfigXml.SelectSingleNode("/configuration/appSettings/add[@key='EPnWastebasketID']");

                if (wasteBasketNode != null)
                {
                    return int.Parse(wasteBasketNode.Attributes["value"].Value);
                }
                else
                {
                    return 2;
                }
            }
            set { throw new Exception("The method or operation is not implemented."); }
        }

        public override string RootDir
        {
            get
            {
                XmlNode rootDirNode = WebConfigXml.SelectSingleNode("/configuration/appSettings/add[@key='EPsRootDir']");
                // Absent keys give fixed defaults here and in EditDir and AdminDir; present values
                // are returned unchanged, with no slash normalization.
                if (rootDirNode == null)
                    return "/";
                return rootDirNode.Attributes["value"].Value;
            }
        }

        public string EditDir
        {
            get
            {
                XmlNode node = WebConfigXml.SelectSingleNode("/configuration/appSettings/add[@key='EPsEditDir']");
                if (node == null)
                    return "edit/";
                return node.Attributes["value"].Value;
            }
        }

        public string AdminDir
        {
            get
            {
                XmlNode node = WebConfigXml.SelectSingleNode("/configuration/appSettings/add[@key='EPsAdminDir']");
                if (node == null)
                    return "admin/";
                return node.Attributes["value"].Value;
            }
        }

		public override bool IsOracle
		{
            get 
            {
                XmlNode dbClientNode = WebConfigXml.SelectSingleNode("/configuration/appSettings/add[@key='EPsDatabaseClient']");
                // Only a value equal to "oracle" in any case counts; a missing key or any other
                // client name gives false.
                if (dbClientNode != null && string.Equals(dbClientNode.Attributes["value"].Value, "oracle", StringComparison.OrdinalIgnoreCase))
                    return true;
				return false;
			}
		}

		public override string SiteUrl
		{
			get
			{
				XmlNode siteUrlNode = WebConfigXml.SelectSingleNode("/configuration/appSettings/add[@key='EPsHostUrl']");
				// A missing EPsHostUrl gives an empty string, whereas the CMS config reads siteUrl
				// as a required attribute.
				if (siteUrlNode == null)
					return string.Empty;
				return siteUrlNode.Attributes["value"].Value;
			}
		}

		/// <summary>
		/// Maps a UFS handler and path to the new 50 syntax and adds it to a collection of mappings
		/// </summary>
		private bool MapUFS(XmlNode ufsNode, DirectoryInfo dir)
		{
			bool isValidMapping = false;
			
			string vName = ufsNode.Attributes["virtualName"].Value;
			// The customFileSummary path is made local by CreatePhysicalPath; without the
			// attribute the template is empty.
			string customFileSummaryTemplate = ufsNode.Attributes["customFileSummary"] != null ? CreatePhysicalPath(ufsNode.Attributes["customFileSummary"].Value) : string.Empty;
			// Nativefilesystem
			FileSystemType fsType = GetFileSystemType(ufsNode);
			// Native and versioning handlers are stored only with a resolved directory and only
			// they count as valid; every other handler is stored as Unknown under its virtual
			// name, with an empty path when dir is null.
			switch (fsType)
			{
				case FileSystemType.Native:
					if (dir != null)
					{
						_fileMappings.Add(vName, new FileSystemMapping(ufsNode, FileSystemType.Native, dir.FullName, customFileSummaryTemplate));
						isValidMapping = true;
					}
					break;
					// Versioningfilesystem
				case FileSystemType.Versioning:
					if (dir != null)
					{
						_fileMappings.Add(vName, new FileSystemMapping(ufsNode, FileSystemType.Versioning, dir.FullName, customFileSummaryTemplate));
						isValidMapping = true;
					}
					break;
				default:
					_fileMappings.Add(vName, new FileSystemMapping(ufsNode, FileSystemType.Unknown, dir != null ? dir.FullName : string.Empty, customFileSummaryTemplate));
					isValidMapping = false;
					break;
			}
			return isValidMapping;
		}

		private FileSystemType GetFileSystemType(XmlNode ufsNode)
		{
			FileSystemType fsType = FileSystemType.Unknown;
			string ufsType = ufsNode.Attributes["type"].Value;
			// Native is tested first, then versioning, both by case-insensitive substring;
			// anything matching neither stays Unknown.
			if (ufsType.IndexOf("episerver.filesystem.handler.nativefilesystem", 0, StringComparison.OrdinalIgnoreCase) != -1)
				fsType = FileSystemType.Native;
			else if (ufsType.IndexOf("episerver.filesystem.handler.versioningfilesystem", 0, StringComparison.OrdinalIgnoreCase) != -1)
				fsType = FileSystemType.Versioning;
			return fsType;
		}

		/// <summary>
		/// Make a hard coded path a full local path
		/// </summary>
		/// <param name="virtualPath">Full or partial physical path</param>
		private string CreatePhysicalPath(string virtualPath)
		{
			// strip leading ~
			if (virtualPath.StartsWith("~"))
				virtualPath = virtualPath.Substring(1);

			// Example: "~/Templates/summary.xml" loses the tilde and slash and becomes <config
			// folder>\Templates/summary.xml; a value without a leading slash, such as a drive
			// path, is returned unchanged.
			if (virtualPath.StartsWith(@"/")) // Relative to web root
				virtualPath = Path.Combine(Path.GetDirectoryName(Location), virtualPath.Substring(1));
			
			return virtualPath;
		}

		/// <summary>
		/// Builds a detached handler element in WebConfigXml's document. virtualShare is false, so
		/// the folder resolves under the web root, and pageDirectory is "True" or "False" from
		/// bool.ToString. The element is never appended to the config and only serves as the
		/// mapping's ConfigNode.
		/// </summary>
		private XmlNode CreateUploadMapping(string virtualName, bool isPageFolder)
		{
            XmlElement ufsNode = WebConfigXml.CreateElement("handler");
			ufsNode.Attributes.Append(CreateAttribute("pageDirectory",isPageFolder.ToString()));
			ufsNode.Attributes.Append(CreateAttribute("virtualShare", "false"));
			ufsNode.Attributes.Append(CreateAttribute("virtualName", virtualName));
			ufsNode.Attributes.Append(CreateAttribute("type", "EPiServer.FileSystem.Handler.NativeFileSystem,EPiServer"));
			return ufsNode;
		}
        
        private XmlAttribute CreateAttribute(string name, string value)
        {
            XmlAttribute att = WebConfigXml.CreateAttribute(name);
            att.Value = value;
            return att;
        }

        public override String UiUrl
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }

        public override String UtilUrl
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }
	}
}
