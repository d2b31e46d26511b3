/*
 * Moves user data from the source database into ASP.NET profiles on the target. It covers profile
 * property rows, personalization columns and page subscriptions. Every value goes through
 * SetProperty, which first raises the static MigratingUserProperty event so handlers can rename,
 * change or cancel it, then writes it to the profile by name. Profile and subscription rows are
 * grouped by user: one profile object is kept while consecutive rows share a user name, and it is
 * saved when the name changes and after the last row. MigrateProfileInfo calls Init, which creates
 * the shared DataAccess; the personalization and subscription methods use that DataAccess without
 * calling Init, so MigrateProfileInfo must run before them. UpdateConfig sets the target's Windows
 * membership username format to match the domain-name handling.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Web.Profile;
using System.Web.Security;
using System.Configuration;
using System.Xml;
using EPiServer;
using EPiServer.Core;
using EPiServer.Personalization;
using System.Xml.XPath;
using EPiServer.Security;
using EPiServer.Web.Hosting;
using EPiServer.DataAbstraction;
using System.IO;

namespace EPiServer.Migration
{
    /// <summary>
    /// Handlers may set Cancel to drop the value, or change PropertyName and PropertyValue before
    /// SetProperty uses them. ProfileBase is the profile being written.
    /// </summary>
    public class MigrateUserPropertyEventArgs : System.ComponentModel.CancelEventArgs
    {
        public MigrateUserPropertyEventArgs(string propertyName, object propertyValue, ProfileBase profileBase)
        {
            PropertyName = propertyName;
            PropertyValue = propertyValue;
            ProfileBase = profileBase;
        }

        public string PropertyName { get; set; }
        public object PropertyValue { get; set; }
        public ProfileBase ProfileBase { get; set; }
    }

    public class MigrateUsersProperty
    {
        private DataAccess _access = null;
        /// <summary>
        /// Value columns checked in this order by FindProfileProperty; the first with non-empty
        /// text wins. A false dt_bool still counts, because its text is "False".
        /// </summary>
        private string[] _profilePropertiesType = new string[] { "dt_bool", "dt_int", "dt_double", "dt_date", "dt_string", "dt_date", "dt_pageType", "dt_pageLink" };
        /// <summary>
        /// Serve both as the columns of a personalization row and as the property names passed to
        /// SetProperty.
        /// </summary>
        private string[] _personalizeInfo = new string[] { "Address", "ZipCode", "Email", "FirstName", "LastName", "Language", "Company", "Title" };
        /// <summary>
        /// Column order FindSubscriptionProperty tries for subscription names it has no fixed
        /// column for.
        /// </summary>
        private string[] _subscriptionInfo = new string[] { "dt_string", "dt_int", "dt_date" };
        /// <summary>
        /// Lowercased EPsLanguage value from the source web.config. While it is empty,
        /// subscriptions created by CreateSubscriptionDescriptor get no language.
        /// </summary>
        string _defaultLanguage = string.Empty;
        /// <summary>
        /// Maps each profile property declared in the application config to its type name. The
        /// default case of SetProperty writes only names found here.
        /// </summary>
        private Dictionary<string, string> _profilePropertiesInfo = new Dictionary<string, string>();
        /// <summary>
        /// Holds the original domain user names already warned about, so each one is logged once.
        /// </summary>
        private List<string> _warnedDomainUsers = new List<string>();

        public MigrateUsersProperty()
        {
        }

        /// <summary>
        /// Static, so a handler stays attached for every instance until it is removed. The sender
        /// passed is MigrationEngine.CurrentContext, not this object.
        /// </summary>
        public static event EventHandler<MigrateUserPropertyEventArgs> MigratingUserProperty;

        private static void OnUserPropertyMigration(MigrateUserPropertyEventArgs args)
        {
            if (MigratingUserProperty != null)
            {
                MigratingUserProperty(MigrationEngine.CurrentContext, args);
            }
        }

        /// <summary>
        /// Meant to run once per instance: ReadProfileProperties uses Dictionary.Add, which throws
        /// on a name already loaded.
        /// </summary>
        private void Init()
        {
            if (_access == null)
                _access = DataAccess.CreateInstance(MigrationEngine.CurrentContext.ConfigurationHandler.SourceConfig);
            UserAndGroupHandler.SetConnectionString(false);
            ReadProfileProperties();
        }

        private void ReadProfileProperties()
        {
            // OpenExeConfiguration with None reads the running program's own config file, not the
            // source or target web.config.
            System.Configuration.Configuration conf = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            System.Web.Configuration.ProfileSection section = (System.Web.Configuration.ProfileSection)conf.GetSection("system.web/profile");
            // Without the section the dictionary stays empty, so SetProperty's default case writes
            // nothing.
            if (section == null)
            {
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Warning,
                    "There is NOT system.web/profile section in application config file.");
                return;


            }

            foreach (System.Web.Configuration.ProfilePropertySettings propertySettings in section.PropertySettings)
            {
                _profilePropertiesInfo.Add(propertySettings.Name, propertySettings.Type);
            }
        }

        /// <summary>
        /// userProperties is null for personalization rows; the cases that read it are reached only
        /// by names those rows never pass, unless a handler renames one. The cases that read raw
        /// columns (dt_string, dt_bool, PageID) ignore any value a handler changed.
        /// </summary>
        private void SetProperty(EPiServerProfile profile, string propertyName, object propertyValue, DataRow userProperties, TypeOfProfile typeofProfile)
        {
            MigrateUserPropertyEventArgs eventArgs = new MigrateUserPropertyEventArgs(propertyName, propertyValue, profile);
            OnUserPropertyMigration(eventArgs);

            if (eventArgs.Cancel)
                return;

            // The switch, the declared-property check and the values use the name and value a
            // handler may have changed.
            switch (eventArgs.PropertyName)
            {
                // Rows with this name are not carried over.
                case "UserGuiSettingToolbar":
                    break;
                case "EPSUBSCRIBE":
                    // EPSUBSCRIBE and the other subscription cases act only on subscription rows;
                    // the page id comes from the row's PageID column.
                    if (typeofProfile == TypeOfProfile.SubscriptionProfile)
                        CreateSubscriptionDescriptor(profile, int.Parse(userProperties["PageID"].ToString()));
                    break;
                case "EPSUBSCRIBE-INTERVAL":
                    if (typeofProfile == TypeOfProfile.SubscriptionProfile)
                        GetSubscriptionInfo(profile).Interval = System.Convert.ToInt32(eventArgs.PropertyValue.ToString());
                    break;
                case "EPSUBSCRIBE-LASTMSG":
                    if (typeofProfile == TypeOfProfile.SubscriptionProfile)
                    { 
                        SubscriptionInfo subscriptionInfo = GetSubscriptionInfo(profile);
                        // An empty value gives DateTime.MinValue.
                        subscriptionInfo.LastMessage = string.IsNullOrEmpty(eventArgs.PropertyValue.ToString()) ? DateTime.MinValue : System.Convert.ToDateTime(eventArgs.PropertyValue.ToString()); 
                    }
                    break;
                case "EPSUBSCRIBE-LANGUAGE":
                    if (typeofProfile == TypeOfProfile.SubscriptionProfile)
                        HandleSubscriptionLanguage(profile, System.Convert.ToInt32(userProperties["PageID"].ToString()), eventArgs.PropertyValue.ToString());
                    break;
                case "FileManagerFavorites":
                    // The dt_string column is split on '|': "a|b" gives the list ["a", "b"].
                    string favoritePaths = userProperties["dt_string"].ToString();
                    List<string> favoritePath = new List<string>(favoritePaths.Split('|'));
                    profile.FileManagerFavourites = favoritePath;
                    break;
                case "UserGuiSettingSymbolStatusLanguageMissing":
                    GetTheEditTreeSetting(profile).ShowLanguageMissing = Convert.ToBoolean(userProperties["dt_bool"]);
                    break;
                case "UserGuiSettingSymbolStatusLanguageFallback":
                    GetTheEditTreeSetting(profile).ShowLanguageFallback = Convert.ToBoolean(userProperties["dt_bool"]);
                    break;
                case "UserGuiSettingSymbolStatusNew":
                    GetTheEditTreeSetting(profile).ShowNew = Convert.ToBoolean(userProperties["dt_bool"]);
                    break;
                case "UserGuiSettingSymbolStatusNotPublished":
                    GetTheEditTreeSetting(profile).ShowNotPublished = Convert.ToBoolean(userProperties["dt_bool"]);
                    break;
                case "UserGuiSettingSymbolStatusNotStarted":
                    GetTheEditTreeSetting(profile).ShowNotStarted = Convert.ToBoolean(userProperties["dt_bool"]);
                    break;
                case "UserGuiSettingSymbolStatusExpired":
                    GetTheEditTreeSetting(profile).ShowExpired = Convert.ToBoolean(userProperties["dt_bool"]);
                    break;
                case "UserGuiSettingSymbolStatusReadOnly":
                    GetTheEditTreeSetting(profile).ShowReadOnly = Convert.ToBoolean(userProperties["dt_bool"]);
                    break;
                case "UserGuiSettingSymbolStatusNotVisibleInMenu":
                    GetTheEditTreeSetting(profile).ShowNotVisibleInMenu = Convert.ToBoolean(userProperties["dt_bool"]);
                    break;
                // This can store false, and the next call to GetTheEditTreeSetting then resets
                // every Show flag. For example, if ShowNew=true is followed by
                // UserGuiSettingsExist=false and then ShowExpired=true, ShowNew ends up false.
                case "UserGuiSettingsExist":
                    GetTheEditTreeSetting(profile).SettingsEnabled = Convert.ToBoolean(userProperties["dt_bool"]);
                    break;
                case "Title":
                    profile.Title = eventArgs.PropertyValue.ToString();
                    break;
                case "Company":
                    profile.Company = eventArgs.PropertyValue.ToString();
                    break;
                case "Language":
                    // Language is written only when non-empty and is trimmed first; the other text
                    // cases are written as they are.
                    if (eventArgs.PropertyValue != null && !string.IsNullOrEmpty(eventArgs.PropertyValue.ToString()))
                        profile.Language = eventArgs.PropertyValue.ToString().Trim();
                    break;
                case "FirstName":
                    profile.FirstName = eventArgs.PropertyValue.ToString();
                    break;
                case "LastName":
                    profile.LastName = eventArgs.PropertyValue.ToString();
                    break;
                case "Email":
                    profile.Email = eventArgs.PropertyValue.ToString();
                    break;
                default:
                    // Names not declared in the application config are skipped without a log
                    // entry.
                    if (_profilePropertiesInfo.ContainsKey(eventArgs.PropertyName))
                        profile.SetPropertyValue(eventArgs.PropertyName, eventArgs.PropertyValue);
                    break;
            }
        }

        /// <summary>
        /// Does nothing if the page is already subscribed. A new descriptor gets the default
        /// language, if one is configured.
        /// </summary>
        private void CreateSubscriptionDescriptor(EPiServerProfile profile, int pageId)
        {
            foreach(SubscriptionDescriptor descr in GetSubscribedPages(profile))
            {
                if (descr.PageID == pageId)
                    return;
            }
 
            SubscriptionDescriptor subscriptDescr = new SubscriptionDescriptor();
            subscriptDescr.PageID = pageId;
            subscriptDescr.Languages = new List<string>();
            if (!string.IsNullOrEmpty(_defaultLanguage))
                subscriptDescr.Languages.Add(_defaultLanguage);
 
            GetSubscribedPages(profile).Add(subscriptDescr);
        }

        /// <summary>
        /// The language is trimmed and lowercased, so " SV " becomes "sv". It is added to the
        /// page's existing descriptor only if missing. Otherwise a new descriptor is created with
        /// this language alone, without the default language.
        /// </summary>
        private void HandleSubscriptionLanguage(EPiServerProfile profile, int pageId, string languageId)
        {
            if (!string.IsNullOrEmpty(languageId))
                languageId = languageId.Trim();

            foreach (SubscriptionDescriptor descr in GetSubscribedPages(profile))
            {
                if (descr.PageID == pageId)
                {
                    if (!descr.Languages.Contains(languageId.ToLowerInvariant()))
                        descr.Languages.Add(languageId.ToLowerInvariant());

                    return;
                }
            }

            SubscriptionDescriptor subscriptDescr = new SubscriptionDescriptor();
            subscriptDescr.PageID = pageId;
            subscriptDescr.Languages = new List<string>();
            subscriptDescr.Languages.Add(languageId.ToLowerInvariant());
            GetSubscribedPages(profile).Add(subscriptDescr);
        }

        /// <summary>
        /// Creates the profile's subscription info on first use, so callers never get null.
        /// </summary>
        private SubscriptionInfo GetSubscriptionInfo(EPiServerProfile profile)
        {
            if (profile.SubscriptionInfo == null)
                profile.SubscriptionInfo = new SubscriptionInfo();

            return profile.SubscriptionInfo;
        }

        /// <summary>
        /// Also creates the subscribed-page list on first use; the returned list is the one held by
        /// the profile's subscription info.
        /// </summary>
        private List<SubscriptionDescriptor> GetSubscribedPages(EPiServerProfile profile)
        {
            if (GetSubscriptionInfo(profile).SubscribedPages == null)
                GetSubscriptionInfo(profile).SubscribedPages = new List<SubscriptionDescriptor>();

            return GetSubscriptionInfo(profile).SubscribedPages;

        }

        /// <summary>
        /// When the stored settings are missing or disabled, all flags are reset to false, the
        /// settings are enabled and stored on the profile. Settings already enabled are returned
        /// unchanged.
        /// </summary>
        private GuiSettings GetTheEditTreeSetting(EPiServerProfile profile)
        {
            GuiSettings theEditTreeSetting = (GuiSettings)profile.GetPropertyValue("EditTreeSettings");
            if (theEditTreeSetting == null)
            {
                theEditTreeSetting = new GuiSettings();
            }
            if (!(theEditTreeSetting.SettingsEnabled))
            {
                theEditTreeSetting.SettingsEnabled = true;
                theEditTreeSetting.ShowExpired = false;
                theEditTreeSetting.ShowLanguageFallback = false;
                theEditTreeSetting.ShowLanguageMissing = false;
                theEditTreeSetting.ShowNew = false;
                theEditTreeSetting.ShowNotPublished = false;
                theEditTreeSetting.ShowNotStarted = false;
                theEditTreeSetting.ShowNotVisibleInMenu = false;
                theEditTreeSetting.ShowReadOnly = false;
                theEditTreeSetting.SettingsEnabled = true;
                profile.SetPropertyValue("EditTreeSettings", theEditTreeSetting);
            }

            return theEditTreeSetting;
        }

        /// <summary>
        /// Returns the number of profile rows, not of users. Subscriptions are migrated at the end,
        /// and their row count is not included.
        /// </summary>
        public int MigrateProfileInfo()
        {
            Init();

            DataSet DsProfile = _access.GetProfileInfo();
            int cntProfiles = 0;
            if (DsProfile.Tables != null && DsProfile.Tables[0].Rows != null)
            {
                cntProfiles = DsProfile.Tables[0].Rows.Count;
                EPiServerProfile profile = null;
                for (int i = 0; i < cntProfiles; i++)
                {
                    DataRow userProperties = DsProfile.Tables[0].Rows[i];
                    // A row that yields nothing keeps the current profile, so the properties
                    // already set on it are still saved.
                    profile = CreateUserProperties(userProperties, profile);
                }

                // The loop saves a profile only when the user changes, so the last user's profile
                // is saved here.
                if (profile != null)
                    profile.Save();
            }

            MigrateSubscriptionInfo();

            return cntProfiles;
        }

        /// <summary>
        /// Trace for rows alice, alice, bob: alice's profile is created, reused for the second row,
        /// then saved when bob appears, and bob's profile is returned. The comparison is a
        /// case-sensitive string comparison. Rows for one user must be consecutive; a name that
        /// reappears later gets a fresh profile object.
        /// </summary>
        private EPiServerProfile CreateUserProperties(DataRow userProperties, EPiServerProfile current)
        {
            bool isNeedToSave = false;
            string userName = userProperties["UserName"].ToString();
            userName = HandleUserNameFormat(userName);
            if (current != null && userName != current.UserName)
            {
                current.Save();
                isNeedToSave = true;
            }

            if (isNeedToSave || current == null)
                current = new EPiServerProfile(ProfileBase.Create(userName, true));

            if (userName == current.UserName)
            {
                string propertyName;
                object value = FindProfileProperty(userProperties, out propertyName);
                if (propertyName != null && value != null)
                {
                    SetProperty(current, propertyName, value, userProperties, TypeOfProfile.EPiRelatedProfile);
                    return current;
                }
            }

            return current;
        }

        private string HandleUserNameFormat(string userName)
        {
            if (MigrationEngine.DeleteDomainName)
            {
                int backSlashPos = userName.IndexOf('\\');
                if (backSlashPos > 0)
                {
                    string newUserName = userName.Substring(backSlashPos + 1);
                    if (Membership.GetUser(newUserName) == null)
                        return newUserName;
                    else
                    {
                        if (!_warnedDomainUsers.Contains(userName))
                        {
                            _warnedDomainUsers.Add(userName);
                            MigrationEngine.CurrentContext.Log.Write(LogLevel.Warning,
                                string.Format("Skipping to remove domain name for user '{0}' because username '{1}' already exist", userName, newUserName));
                        }
                    }
                }
            }

            return userName;
        }

        /// <summary>
        /// A database null reads as DBNull, whose text is empty, so null columns are skipped. The
        /// raw typed value of the first non-empty column is returned, with the name from
        /// PropertyName. If every column is empty, both results are null.
        /// </summary>
        private object FindProfileProperty(DataRow properties, out string propertyName)
        {
            propertyName = null;
            for (int i = 0; i < _profilePropertiesType.Length; i++)
            {
                if (properties[_profilePropertiesType[i]] != null && !string.IsNullOrEmpty(properties[_profilePropertiesType[i]].ToString()))
                {
                    propertyName = properties["PropertyName"].ToString();
                    return properties[_profilePropertiesType[i]];
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the DataAccess created by Init. Returns the row count.
        /// </summary>
        public int MigrateBasicPersonalizeInfo()
        {
            DataSet DsPersonalize = _access.GetPersonalizeInfo();
            int cntPersonalize = 0;

            if (DsPersonalize.Tables != null && DsPersonalize.Tables[0].Rows != null)
            {
                cntPersonalize = DsPersonalize.Tables[0].Rows.Count;
                for (int i = 0; i < cntPersonalize; i++)
                {
                    DataRow userProperties = DsPersonalize.Tables[0].Rows[i];
                    CreateUserPersonalizeInfo(userProperties);
                }
            }

            return cntPersonalize;
        }

        private void CreateUserPersonalizeInfo(DataRow userProperties)
        {
            string userName = userProperties["UserName"].ToString();
            userName = HandleUserNameFormat(userName);

            // Each row gets its own profile object and is saved at once, with no grouping by user.
            EPiServerProfile current = new EPiServerProfile(ProfileBase.Create(userName, true));

            for (int i = 0; i < _personalizeInfo.Length; i++)
            {
                if (userProperties[_personalizeInfo[i]] != null && !string.IsNullOrEmpty(userProperties[_personalizeInfo[i]].ToString()))
                {
                    string propertyName = _personalizeInfo[i];
                    string value = userProperties[_personalizeInfo[i]].ToString();
                    SetProperty(current, propertyName, value, null, TypeOfProfile.BasicProfile);
                }
            }

            current.Save();
        }

        /// <summary>
        /// If the key is missing, the earlier value is kept, which starts out empty.
        /// </summary>
        private void ReadDefaultLanguage()
        {
            XmlNode defaultLanguageNode = MigrationEngine.ConfigurationHandler.SourceConfig.WebConfigXml.SelectSingleNode("configuration/appSettings/add[@key='EPsLanguage']");
            if (defaultLanguageNode != null && defaultLanguageNode.Attributes["value"] != null)
                _defaultLanguage = defaultLanguageNode.Attributes["value"].Value.ToLowerInvariant();
        }

        /// <summary>
        /// Grouped and saved by user in the same way as MigrateProfileInfo; returns the row count.
        /// </summary>
        public int MigrateSubscriptionInfo()
        {
            ReadDefaultLanguage();
            DataSet DsSubscription = _access.GetSubscriptionInfo();
            int cntpage = 0;

            if (DsSubscription.Tables != null && DsSubscription.Tables[0].Rows != null)
            {
                cntpage = DsSubscription.Tables[0].Rows.Count;
                EPiServerProfile current = null;

                for (int i = 0; i < cntpage; i++)
                {
                    DataRow userProperties = DsSubscription.Tables[0].Rows[i];
                    current = CreateUserSubscriptionInfo(userProperties, current);
                }

                if (current != null)
                    current.Save();
            }

            return cntpage;
        }

        /// <summary>
        /// If the new profile's user name differs from the row's name, null is returned, so the
        /// next row starts a fresh profile.
        /// </summary>
        private EPiServerProfile CreateUserSubscriptionInfo(DataRow userProperties, EPiServerProfile current)
        {
            bool isNeedToSave = false;
            // As with the profile rows, names are compared after the domain part is handled.
            string userName = HandleUserNameFormat(userProperties["UserName"].ToString());
            if (current != null && userName != current.UserName)
            {
                current.Save();
                isNeedToSave = true;
            }


            if (isNeedToSave || current == null)
            {
                current = new EPiServerProfile(ProfileBase.Create(userName, true));
            }

            if (userName == current.UserName)
            {
                string propertyName = userProperties["PropertyName"].ToString();
                string value = FindSubscriptionProperty(userProperties, propertyName);

                if (!string.IsNullOrEmpty(value))
                {
                    SetProperty(current, propertyName, value, userProperties, TypeOfProfile.SubscriptionProfile);
                }
                else
                {
                    // A row with no value whose definition type is EPSUBSCRIBE still subscribes
                    // the user to its page.
                    if ((userProperties["PropertyDefinitionTypeName"] != null) && (userProperties["PropertyDefinitionTypeName"].ToString() == "EPSUBSCRIBE"))
                    {
                        SetProperty(current, "EPSUBSCRIBE", "EPSUBSCRIBE", userProperties, TypeOfProfile.SubscriptionProfile);
                    }
                }

                return current;
            }

            return null;
        }

        /// <summary>
        /// EPSUBSCRIBE-LASTMSG reads only dt_date and EPSUBSCRIBE-INTERVAL only dt_int. Other names
        /// take the first non-empty of dt_string, dt_int and dt_date; for example, a language row
        /// with dt_string "en" gives "en". An empty result means no value.
        /// </summary>
        private string FindSubscriptionProperty(DataRow properties, string propertyName)
        {
            switch (propertyName)
            {
                case "EPSUBSCRIBE-LASTMSG":
                    if (properties["dt_date"] != null && !string.IsNullOrEmpty(properties["dt_date"].ToString()))
                        return properties["dt_date"].ToString();
                    return string.Empty;
                case "EPSUBSCRIBE-INTERVAL":
                    if (properties["dt_int"] != null && !string.IsNullOrEmpty(properties["dt_int"].ToString()))
                        return properties["dt_int"].ToString();
                    return string.Empty;
            }

            for (int i = 0; i < _subscriptionInfo.Length; i++)
            {
                if (properties[_subscriptionInfo[i]] != null && !string.IsNullOrEmpty(properties[_subscriptionInfo[i]].ToString()))
                {
                    return properties[_subscriptionInfo[i]].ToString();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Acts only when the target config has a provider named WindowsMembershipProvider,
        /// creating the usernameFormat attribute if absent. "Name" matches the stripped names
        /// HandleUserNameFormat produces, while "DomainAndName" keeps the domain. The target config
        /// is saved only in this case.
        /// </summary>
        public void UpdateConfig()
        {
            WebConfigCMS webConfig = MigrationEngine.ConfigurationHandler.TargetConfig;
            XmlNode addUsernameFormat = webConfig.WebConfigXml.SelectSingleNode("configuration/system.web/membership/providers/add[@name='WindowsMembershipProvider']");

            if (addUsernameFormat != null)
            {
                XmlDocument xDoc = webConfig.WebConfigXml;
                XmlAttribute usernameFormat = addUsernameFormat.Attributes["usernameFormat"];
                if (usernameFormat == null)
                {
                    usernameFormat = xDoc.CreateAttribute("usernameFormat");
                    addUsernameFormat.Attributes.Append(usernameFormat);
                }

                if (MigrationEngine.DeleteDomainName)
                    usernameFormat.Value = "Name";
                else
                    usernameFormat.Value = "DomainAndName";

                webConfig.Save();
            }
        }
    }
}
