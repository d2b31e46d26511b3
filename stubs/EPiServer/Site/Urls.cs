// Stand-in for the CMS library (5.2): URLs split into parts, the edit UI's address, and permanent links of pages that have a GUID.
using System;
using System.Collections.Specialized;
using System.Data;
using System.Web;
using EPiServer.Configuration;
using EPiServer.DataAccess;

namespace EPiServer
{
	public partial class UrlBuilder
	{
		private readonly string _authority = string.Empty;
		private readonly string _fragment = string.Empty;

		public UrlBuilder(string url)
		{
			int hash = url.IndexOf('#');
			if (hash >= 0)
			{
				_fragment = url.Substring(hash);
				url = url.Substring(0, hash);
			}
			int query = url.IndexOf('?');
			QueryCollection = HttpUtility.ParseQueryString(query < 0 ? string.Empty : url.Substring(query + 1));
			Path = query < 0 ? url : url.Substring(0, query);
			if (Path.Contains("://"))
			{
				Uri uri = new Uri(Path);
				_authority = uri.GetLeftPart(UriPartial.Authority);
				Path = uri.AbsolutePath;
			}
		}

		public string Path { get; set; }

		public NameValueCollection QueryCollection { get; private set; }

		public bool HasAuthorityPart
		{
			get { return _authority.Length > 0; }
		}

		public override string ToString()
		{
			string query = QueryCollection.ToString();
			return _authority + Path + (query.Length > 0 ? "?" + query : string.Empty) + _fragment;
		}
	}

	public partial class UriSupport
	{
		// The path under the site's uiUrl (siteSettings).
		public static string ResolveUrlFromUIBySettings(string path)
		{
			string ui = SiteConfig.SiteSetting("uiUrl");
			return VirtualPathUtility.AppendTrailingSlash(ui.StartsWith("~") ? VirtualPathUtility.ToAbsolute(ui) : ui) + path;
		}
	}
}

namespace EPiServer.Web
{
	public partial class PermanentLinkMap
	{
		internal Guid Guid;
		internal NameValueCollection Query;

		public UrlBuilder PermanentLinkUrl
		{
			get { return new UrlBuilder("~/link/" + Guid.ToString("N") + ".aspx" + (Query.Count > 0 ? "?" + Query : string.Empty)); }
		}
	}

	// Maps a site-local link to a page (its id query value) to the page's permanent link, keeping its other query values, for pages with a PageGUID.
	public partial class PermanentLinkMapStore
	{
		public static PermanentLinkMap Find(UrlBuilder url)
		{
			int id;
			if (url.HasAuthorityPart || !int.TryParse(url.QueryCollection["id"], out id))
			{
				return null;
			}
			DataTable rows = DataAccessBase.Query("SELECT PageGUID FROM tblPage WHERE pkID = @p0 AND PageGUID IS NOT NULL", id);
			NameValueCollection query = HttpUtility.ParseQueryString(url.QueryCollection.ToString());
			query.Remove("id");
			return rows.Rows.Count == 0 ? null : new PermanentLinkMap { Guid = new Guid((string)rows.Rows[0][0]), Query = query };
		}

		public static bool TryToPermanent(string url, out string permanentUrl)
		{
			PermanentLinkMap map = Find(new UrlBuilder(url));
			permanentUrl = map == null ? null : map.PermanentLinkUrl.ToString();
			return map != null;
		}
	}
}
