// Stand-in for the CMS library (5.2): reads the site's episerver section from its web.config.
using System.IO;
using System.Web;
using System.Xml;

namespace EPiServer.Configuration
{
	internal static class SiteConfig
	{
		internal static XmlNodeList Select(string xpath)
		{
			XmlDocument config = new XmlDocument();
			config.Load(Path.Combine(HttpRuntime.AppDomainAppPath, "web.config"));
			XmlNamespaceManager namespaces = new XmlNamespaceManager(config.NameTable);
			namespaces.AddNamespace("epi", "http://EPiServer.Configuration.EPiServerSection");
			return config.SelectNodes("/configuration/epi:episerver/" + xpath, namespaces);
		}

		internal static string SiteSetting(string name)
		{
			return ((XmlElement)Select("epi:sites/epi:site/epi:siteSettings")[0]).GetAttribute(name);
		}
	}
}
