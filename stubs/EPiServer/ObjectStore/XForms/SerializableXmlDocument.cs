// Stand-in for the CMS library (4.62 and 5.2, one source): an XML document that serializes as its markup.
using System;
using System.Runtime.Serialization;
using System.Xml;

namespace EPiServer.XForms.Util
{
	[Serializable]
	public partial class SerializableXmlDocument : XmlDocument, ISerializable
	{
		public SerializableXmlDocument()
		{
		}

		protected SerializableXmlDocument(SerializationInfo info, StreamingContext context)
		{
			string xml = info.GetString("XmlDocumentString");
			if (xml.Length > 0)
			{
				LoadXml(xml);
			}
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("XmlDocumentString", OuterXml);
		}
	}
}
