// Stand-in for the CMS library (5.2): a stored form; the engine copies the old form's fields into it by name.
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
		private string _createdBy;
		private string _changedBy;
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
			set { _id = (Guid)value; }
		}

		public string Name
		{
			get { return _formName; }
		}

		public string FormName
		{
			get { return _formName; }
		}

		public string CreatedBy
		{
			get { return _createdBy; }
			set { _createdBy = value; }
		}

		public string ChangedBy
		{
			get { return _changedBy; }
			set { _changedBy = value; }
		}

		public SerializableXmlDocument Document
		{
			get { return _document; }
			set { _document = value; }
		}
	}
}
