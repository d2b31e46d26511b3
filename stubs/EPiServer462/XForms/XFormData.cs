// Stand-in for the CMS library (4.62): data posted to a form on a page given by its id.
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
		private int _pageId;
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
	}
}
