// Stand-in for the CMS library (5.2): pages of the site database, read by id and language, and their URL segments.
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using EPiServer.Configuration;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.Globalization;

namespace EPiServer.Core
{
	public partial class PageReference
	{
		public PageReference(int pageID) : this(pageID, 0, null)
		{
		}

		public static PageReference RootPage
		{
			get { return new PageReference(int.Parse(SiteConfig.SiteSetting("pageRootId"))); }
		}

		public static PageReference WasteBasket
		{
			get { return new PageReference(int.Parse(SiteConfig.SiteSetting("pageWastebasketId"))); }
		}
	}

	public partial class PageData
	{
		public PageReference PageLink { get; internal set; }

		public int PageTypeID { get; internal set; }

		internal string PageName;
		internal object ParentID;
		internal int LanguageBranchID;
	}
}

namespace EPiServer.Globalization
{
	public partial class LanguageSelector
	{
		internal readonly string LanguageBranch;

		public LanguageSelector(string languageBranch)
		{
			LanguageBranch = languageBranch;
		}

		public static LanguageSelector MasterLanguage()
		{
			return new LanguageSelector(null);
		}
	}
}

namespace EPiServer
{
	public partial class DataFactory
	{
		private static readonly DataFactory _instance = new DataFactory();

		public static DataFactory Instance
		{
			get { return _instance; }
		}

		public PageData GetPage(PageReference pageLink, LanguageSelector selector)
		{
			DataTable rows = DataAccessBase.Query("SELECT p.fkPageTypeID, p.fkParentID, l.Name, l.fkLanguageBranchID FROM tblPage p INNER JOIN tblPageLanguage l ON l.fkPageID = p.pkID INNER JOIN tblLanguageBranch b ON b.pkID = l.fkLanguageBranchID WHERE p.pkID = @p0 AND (b.LanguageID = @p1 OR (@p1 IS NULL AND l.fkLanguageBranchID = p.fkMasterLanguageBranchID))",
				pageLink.ID, selector.LanguageBranch);
			if (rows.Rows.Count == 0)
			{
				// A missing page and a page that lacks the language both throw ArgumentException
				// here, where the library throws PageNotFoundException for a missing page.
				throw new ArgumentException(string.Format("Page {0} has no language '{1}'", pageLink.ID, selector.LanguageBranch ?? "master"));
			}
			DataRow row = rows.Rows[0];
			return new PageData { PageLink = new PageReference(pageLink.ID), PageTypeID = (int)row[0], ParentID = row[1], PageName = row[2] as string, LanguageBranchID = (int)row[3] };
		}
	}
}

namespace EPiServer.Web
{
	public partial class UrlSegment
	{
		// The page name in lower case letters and digits joined by '-', numbered when a sibling in the same language has it.
		public static string GetUniqueURLSegment(PageData page)
		{
			string name = Regex.Replace((page.PageName ?? string.Empty).ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
			if (name.Length == 0)
			{
				name = page.PageLink.ID.ToString();
			}
			HashSet<string> taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (DataRow row in DataAccessBase.Query("SELECT l.URLSegment FROM tblPageLanguage l INNER JOIN tblPage p ON p.pkID = l.fkPageID WHERE p.fkParentID = @p0 AND l.fkLanguageBranchID = @p1 AND l.fkPageID <> @p2 AND l.URLSegment IS NOT NULL",
				page.ParentID, page.LanguageBranchID, page.PageLink.ID).Rows)
			{
				taken.Add((string)row[0]);
			}
			string segment = name;
			for (int n = 1; taken.Contains(segment); n++)
			{
				segment = name + n;
			}
			return segment;
		}
	}
}
