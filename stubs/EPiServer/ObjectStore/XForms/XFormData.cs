// Stand-in for the CMS library (5.2): data posted to a form; the engine copies the old data's fields into it by name, the page id becoming _pageGuid.
using System;
using EPiServer.BaseLibrary;
using EPiServer.XForms.Util;

namespace EPiServer.XForms
{
	[Serializable]
	public partial class XFormData : IItem
	{
		private Guid _id;
		private Guid _formId;
		private Guid _pageGuid;
		private string _userName;
		private DateTime _datePosted;
		private ChannelOptions _channelOptions;
		private string _mailTo;
		private string _mailFrom;
		private string _mailSubject;
		private string _customUrl;
		private SerializableXmlDocument _data;

		public object Id
		{
			get { return _id; }
		}

		public string Name
		{
			get { return _userName; }
		}

		public Guid PageGuid
		{
			get { return _pageGuid; }
		}

		public SerializableXmlDocument Data
		{
			get { return _data; }
			set { _data = value; }
		}
	}
}
