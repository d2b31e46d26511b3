// Stand-in for the CMS library (5.2): the user profile and the settings the engine stores in it.
using System;
using System.Collections.Generic;
using System.Web.Profile;

namespace EPiServer.Personalization
{
	/// <summary>
	/// A user's profile, read and written through the ASP.NET profile it wraps.
	/// </summary>
	public partial class EPiServerProfile : ProfileBase
	{
		private ProfileBase _profile;

		public EPiServerProfile(ProfileBase profile)
		{
			_profile = profile;
			Initialize(profile.UserName, !profile.IsAnonymous);
		}

		public override object this[string propertyName]
		{
			get { return _profile[propertyName]; }
			set { _profile[propertyName] = value; }
		}

		public new object GetPropertyValue(string propertyName)
		{
			return _profile[propertyName];
		}

		public new void SetPropertyValue(string propertyName, object propertyValue)
		{
			_profile[propertyName] = propertyValue;
		}

		public override void Save()
		{
			_profile.Save();
		}

		public string Title
		{
			get { return (string)_profile["Title"]; }
			set { _profile["Title"] = value; }
		}

		public string Company
		{
			get { return (string)_profile["Company"]; }
			set { _profile["Company"] = value; }
		}

		public string Language
		{
			get { return (string)_profile["Language"]; }
			set { _profile["Language"] = value; }
		}

		public string FirstName
		{
			get { return (string)_profile["FirstName"]; }
			set { _profile["FirstName"] = value; }
		}

		public string LastName
		{
			get { return (string)_profile["LastName"]; }
			set { _profile["LastName"] = value; }
		}

		public string Email
		{
			get { return (string)_profile["Email"]; }
			set { _profile["Email"] = value; }
		}

		public List<string> FileManagerFavourites
		{
			get { return (List<string>)_profile["FileManagerFavourites"]; }
			set { _profile["FileManagerFavourites"] = value; }
		}

		public SubscriptionInfo SubscriptionInfo
		{
			get { return (SubscriptionInfo)_profile["SubscriptionInfo"]; }
			set { _profile["SubscriptionInfo"] = value; }
		}
	}

	/// <summary>A user's subscriptions: how often mail goes out, when it last did, and to which pages.</summary>
	[Serializable]
	public partial class SubscriptionInfo
	{
		public int Interval { get; set; }
		public DateTime LastMessage { get; set; }
		public List<SubscriptionDescriptor> SubscribedPages { get; set; }
	}

	/// <summary>One subscribed page and the languages subscribed to.</summary>
	[Serializable]
	public partial class SubscriptionDescriptor
	{
		public int PageID { get; set; }
		public List<string> Languages { get; set; }
	}

	/// <summary>Which status symbols a user's edit tree shows.</summary>
	[Serializable]
	public partial class GuiSettings
	{
		public bool SettingsEnabled { get; set; }
		public bool ShowExpired { get; set; }
		public bool ShowLanguageFallback { get; set; }
		public bool ShowLanguageMissing { get; set; }
		public bool ShowNew { get; set; }
		public bool ShowNotPublished { get; set; }
		public bool ShowNotStarted { get; set; }
		public bool ShowNotVisibleInMenu { get; set; }
		public bool ShowReadOnly { get; set; }
	}
}
