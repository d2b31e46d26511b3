// Stand-in for the CMS library (5.2): page types, property definitions, language branches and dynamic properties of the site database.
using System;
using System.Collections.Generic;
using System.Data;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.SpecializedProperties;

namespace EPiServer.DataAbstraction
{
	internal static class Rows
	{
		internal static DataRow Single(string what, int id, string sql)
		{
			DataTable rows = DataAccessBase.Query(sql, id);
			if (rows.Rows.Count == 0)
			{
				throw new ArgumentException(string.Format("No {0} with id {1}", what, id));
			}
			return rows.Rows[0];
		}
	}

	public partial class PageDefinitionType
	{
		public int ID { get; set; }

		public string Name { get; set; }

		public static List<PageDefinitionType> List()
		{
			List<PageDefinitionType> types = new List<PageDefinitionType>();
			foreach (DataRow row in DataAccessBase.Query("SELECT pkID, Name FROM tblPageDefinitionType ORDER BY pkID").Rows)
			{
				types.Add(new PageDefinitionType { ID = (int)row[0], Name = (string)row[1] });
			}
			return types;
		}
	}

	public partial class PageDefinition
	{
		public int ID { get; set; }

		public int PageTypeID { get; set; }

		public string Name { get; set; }

		public PageDefinitionType Type { get; set; }

		public static PageDefinition Load(int id)
		{
			DataRow row = Rows.Single("page definition", id, "SELECT d.fkPageTypeID, d.Name, t.pkID, t.Name FROM tblPageDefinition d INNER JOIN tblPageDefinitionType t ON t.pkID = d.fkPageDefinitionTypeID WHERE d.pkID = @p0");
			return new PageDefinition { ID = id, PageTypeID = row[0] is int ? (int)row[0] : 0, Name = (string)row[1], Type = new PageDefinitionType { ID = (int)row[2], Name = (string)row[3] } };
		}

		public void Save()
		{
			DataAccessBase.Execute("UPDATE tblPageDefinition SET fkPageDefinitionTypeID = @p0, Name = @p1 WHERE pkID = @p2", Type.ID, Name, ID);
		}
	}

	public partial class PageType
	{
		public int ID { get; set; }

		public string Name { get; set; }

		public string FileName { get; set; }

		public static PageType Load(int id)
		{
			DataRow row = Rows.Single("page type", id, "SELECT Name, FileName FROM tblPageType WHERE pkID = @p0");
			return new PageType { ID = id, Name = (string)row[0], FileName = row[1] as string };
		}

		public void Save()
		{
			DataAccessBase.Execute("UPDATE tblPageType SET Name = @p0, FileName = @p1 WHERE pkID = @p2", Name, FileName, ID);
		}
	}

	public partial class LanguageBranch
	{
		public int ID { get; set; }

		public string LanguageID { get; set; }

		public static LanguageBranch Load(int id)
		{
			DataRow row = Rows.Single("language branch", id, "SELECT LanguageID FROM tblLanguageBranch WHERE pkID = @p0");
			return new LanguageBranch { ID = id, LanguageID = (string)row[0] };
		}
	}

	// A dynamic property is a value in tblProperty of a definition that belongs to no page type.
	public partial class DynamicProperty
	{
		public PageReference PageLink { get; set; }

		public PropertyData PropertyValue { get; set; }

		public string RawPropertyValue { get; set; }

		internal int DefinitionID;
		internal int LanguageBranchID;
		internal bool InLongString;

		public static DynamicPropertyCollection ListTree()
		{
			DynamicPropertyCollection properties = new DynamicPropertyCollection();
			foreach (DataRow row in DataAccessBase.Query("SELECT pr.fkPageID, pr.fkPageDefinitionID, pr.fkLanguageBranchID, d.Name, t.Name, pr.String, pr.LongString FROM tblProperty pr INNER JOIN tblPageDefinition d ON d.pkID = pr.fkPageDefinitionID INNER JOIN tblPageDefinitionType t ON t.pkID = d.fkPageDefinitionTypeID WHERE d.fkPageTypeID IS NULL ORDER BY pr.fkPageID").Rows)
			{
				// Other types become a PropertyString, and this value object gets only its name.
				// The stored text goes to RawPropertyValue instead, whereas the library's
				// PropertyValue carries the value itself.
				PropertyData value = (string)row[4] == "XhtmlString" ? new PropertyXhtmlString() : (string)row[4] == "Url" ? (PropertyData)new PropertyUrl() : new PropertyString();
				value.Name = (string)row[3];
				properties.Add(new DynamicProperty { PageLink = new PageReference((int)row[0]), DefinitionID = (int)row[1], LanguageBranchID = (int)row[2], PropertyValue = value,
					InLongString = row[5] is DBNull, RawPropertyValue = row[5] is DBNull ? row[6] as string : (string)row[5] });
			}
			return properties;
		}

		public static void SaveCollection(PageReference pageLink, DynamicPropertyCollection properties)
		{
			foreach (DynamicProperty property in properties)
			{
				PageDB.OnBeforeSavingProperty(property.PropertyValue);
				// Only RawPropertyValue is written back, to the column it was read from, and only
				// rows that already exist are updated. Unlike the library, what PropertyValue
				// holds is not saved.
				DataAccessBase.Execute("UPDATE tblProperty SET String = @p0, LongString = @p1 WHERE fkPageID = @p2 AND fkPageDefinitionID = @p3 AND fkLanguageBranchID = @p4",
					property.InLongString ? null : property.RawPropertyValue, property.InLongString ? property.RawPropertyValue : null, pageLink.ID, property.DefinitionID, property.LanguageBranchID);
				property.PropertyValue.IsModified = false;
			}
		}
	}

	public partial class DynamicPropertyCollection : List<DynamicProperty>
	{
	}
}
