using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace EPiServer.Migration
{
	/// <summary>
	/// Class handling web.config files for migrated sites
	/// </summary>
    public class WebConfigHandler
    {
        private WebConfig4 _sourceConfig;
        private WebConfigCMS _targetConfig;
        private bool _newMigration;

        public WebConfigHandler(WebConfig4 sourceConfig, WebConfigCMS targetConfig)
        {
            _sourceConfig = sourceConfig;
            _targetConfig = targetConfig;
        }

        /// <summary>
        /// The web.config of the source EPiServer CMS 4 installation
        /// </summary>
        public WebConfig4 SourceConfig
        {
            get { return _sourceConfig; }
        }

        /// <summary>
        /// The web.config of the target EPiServer CMS installation (that will be created if not already existing)
        /// </summary>
        public WebConfigCMS TargetConfig
        {
            get { return _targetConfig; }
        }

        /// <summary>
        /// Gets a value indicating whether this is a new migration or a resume
        /// </summary>
        public bool NewMigration
        {
            get { return _newMigration;  }
        }

        /// <summary>
        /// Validates the source and target web.config files, will replace the target with default one if it's a new migration. Must be called before using other methods.
        /// </summary>
        public ValidationResult Validate(bool newMigration)
        {
            var result = new ValidationResult();
            
            //store this variable temporary so we can evaluate if source web.config should be replaced with empty
            _newMigration = newMigration;
            
            result.SourceErrors = SourceConfig.Validate(newMigration);
            result.TargetErrors = TargetConfig.Validate(newMigration);

			//check for file system types that are not known and give a warning
        	foreach (var item in SourceConfig.FileSystems)
			{
				if (item.Value.FileSystemType == FileSystemType.Unknown)
				{
					result.Warnings.Add(string.Format("Unknown filesystem type for root {0}, use event MigrationEvents.MigrateCustomFileSystem to handle migration", item.Key));
				}
			}

            // Warnings about unknown file system types do not make the result invalid.
            result.Valid = (result.SourceErrors.Count == 0 && result.TargetErrors.Count == 0);

            return result;
        }

        /// <summary>
        /// Creates the default element for a vpp element
        /// </summary>
        /// <param name="ufsMapping">The source filesystem mapping to migrate</param>
        /// <param name="implementingType">The assembly qualified type for the VPP implementation</param>
        /// <returns>A new XmlElement</returns>
        public XmlElement GetDefaultVPPElement(FileSystemMapping ufsMapping, string implementingType)
        {
            var element =
                TargetConfig.WebConfigXml.CreateElement("add", "http://EPiServer.Configuration.EPiServerSection");
            // A mapping without a virtualName attribute throws here. The value feeds virtualPath
            // ("~/Docs/"), name ("SiteDocs") and physicalPath.
            var virtualName = ufsMapping.ConfigNode.Attributes["virtualName"].Value;
            element.Attributes.Append(CreateVppAttribute("showInFileManager", "true"));
            element.Attributes.Append(CreateVppAttribute("virtualName", virtualName));
            element.Attributes.Append(CreateVppAttribute("virtualPath", "~/" + virtualName + "/"));
            element.Attributes.Append(CreateVppAttribute("bypassAccessCheck", "false"));
            element.Attributes.Append(CreateVppAttribute("name", "Site" + virtualName));
            element.Attributes.Append(CreateVppAttribute("type", implementingType));
        	element.Attributes.Append(CreateVppAttribute("physicalPath", GetPhysicalPath(ufsMapping)));

			XmlNode customSettings = ufsMapping.ConfigNode.SelectSingleNode("customSettings");
			// maxVersions is copied only when the source sets MaxVersions under customSettings.
			// Otherwise the attribute is left off.
			if (customSettings != null && customSettings.Attributes["MaxVersions"] != null)
			{
				element.Attributes.Append(CreateVppAttribute("maxVersions", customSettings.Attributes["MaxVersions"].Value));
			}
			return element;
        }

        /// <summary>
        /// Creates a new attribute
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <returns>An attribute with the given name and value</returns>
        public XmlAttribute CreateVppAttribute(string name, string value)
        {
            var attribute = TargetConfig.WebConfigXml.CreateAttribute(name);
            attribute.Value = value;
            return attribute;
        }

        /// <summary>
        /// Add a vpp configuration to the target web config
        /// </summary>
        /// <param name="vppConfiguration">The vpp node to add</param>
        public void AddVirtualPathProviderNode(XmlElement vppConfiguration)
        {
            TargetConfig.VppRootNode.AppendChild(vppConfiguration);
        }

        /// <summary>
        /// Resets byPassAccessCheck to false for page folders that did not fail migration
        /// </summary>
        /// <param name="failedConversions"></param>
        internal void ResetByPassAccessCheck(List<string> failedConversions)
        {
            TargetConfig.ResetBypassAccessCheck(failedConversions);
        }

        /// <summary>
        /// Gets the physical path for a filesystem mapping
        /// </summary>
        /// <param name="fileSystemMapping"></param>
        /// <returns></returns>
        public string GetPhysicalPath(FileSystemMapping fileSystemMapping)
        {
        	string proposedPath;
			// A prefix test against the source site folder ending in a separator, so a sibling
			// folder whose name merely starts with the same text does not count as below the site.
			if ((fileSystemMapping.PhysicalRoot + Path.DirectorySeparatorChar).StartsWith(Path.GetDirectoryName(SourceConfig.Location) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        	{
        		// filesystem is below the source site folder, use the same structure in the target site folder
				proposedPath = Path.Combine(TargetConfig.PhysicalVppRoot, fileSystemMapping.ConfigNode.Attributes["virtualName"].Value);
        	}
        	else
        	{
        		// filesystem is outside the source site folder, create new folder next to the original
        		var physicalRootInfo = new DirectoryInfo(fileSystemMapping.PhysicalRoot);
        		var convertedDirName = physicalRootInfo.Name + "_Converted";
        		// Parent is null when the physical root is a drive root, so this line throws for
        		// such a mapping.
        		proposedPath = Path.Combine(physicalRootInfo.Parent.FullName, convertedDirName);
				
			}

			//Physcial path should not exist, if it does append a number starting at 1
			DirectoryInfo proposedPathInfo = new DirectoryInfo(proposedPath);
			int i = 1;
			// Each pass tries the next numbered variant, e.g. "D:\Files_Converted" exists, so
			// "D:\Files_Converted_1", then "_2", until a folder that does not exist is found. The
			// loop only checks existence and creates nothing.
			while (proposedPathInfo.Exists)
			{
				proposedPathInfo = new DirectoryInfo(String.Format("{0}_{1}", proposedPath, i.ToString()));
				i++;
			}
			return proposedPathInfo.FullName;
        }

		/// <summary>
		/// Create VPP mappings for filesystems
		/// </summary>
		internal void CreateVppMappings()
		{
			// Unified VPP entries are cleared before any are added, so running this again rebuilds
			// them rather than duplicating them.
			TargetConfig.ClearUnifiedVpps();
			
			// create userfiles first
			foreach (var fileSystem in SourceConfig.FileSystems)
			{
				switch (fileSystem.Value.FileSystemType)
				{
					case FileSystemType.Native:
						CreateVppConfiguration(fileSystem.Value, false);
						CreateStaticFileHandlerMapping(fileSystem.Key);
						break;
					case FileSystemType.Versioning:
						CreateVppConfiguration(fileSystem.Value, true);
						CreateStaticFileHandlerMapping(fileSystem.Key);
						break;
					case FileSystemType.Mapping:
						break;
					case FileSystemType.PageMapping:
						break;
					default:
						var migrationArgs = new MigrationFileSystemEventArgs(MigrationEngine.CurrentContext, fileSystem.Key, fileSystem.Value);
						// Only when an event handler reports success does the root get a static
						// file mapping. Otherwise it is logged and left out of the target
						// configuration.
						if (MigrationEngine.CurrentContext.Events.Fire_MigrateUnknownFileSystem(null, migrationArgs))
						{
							CreateStaticFileHandlerMapping(fileSystem.Key);
							MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, String.Format("Migrated custom filesystem with root {0}", fileSystem.Key));
						}
						else
						{
							MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, String.Format("Custom filesystem with root {0} was not migrated", fileSystem.Key));
						}
						break;
				}
			}

			// create mappings
			foreach (var fileSystem in SourceConfig.FileSystems)
			{
				switch (fileSystem.Value.FileSystemType)
				{
					case FileSystemType.Mapping:
					case FileSystemType.PageMapping:
						CreateMappingVppConfiguration(fileSystem.Key, fileSystem.Value);
						break;
				}
			}
		}

		/// <summary>
		/// Create mapping CMS 5 providers
		/// </summary>
		/// <param name="virtualName"></param>
		/// <param name="fileSystemMapping"></param>
		private void CreateMappingVppConfiguration(string virtualName, FileSystemMapping fileSystemMapping)
		{
			var element =
				TargetConfig.WebConfigXml.CreateElement("add", "http://EPiServer.Configuration.EPiServerSection");
				
			element.Attributes.Append(CreateVppAttribute("toPath", AssureVirtualPathFormat(fileSystemMapping.ConfigNode.Attributes["toPath"].Value)));
			element.Attributes.Append(CreateVppAttribute("fromPath", AssureVirtualPathFormat(fileSystemMapping.ConfigNode.Attributes["fromPath"].Value)));
			element.Attributes.Append(CreateVppAttribute("name", virtualName));
			if (fileSystemMapping.FileSystemType == FileSystemType.Mapping)
			{
				// Both mapping types use providers from the EPiServer.Legacy4 assembly.
				element.Attributes.Append(CreateVppAttribute("type", "EPiServer.Web.Hosting.VirtualPathMappingProvider,EPiServer.Legacy4"));
			}
			else
			{
				element.Attributes.Append(CreateVppAttribute("type", "EPiServer.Web.Hosting.VirtualPathPageMappingProvider,EPiServer.Legacy4"));
			}
			AddVirtualPathProviderNode(element);
		}

		/// <summary>
		/// Make sure that paths start with ~/ and end with /, this will ensure that web config is valid
		/// </summary>
		/// <param name="virtualPath"></param>
		/// <returns></returns>
		private string AssureVirtualPathFormat(string virtualPath)
		{
			// For example, "Docs" becomes "~/Docs/" and "/Docs" becomes "~/Docs/".
			if (!virtualPath.StartsWith("~/"))
			{
				if (virtualPath.StartsWith("/"))
				{
					virtualPath = "~" + virtualPath;
				}
				else
				{
					virtualPath = "~/" + virtualPath;
				}
			}
			return System.Web.VirtualPathUtility.AppendTrailingSlash(virtualPath);
		}

		/// <summary>
		/// Converts a CMS 4 style user file system to a CMS5 style VPP setting
		/// </summary>
		/// <param name="fileSystemMapping"></param>
		/// <param name="versioning"></param>
		private void CreateVppConfiguration(FileSystemMapping fileSystemMapping, bool versioning)
		{
			bool isPageDirectory = false;
			// A missing or unparsable pageDirectory value leaves isPageDirectory false.
			Boolean.TryParse(fileSystemMapping.ConfigNode.Attributes["pageDirectory"]?.Value, out isPageDirectory);
			var virtualName = fileSystemMapping.ConfigNode.Attributes["virtualName"].Value;

			//Write new vpp config in target web.config
			var element = GetDefaultVPPElement(fileSystemMapping, "EPiServer.Web.Hosting.VirtualPathVersioningProvider,EPiServer");
			//by defult we don't require any specific permissions to UserFiles folders...
			if(!versioning)
				element.Attributes["bypassAccessCheck"].Value = "true";
			if (isPageDirectory)
			{
				element.Attributes["showInFileManager"].Value = "false";
				// The page folder provider is named "Site" + virtualName, which matches the name
				// attribute that GetDefaultVPPElement writes.
				TargetConfig.SiteSettingsNode.Attributes["pageFolderVirtualPathProvider"].Value = "Site" + virtualName;
			}

			if (!String.IsNullOrEmpty(fileSystemMapping.FileSummary))
			{
				var summaryFile = new FileInfo(fileSystemMapping.FileSummary);
				if(summaryFile.Exists)
				{
					// Clearing attributes such as read-only lets the copy below overwrite an
					// earlier copy at the target.
					File.SetAttributes(summaryFile.FullName, FileAttributes.Normal);
					summaryFile.CopyTo(Path.Combine(MigrationEngine.ConfigurationHandler.TargetConfig.SiteLocation, summaryFile.Name), true);
				}
				// The attribute is written even when the summary file does not exist, pointing at
				// the site root by file name.
				element.Attributes.Append(CreateVppAttribute("customFileSummary", "~/" + summaryFile.Name));
			}

			AddVirtualPathProviderNode(element);

			//Keep track of created file systems
			TargetConfig.FileSystems.Add(virtualName, new FileSystemMapping(element, versioning ? FileSystemType.Versioning : FileSystemType.Native, element.Attributes["physicalPath"].Value, fileSystemMapping.FileSummary));
		}

		/// <summary>
		/// Adds a static file handler mapping to the target web.config. This will make sure a static file is served without authentication.
		/// </summary>
		/// <param name="virtualPath"></param>
		private void CreateStaticFileHandlerMapping(string virtualPath)
		{
			TargetConfig.AddStaticFileMapping(virtualPath);
		}

    }
}
