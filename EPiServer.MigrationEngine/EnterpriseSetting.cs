/*
 * Turns the target web.config's single EPiServer site into one site per Enterprise appSettings
 * block found in the source web.config. UpdateWebConfig drives the work. It checks the source for
 * an Enterprise element and gives the existing first site a wildcard site host. For each further
 * block it deep-clones that first site and rewrites the clone's settings from the block's
 * EPsHostUrl and EPnStartPage keys. Queries on the target use the epi prefix bound in the
 * constructor, while source queries use unprefixed paths; remote events and the subscriber module
 * are switched on when the source lists cache listeners.
 */
using System;
using System.Xml;

namespace EPiServer.Migration
{
    ///<summary>Contains methods used for converting a Standalone site in an Enterprise site.</summary>        
    public class EnterpriseSetting
    {
        #region Fields
        
        /// <summary>
        /// Written only by IsEnterpriseEnvironment, which overwrites it with its latest result.
        /// </summary>
        private bool _isEnterpriseEnvironment;
        /// <summary>
        /// Binds the epi prefix to the EPiServer configuration namespace; the target's site
        /// elements are queried through that prefix, and elements created in AppendSiteHostElement
        /// take their namespace from it.
        /// </summary>
        private XmlNamespaceManager _nsmgr;
        /// <summary>
        /// The document being rewritten; only UpdateWebConfig saves it, and only when asked to.
        /// </summary>
        private WebConfig _targetConfig;
        /// <summary>
        /// Read-only input: the Enterprise element, its appSettings blocks and the
        /// EPsCacheListeners key all come from here.
        /// </summary>
        private WebConfig _sourceConfig;

        #endregion

        #region  Constructors

        ///<summary>Default constructor of the EnterpriseSetting class.</summary>    
        public EnterpriseSetting()
        {
            _isEnterpriseEnvironment = false;
            // TargetConfig must already be loaded when this object is built, since the namespace
            // manager below is created on its document's NameTable.
            _targetConfig = MigrationEngine.ConfigurationHandler.TargetConfig;
            _sourceConfig = MigrationEngine.ConfigurationHandler.SourceConfig;
            _nsmgr = new XmlNamespaceManager(_targetConfig.WebConfigXml.NameTable);
            _nsmgr.AddNamespace("epi", "http://EPiServer.Configuration.EPiServerSection");
        }

        #endregion  

        #region  Methods

        /// <summary>
        /// Gets the value of an appSettings key for the enterprise site at the given index.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns>string</returns>
        private string GetAppSettingsAttribute(int index, string attributeKeyName)
        {

            // Each appSettings child of the source Enterprise element describes one site, in the
            // same order UpdateWebConfig walks them, so index i here matches site i there.
            XmlNode enterpriseNode = _sourceConfig.WebConfigXml.SelectSingleNode("configuration/episerver/Enterprise");
            XmlNodeList appSettingsNodes = null;
            if (enterpriseNode == null) return "";
            appSettingsNodes = enterpriseNode.SelectNodes("appSettings");
            
            // An out-of-range index gives an empty string rather than throwing: with two blocks,
            // index 2 makes 2 - 1 < 2 true and returns "".
            if (appSettingsNodes.Count - 1 < index) return "";
            XmlNode appSettingsNode = appSettingsNodes[index];
            // Looks for an add element whose key equals attributeKeyName, such as EPsHostUrl,
            // inside the chosen block only.
            XmlNode attributeKey = appSettingsNode.SelectSingleNode("add[@key='" + attributeKeyName + "']");
            if (attributeKey == null) return string.Empty;
            return attributeKey.Attributes["value"].Value;
        }

        /// <summary>
        /// Determines whether this is a enterprise environment.
        /// </summary>
        /// <returns>true, if configuration node is found in the site; ortherwise, return false. </returns>
        public bool IsEnterpriseEnvironment()
        {
            XmlNode enterpriseNode = _sourceConfig.WebConfigXml.SelectSingleNode("configuration/episerver/Enterprise");
            _isEnterpriseEnvironment = enterpriseNode != null;

            return _isEnterpriseEnvironment;
        }

        /// <summary>
        /// Updates the web config.
        /// </summary>
        /// <param name="save">if set to <c>true</c> [save].</param>
        public void UpdateWebConfig(bool save)
        {
            // The source decides: with no Enterprise element the target is left untouched and not
            // saved.
            if (this.IsEnterpriseEnvironment() == false)
            {
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, "This is a Standalone EpiServer.");
                return;
            }
            MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, "Enterprise migeration is starting.");

            // One appSettings block per site; the target's existing first site stands for block 0.
            XmlNodeList settingsList = _sourceConfig.WebConfigXml.SelectNodes("configuration/episerver/Enterprise/appSettings");

            // A missing sites element ends the run before any change, so nothing is saved.
            XmlNode sitesNode = _targetConfig.WebConfigXml.SelectSingleNode("//epi:episerver//epi:sites", _nsmgr);
            if (sitesNode == null)
            {
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Error, "No Site element in WebConfig");
                return;
            }
            
            bool subscribeRemoteEvents = false;
            // With zero blocks nothing is changed or saved, but the finished message is still
            // logged.
            int settingsCount = settingsList.Count;
            if (settingsCount > 0)
            {
                string siteUrl = MigrationEngine.ConfigurationHandler.TargetConfig.SiteUrl;
                string utilUrl = MigrationEngine.ConfigurationHandler.TargetConfig.UtilUrl;
                string uiUrl = MigrationEngine.ConfigurationHandler.TargetConfig.UiUrl;

                // Only the path part of each URL is kept so it can be joined onto every other
                // site's host; see GetStringAfterUrl.
                siteUrl = GetStringAfterUrl(siteUrl);
                utilUrl = GetStringAfterUrl(utilUrl);
                uiUrl = GetStringAfterUrl(uiUrl);
                // Decided once from the source and applied to every site, the first one included.
                subscribeRemoteEvents = EnableRemoteEvents();
                
                // Runs before the loop because each later site is cloned from this first site and
                // so inherits this siteHosts element, whose name is then blanked for the clone.
                AppendSiteHostElement(sitesNode.FirstChild, "*");
                for (int i = 0; i < settingsCount; i++)
                {
                    // Site 0 keeps its URLs, start page and application id; only its short name
                    // and remote-events flag change, and with i = 0 the short name becomes
                    // siteShortName0.
                    if (i == 0)
                    {
                        MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, "Converting the first site");

                        SetSiteSettingAttribute(sitesNode.FirstChild, "siteShortName", "siteShortName" + Convert.ToString(i));
                        SetSiteSettingAttribute(sitesNode.FirstChild, "enableRemoteEvents", (subscribeRemoteEvents ? "true" : "false"));
                    }
                    else
                    {
                        MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, "Converting the {0}:e site", (i + 1));

                        // One trailing slash is cut from EPsHostUrl so the joins below don't
                        // double it; a missing key yields an empty host, and the URLs then become
                        // bare paths.
                        string hostUrl = GetAppSettingsAttribute(i, "EPsHostUrl");
                        hostUrl = hostUrl.EndsWith("/") ? hostUrl.Substring(0, hostUrl.LastIndexOf("/")) : hostUrl;
                        // Clone is deep, so the copy carries the first site's siteSettings and
                        // siteHosts children, which the calls below overwrite one attribute at a
                        // time.
                        XmlNode newNode = sitesNode.FirstChild.Clone();
                        // applicationId is blanked rather than copied, leaving it to be set by
                        // hand, as the log message after the loop asks.
                        SetAttribute(newNode, "applicationId", "");
                        SetSiteSettingAttribute(newNode, "siteShortName", "siteShortName" + Convert.ToString(i));
                        SetSiteHostElementAttribute(newNode, "");
                        SetSiteSettingAttribute(newNode, "siteUrl", hostUrl + siteUrl);
                        SetSiteSettingAttribute(newNode, "uiUrl", hostUrl + uiUrl);
                        SetSiteSettingAttribute(newNode, "utilUrl", hostUrl + utilUrl);
                        SetSiteSettingAttribute(newNode, "pageStartId", GetAppSettingsAttribute(i, "EPnStartPage"));
                        SetSiteSettingAttribute(newNode, "enableRemoteEvents", (subscribeRemoteEvents ? "true" : "false"));
                        SetSiteSettingAttribute(newNode, "enableEvents", "true");
                        // Appended at the end, so the sites keep the order of the source
                        // appSettings blocks.
                        sitesNode.AppendChild(newNode);
                    }
                }
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Information,
                                                         "Please set the The ApplicationIds, siteUrl, uiUrl, utilUrl for each site " +
                                                         "Please see the Enterprise migeration manual for more info.");

                if (subscribeRemoteEvents)
                {
                    SetEventSubscriberHostModule();
                }
                
                // Without save the changes stay only in the in-memory target document.
                if (save)
                {
                    _targetConfig.Save();
                }

            }
            MigrationEngine.CurrentContext.Log.Write(LogLevel.Information, "The Enterprise migeration is finished.");
        }

        private string GetStringAfterUrl(string url)
        {
            string prefix = url.StartsWith("https://") ? "https://" : "http://";
            if (url.StartsWith(prefix))
            {
                // Replace drops every occurrence of the prefix, not just the leading one, and the
                // lowercasing also applies to the returned path.
                string suffix = url.ToLower().Replace(prefix, "");
                int endIndex = suffix.IndexOf("/");
                if (endIndex == -1)
                    return "/";
                return suffix.Substring(endIndex);
            }
            return url.StartsWith("/") ? url : "/" + url; 
        }

        /// <summary>
        /// Appends an add element named EventSubscriberHostModule to the target's system.web
        /// httpModules; it adds a new one on each call, and UpdateWebConfig calls it once, only
        /// when remote events are on.
        /// </summary>
        private void SetEventSubscriberHostModule()
        {
            XmlNode modules = _targetConfig.WebConfigXml.SelectSingleNode("configuration/system.web/httpModules");
            XmlDocument xmlDoc = _targetConfig.WebConfigXml;
            
            XmlNode eventSubscriberHostModule = xmlDoc.CreateElement("add");
            
            XmlAttribute attr;
            attr= xmlDoc.CreateAttribute("name");
            attr.Value = "EventSubscriberHostModule";
            eventSubscriberHostModule.Attributes.Append(attr);

            attr = xmlDoc.CreateAttribute("type");
            attr.Value = "EPiServer.EventSubscriberHostModule, EPiServer";
            eventSubscriberHostModule.Attributes.Append(attr);
            modules.AppendChild(eventSubscriberHostModule);
        }

        /// <summary>
        /// Inserts an epi-namespaced siteHosts element as the site's first child, holding one add
        /// element whose name is the given value; the namespace lets SetSiteHostElementAttribute
        /// find it through the epi prefix.
        /// </summary>
        private void AppendSiteHostElement(XmlNode siteNode, string addNameAttributeValue)
        {   
            XmlDocument xmlDoc = _targetConfig.WebConfigXml;
            
            XmlNode siteHosts = xmlDoc.CreateElement("siteHosts", _nsmgr.LookupNamespace("epi"));
            siteNode.InsertBefore(siteHosts, siteNode.FirstChild);
            
            XmlNode siteHostElement = xmlDoc.CreateElement("add", _nsmgr.LookupNamespace("epi"));
            XmlAttribute attr;
            attr = xmlDoc.CreateAttribute("name");
            attr.Value = addNameAttributeValue;
            siteHostElement.Attributes.Append(attr);
            siteHosts.AppendChild(siteHostElement);
        }
        
        /// <summary>
        /// Sets the name of a siteHosts add element; when none is found it logs an error and
        /// changes nothing.
        /// </summary>
        private void SetSiteHostElementAttribute(XmlNode node, string attributeValue)
        {
            XmlNode siteHostElement = node.SelectSingleNode("//epi:siteHosts//epi:add", _nsmgr);
            if (siteHostElement == null)
            {
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Error, "siteHostNode element is missing");
                return;
            }
            SetAttribute(siteHostElement, "name", attributeValue);
        }

        /// <summary>
        /// siteSettings must be a direct child of the given site node; if it is absent the error is
        /// logged, the attribute is skipped and the run carries on.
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

         /// <summary>
         /// Overwrites an existing attribute or appends a new one, so the node ends up with one
         /// attribute of that name either way.
         /// </summary>
         private void SetAttribute(XmlNode node, string attributeName, string attributeValue)
         {
             if (node.Attributes[attributeName] == null)
             {
                 // New attributes are created in no namespace, as the configuration reads them.
                 XmlAttribute attr = node.OwnerDocument.CreateAttribute(attributeName);
                 attr.Value = attributeValue;
                 node.Attributes.Append(attr);
             }
             else
             {
                 node.Attributes[attributeName].Value = attributeValue;
             }
        }  


         /// <summary>
         /// True only when the source appSettings has an EPsCacheListeners key whose value
         /// attribute exists and is not empty.
         /// </summary>
         private bool EnableRemoteEvents()
         {
             XmlNode eventsNode = _sourceConfig.WebConfigXml.SelectSingleNode("configuration/appSettings/add[@key='EPsCacheListeners']");
             return (eventsNode != null && eventsNode.Attributes["value"] != null && eventsNode.Attributes["value"].Value != string.Empty);
         }
       
        #endregion
    }
}
