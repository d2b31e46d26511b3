/*
 * Reads and edits a newer-format site configuration. This covers the first site's siteSettings,
 * the virtual path providers in the namespaced episerver section, static-file location elements,
 * workflow service entries and a connectionStrings.config beside the site. Most members re-query
 * WebConfigXml on each access through QueryEpiServerSection and change the in-memory document
 * directly; only the ConnectionString setter saves a file itself. ValidateFileSystem sets
 * PhysicalVppRoot from the Documents provider and checks modify rights. ValidateSiteAccess
 * requests the live site and checks its main assembly in a throwaway AppDomain. Further helpers
 * adjust providers and static-file locations around a migration run.
 */
using System;
using System.Configuration;
using System.Collections;
using System.Xml;
using System.Xml.XPath;
using System.Collections.Generic;
using System.IO;
using EPiServer.PlugIn;
using System.Security.Policy;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Reflection;

namespace EPiServer.Migration
{
	/// <summary>
	/// The 5/TNG site config
	/// </summary>
	[Serializable]
	public class WebConfigCMS : WebConfig
	{ 
		#region Member variables
		// Stuff that is handled in a special fashion / can not be directly accessed in xml file
		private string _physicalVppRoot;
		/// <summary>
		/// Null until IsIIS7 is first read, then holds whether system.webServer/modules exists.
		/// </summary>
		private bool? _isIIS7;
		/// <summary>
		/// Location element built once and handed out only as clones, so callers can change the
		/// path without altering it.
		/// </summary>
		private XmlNode _vppStaticFileTemplate;
		#endregion

		#region Construction and validation

		public WebConfigCMS(string location): base(location) { }

		/// <summary>
		/// Validates the configured 'Documents' VPP and that the migration user has modify rights to its parent folder
		/// </summary>
		public override IList<string> ValidateFileSystem()
		{
			List<string> errors = new List<string>();
			_fileMappings = new Dictionary<string, FileSystemMapping>(StringComparer.OrdinalIgnoreCase);
			// For an existing migration nothing is checked and PhysicalVppRoot keeps its previous
			// value, though _fileMappings is still reset.
			if (IsNewMigration)
			{
				XmlNodeList vppNodes =
				QueryEpiServerSection("epi:episerver/epi:virtualPath/epi:providers/epi:add[@virtualName='Documents']");

				if (vppNodes.Count == 0)
				{
					errors.Add("There must be a vpp specified with virtualName='Documents'. That is used to decide physical VPP root folder");
					return errors;
				}

				if (StaticFileLocationTemplate == null)
				{
					errors.Add("There must be a location tag specified with path='Documents' that has a httpHandler mapping to EPiServer.Web.StaticFileHandler.That is used to create Static file mappings");
				}
				// The physical VPP root is the parent folder of the Documents VPP
				_physicalVppRoot = Path.GetDirectoryName(Environment.ExpandEnvironmentVariables(vppNodes[0].Attributes["physicalPath"].Value));
				// Only the first Documents provider counts; physicalPath C:\VPP\Site\Documents
				// gives root C:\VPP\Site, whose rules, inherited ones included, must grant Modify.
				DirectoryInfo repository = new DirectoryInfo(_physicalVppRoot);
				AuthorizationRuleCollection collection = repository.GetAccessControl().GetAccessRules(true, true, typeof(NTAccount));
				if (!HasFileSystemRights(collection, FileSystemRights.Modify))
					errors.Add(string.Format("Migration user must have modify rights to '{0}'", repository.FullName));
			}
			return errors;
		}
		/// <summary>
		/// No database validation is performed for the CMS config
		/// </summary>
		/// <returns>An empty list</returns>
		public override IList<string> ValidateDBAccess()
		{
			var errors = new List<string>();
			return errors;
		}

		public override IList<string> ValidateSiteAccess()
		{
			var errors =new List<string>();
			try
			{
				// SiteUrl comes from siteSettings; any exception, including a malformed URL
				// rejected by new Uri, becomes one message and the assembly check still runs.
				SiteRequestSupport.MakeSiteGetRequest(new Uri(SiteUrl));
			}
			catch (Exception ex)
			{
				errors.Add("Target site failed to respond, reason: " + ex.Message);
			}

			//verify episerver5 assemblies by loading them in a new appdomain
			AppDomainSetup ads = new AppDomainSetup();
			ads.ApplicationBase = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			ads.PrivateBinPath = "bin";
			AppDomain testDomain = AppDomain.CreateDomain("testDomain", null, ads);
			// The finally block unloads the test domain even when creating or calling
			// VerifyAssemblies throws.
			try
			{
				var objHandle = testDomain.CreateInstance("EPiServer.MigrationEngine", "EPiServer.Migration.VerifyAssemblies");
				var verifyAssemblies = objHandle.Unwrap() as VerifyAssemblies;
				// The site's bin\episerver.dll path is built from SiteLocation; a non-empty result
				// is an error message.
				var result = verifyAssemblies.LoadAssemblyFromPath(Path.Combine(SiteLocation + "\\", "bin\\episerver.dll"), 5, 2, 375, 7);
				if (!string.IsNullOrEmpty(result))
					errors.Add(result);
			}
			finally
			{
				AppDomain.Unload(testDomain);
			}
			return errors;
		}

		#endregion

		#region CMS specific public interface



		/// <summary>
		/// Gets/Sets start page id for currently selected site
		/// </summary>
		public override int StartPage
		{
			get
			{
				// Site values read from and write to the first siteSettings element; a missing
				// attribute makes these accessors throw instead of defaulting, and the setters
				// change only the in-memory document.
				return int.Parse(SiteSettingsNode.Attributes["pageStartId"].Value);
			}
			set
			{
				SiteSettingsNode.Attributes["pageStartId"].Value = value.ToString();
			}
		}

		public override int RootPage
		{
			get
			{
                return int.Parse(SiteSettingsNode.Attributes["pageRootId"].Value);
			}
			set
			{
				SiteSettingsNode.Attributes["pageRootId"].Value = value.ToString();
			}
		}

		public override int WasteBasket
		{
			get
			{
                return int.Parse(SiteSettingsNode.Attributes["pageWastebasketId"].Value);
			}
			set
			{
				SiteSettingsNode.Attributes["pageWastebasketId"].Value = value.ToString();
			}
		}

		public override string ConnectionString
		{
			get
			{
				XmlDocument cfg = new XmlDocument();
				// The file is loaded fresh on every get from SiteLocation, independent of
				// WebConfigXml, so edits made by the setter are seen immediately.
				string filePath = Path.Combine(SiteLocation, "connectionStrings.config");
				cfg.Load(filePath);
				// The entry name depends on the source configuration's IsOracle, not on this
				// config, so EPiServerDB_oracle is read whenever the source site uses Oracle.
				string xpath = string.Format("/connectionStrings/add[@name='{0}']", MigrationEngine.ConfigurationHandler.SourceConfig.IsOracle ? "EPiServerDB_oracle" : "EPiServerDB");
				XmlNode node = cfg.SelectSingleNode(xpath);
				return node.Attributes["connectionString"].Value;
			}
			set
			{
				XmlDocument cfg = new XmlDocument();
				string filePath = Path.Combine(SiteLocation, "connectionStrings.config");
				cfg.Load(filePath);
				string xpath = string.Format("/connectionStrings/add[@name='{0}']", MigrationEngine.ConfigurationHandler.SourceConfig.IsOracle ? "EPiServerDB_oracle" : "EPiServerDB");
				XmlNode node = cfg.SelectSingleNode(xpath);
				node.Attributes["connectionString"].Value = value;

				// OraAspNetConString, when present, receives the same string, and the setter then
				// saves connectionStrings.config itself.
				xpath = "/connectionStrings/add[@name='OraAspNetConString']";
				XmlNode nodeAspNetConString = cfg.SelectSingleNode(xpath);
				if (nodeAspNetConString != null)
				{
					nodeAspNetConString.Attributes["connectionString"].Value = value;
				}
				cfg.Save(filePath);
			}


		}
        public XmlNode AdoPersistenceService
        {
            get
            {
                // Matched on the exact type attribute text under the document element; a type
                // string written any other way gives null.
                string xpath = "workflowRuntime/Services/add[@type='WFTools.Services.Persistence.Ado.AdoPersistenceService, EPiServer.WFTools.Services,Culture=neutral']";
                return WebConfigXml.DocumentElement.SelectSingleNode(xpath);
            }
        }

        public XmlNode AdoWorkBatchService
        {
            get
            {
                string xpath = "workflowRuntime/Services/add[@type='WFTools.Services.Batching.Ado.AdoWorkBatchService, EPiServer.WFTools.Services']";
                return WebConfigXml.DocumentElement.SelectSingleNode(xpath);
            }
        }

        /// <summary>
        /// Each service entry that exists must carry a ConnectionString attribute, which is
        /// overwritten; absent services are skipped.
        /// </summary>
        public void UpdateOracleConnectionStringsInWebConfig(string connectionString)
        {
            if (AdoPersistenceService != null)
                AdoPersistenceService.Attributes["ConnectionString"].Value = connectionString;
            if (AdoWorkBatchService != null)
                AdoWorkBatchService.Attributes["ConnectionString"].Value = connectionString;
        }

		public override string SiteUrl
		{
			get
			{
				// Required attribute; ValidateSiteAccess turns it into a Uri.
				return SiteSettingsNode.Attributes["siteUrl"].Value;
			}
		}

		/// <summary>
		/// Gets/Sets the delay for the Lazy indexer
		/// </summary>
		public TimeSpan LazyIndexerDelay
		{
			get
			{
				try
				{
					// A missing attribute gives 20 seconds, and so does a value TimeSpan.Parse
					// rejects, through the catch; "00:01:00" gives one minute.
					TimeSpan result = 
						SiteSettingsNode.Attributes["indexingDelayAfterPublish"] != null
						? 
						TimeSpan.Parse(SiteSettingsNode.Attributes["indexingDelayAfterPublish"].Value)
						:
						new TimeSpan(0, 0, 20);

					return result;
				}
				catch (Exception)
				{ 
				    // Fall back to the default delay if the value cannot be parsed
					return new TimeSpan(0, 0, 20);
				}
			}
			set
			{
				// The attribute must already exist; TimeSpan.ToString writes values such as
				// 00:00:30, which the getter parses back.
				SiteSettingsNode.Attributes["indexingDelayAfterPublish"].Value = value.ToString();
			}
		}
		#endregion

		#region CMS specific internal interface

		/// <summary>
		/// The target folder on the target fileserver
		/// </summary>
		public string PhysicalVppRoot
		{
			get
			{
				return _physicalVppRoot;
			}
			set
			{
				_physicalVppRoot = value;
			}
		}

		/// <summary>
		/// Gets VPP providers containing virtual and physiscal mappings
		/// </summary>
		public XmlNode VppRootNode
		{
			get
			{
				XmlNodeList siteNodes = QueryEpiServerSection("epi:episerver/epi:virtualPath/epi:providers");
				// Only the first providers element is used; its parent is the virtualPath element
				// that the illegal-characters helpers edit.
				return siteNodes[0];
			}
		}

		/// <summary>
		/// Gets the selected sites node
		/// </summary>
		public XmlNode SiteSettingsNode
		{
			get
			{
				XmlNodeList siteNodes = QueryEpiServerSection("epi:episerver/epi:sites/epi:site/epi:siteSettings");
				return siteNodes[0];
			}
		}

		/// <summary>
		/// Adds a location tag denoting static file mapping for specified path in web.config
		/// </summary>
		/// <param name="virtualPath"></param>
		public void AddStaticFileMapping(string virtualPath)
		{
			// Nothing is added when a location with this path exists, so repeated calls add one
			// element; otherwise a fresh template clone gets the path and is appended at the end
			// of the document element.
			string query = string.Format("location[@path='{0}']", virtualPath);
			if (WebConfigXml.DocumentElement.SelectSingleNode(query) == null)
			{
				XmlNode newLocationNode = StaticFileLocationTemplate;
				newLocationNode.Attributes["path"].Value = virtualPath;

				WebConfigXml.DocumentElement.AppendChild(newLocationNode);
			}
		}

		/// <summary>
		/// Removes all previous VPP mappings and staticfile maps
		/// </summary>
		internal void ClearUnifiedVpps()
		{
			List<string> unmodifiedVppMappings = new List<string>();
			List<XmlNode> removeNodes = new List<XmlNode>();
			foreach (XmlNode node in VppRootNode.ChildNodes)
			{
				if (string.Equals("add", node.Name))
				{
					string providerType = node.Attributes["type"].Value;
					// Every provider except the non-unified type is removed; its virtualPath must
					// look like ~/Files/, since dropping two leading and one trailing character
					// gives "Files", and a value shorter than three characters makes Substring
					// throw.
					if (!string.Equals(providerType, "EPiServer.Web.Hosting.VirtualPathNonUnifiedProvider,EPiServer", StringComparison.OrdinalIgnoreCase))
					{
						removeNodes.Add(node);
						if (node.Attributes["virtualPath"] != null)
						{
							string vppPath = node.Attributes["virtualPath"].Value;
							if (!string.IsNullOrEmpty(vppPath))
							{
								// Vpp mapping are like ~/Files/ clear it to "Files"
								unmodifiedVppMappings.Add(vppPath.Substring(2, vppPath.Length - 3));
							}
						}
					}
				}
			}

			// Nodes are collected first and removed afterwards, because removing children while
			// enumerating ChildNodes would disturb the iteration.
			foreach (XmlNode removeNode in removeNodes)
			{
				VppRootNode.RemoveChild(removeNode);
			}

			// The trimmed names match the location path values, so their static file mappings are
			// removed as well.
			ClearPreviousStaticFileMappings(unmodifiedVppMappings);
		}


		/// <summary>
		/// Removes previously configured static file mappings
		/// </summary>
		/// <param name="locations">Path property of location tag</param>
		private void ClearPreviousStaticFileMappings(IList<string> locations)
		{

			foreach (string virtualPath in locations)
			{
				string query = string.Format("location[@path='{0}']", virtualPath);
				XmlNode existingNode = WebConfigXml.DocumentElement.SelectSingleNode(query);
				if (existingNode != null)
				{
					WebConfigXml.DocumentElement.RemoveChild(existingNode);
				}
			}
		}

		/// <summary>
		/// Resets bypassAccessCheck attribute on versioning VPPs whose conversion did not fail
		/// </summary>
		/// <param name="failedConversions"></param>
		internal void ResetBypassAccessCheck(List<string> failedConversions)
		{
			// Only providers whose type text matches exactly are touched; names in
			// failedConversions keep their current bypassAccessCheck, every other one gets false
			// and must already have that attribute.
			XmlNodeList vppNodes = QueryEpiServerSection("epi:episerver/epi:virtualPath/epi:providers/epi:add[@type='EPiServer.Web.Hosting.VirtualPathVersioningProvider,EPiServer']");
			foreach (XmlNode vpp in vppNodes)
			{
				string virtualName = vpp.Attributes["virtualName"].Value;
				if (!failedConversions.Contains(virtualName))
				{
					vpp.Attributes["bypassAccessCheck"].Value = "false";
				}
			}
		}

		/// <summary>
		/// Clears the illegalCharactersRegex so that folder names allowed in 4.62 
		/// do not cause errors in 5
		/// </summary>
		internal void BypassIllegalCharactersCheck()
		{
			// The attribute goes on the virtualPath element, the parent of providers; creating it
			// when absent and then clearing it leaves illegalCharactersRegex="" in the config.
			if (VppRootNode.ParentNode.Attributes["illegalCharactersRegex"] == null)
				VppRootNode.ParentNode.Attributes.Append(WebConfigXml.CreateAttribute("illegalCharactersRegex"));

			VppRootNode.ParentNode.Attributes["illegalCharactersRegex"].Value = "";
		}

		/// <summary>
		/// Removes the illegalCharactersRegex attribute on migration failure
		/// </summary>
		internal void ResetIllegalCharactersCheck()
		{
			// The attribute is removed outright, not returned to a value it had before
			// BypassIllegalCharactersCheck cleared it.
			XmlAttribute attrib = VppRootNode.ParentNode.Attributes["illegalCharactersRegex"];
			if (attrib != null)
				VppRootNode.ParentNode.Attributes.Remove(attrib);
		}

		/// <summary>
		/// Gets the template xml for a staticfile location.
		/// StaticFile handler settings specified on location path="Documents" is used as an example 
		/// </summary>
		internal XmlNode StaticFileLocationTemplate
		{
			get
			{
				if (_vppStaticFileTemplate == null)
				{
					// An existing Documents location is copied with its handlers, and
					// AddStaticFileMapping later rewrites only its path.
					XmlNode createTemplateFrom = WebConfigXml.DocumentElement.SelectSingleNode("location[@path='Documents']");
					if (createTemplateFrom != null)
					{
						_vppStaticFileTemplate = createTemplateFrom.Clone();
					}
					else
					{
						// Hard code a template if location node does not exist
						XmlElement templateNode = WebConfigXml.CreateElement("location");
						templateNode.Attributes.Append(CreateAttribute("path", "Documents"));
                        // Configs with system.webServer/modules get system.webServer/handlers with
                        // named entries; others get system.web/httpHandlers whose entries carry
                        // validate="true".
                        XmlElement systemWeb = WebConfigXml.CreateElement(IsIIS7 ? "system.webServer" : "system.web");
                        XmlElement httpHandlers = WebConfigXml.CreateElement(IsIIS7 ? "handlers" : "httpHandlers");
						XmlElement httpHandler = WebConfigXml.CreateElement("add");
						if (IsIIS7)
                            httpHandler.Attributes.Append(CreateAttribute("name", "wildcard"));
						httpHandler.Attributes.Append(CreateAttribute("path", "*")); 
						httpHandler.Attributes.Append(CreateAttribute("verb", "*")); 
						httpHandler.Attributes.Append(CreateAttribute("type", "EPiServer.Web.StaticFileHandler, EPiServer"));
                        if (!IsIIS7)
                            httpHandler.Attributes.Append(CreateAttribute("validate", "true"));
                        httpHandlers.AppendChild(httpHandler);
						
						httpHandler = WebConfigXml.CreateElement("add");
						if (IsIIS7)
                            httpHandler.Attributes.Append(CreateAttribute("name", "webresources"));
						httpHandler.Attributes.Append(CreateAttribute("path","WebResource.axd")); 
						httpHandler.Attributes.Append(CreateAttribute("verb","GET")); 
						httpHandler.Attributes.Append(CreateAttribute("type", "System.Web.Handlers.AssemblyResourceLoader"));
                        if (!IsIIS7)
                            httpHandler.Attributes.Append(CreateAttribute("validate", "true"));
                        httpHandlers.AppendChild(httpHandler);
						systemWeb.AppendChild(httpHandlers);
                        templateNode.AppendChild(systemWeb);
						XmlElement staticFile = WebConfigXml.CreateElement("staticFile");
						staticFile.Attributes.Append(CreateAttribute("expirationTime", "-1.0:0:0"));
						templateNode.AppendChild(staticFile);
						_vppStaticFileTemplate = templateNode;
					}
				}
				if (_vppStaticFileTemplate == null)
					return null;
				// Clone copies the whole subtree, so setting a path on one copy never changes the
				// cached template or earlier copies.
				return _vppStaticFileTemplate.Clone();
			}
		}

		private XmlAttribute CreateAttribute(string name, string value)
		{
			XmlAttribute att = WebConfigXml.CreateAttribute(name);
			att.Value = value;
			return att;
		}
		/// <summary>
		/// The navigator supplies only its name table; binding epi to the section's namespace URI
		/// lets the prefixed XPath in this class match elements in that namespace, starting from
		/// the document element.
		/// </summary>
		private XmlNodeList QueryEpiServerSection(string xpath)
		{
            XPathNavigator nav = WebConfigXml.DocumentElement.CreateNavigator();
			XmlNamespaceManager mgr = new XmlNamespaceManager(nav.NameTable);
			mgr.AddNamespace("epi", "http://EPiServer.Configuration.EPiServerSection");
			return WebConfigXml.DocumentElement.SelectNodes(xpath, mgr);
		}

        private bool IsIIS7
        {
            get
            {
                // Computed on first read and cached for the instance.
                if (!_isIIS7.HasValue)
                {
                    _isIIS7 = WebConfigXml.DocumentElement.SelectSingleNode("system.webServer/modules") != null;
                }
                return _isIIS7.Value;
            }
        }

        /// <summary>
        /// Both read required siteSettings attributes, so a missing one throws.
        /// </summary>
        public override String UiUrl { get { return SiteSettingsNode.Attributes["uiUrl"].Value; } }
        public override String UtilUrl { get { return SiteSettingsNode.Attributes["utilUrl"].Value; } }

		#endregion
	}
}
