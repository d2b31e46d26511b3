// Stand-in for the CMS library (5.2): the property values that dynamic properties hold, and the link replacement in XHTML.
using System;
using System.Text.RegularExpressions;
using System.Web;
using EPiServer.Core;

namespace EPiServer.Core
{
	public partial class PropertyData
	{
		public string Name { get; set; }

		public bool IsModified { get; set; }
	}
}

namespace EPiServer.SpecializedProperties
{
	public partial class PropertyXhtmlString : PropertyData
	{
		private static readonly Regex _links = new Regex(@"\b(href|src)(\s*=\s*)(""|')(.*?)\3", RegexOptions.IgnoreCase | RegexOptions.Singleline);

		// Gives the HTML with every href and src value passed through the converter.
		public string ReplaceHtmlLinks(string html, Func<string, string> convertUrl)
		{
			if (html == null)
			{
				return null;
			}
			return _links.Replace(html, m => m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value
				+ HttpUtility.HtmlAttributeEncode(convertUrl(HttpUtility.HtmlDecode(m.Groups[4].Value))) + m.Groups[3].Value);
		}
	}

	public partial class PropertyUrl : PropertyData
	{
	}
}

namespace EPiServer.Enterprise.Mirroring
{
	public partial class MirroringManager
	{
		// Notes a property being saved for mirroring; the stand-in site mirrors to nowhere, so there is nothing to note.
		public static void PropertyEvent(object sender, EventArgs e)
		{
		}
	}
}
