// Stand-in for the CMS library (4.62): a stored form; creator and changer are user SIDs.
using System;
using EPiServer.BaseLibrary;
using EPiServer.XForms.Util;

namespace EPiServer.XForms
{
	[Serializable]
	public partial class XForm : IItem
	{
		private Guid _id;
		private string _formName;
		private DateTime _created;
		private DateTime _changed;
		private int _createdBy;
		private int _changedBy;
		private int _responsePageId;
		private bool _allowMultiplePost;
		private bool _allowAnonymousPost;
		private string _customUrl;
		private string _mailTo;
		private string _mailFrom;
		private string _mailSubject;
		private SerializableXmlDocument _document;

		public object Id
		{
			get { return _id; }
		}

		public string Name
		{
			get { return _formName; }
		}
	}
}
