// Stand-in for the CMS library (5.2): the page tree comparison types the object store has schemas for.
namespace EPiServer.Enterprise.Diff
{
	public partial class TreeDiffInfo
	{
	}

	public partial class TreeNode
	{
	}

	public partial class TreeNodeLanguage
	{
	}
}
