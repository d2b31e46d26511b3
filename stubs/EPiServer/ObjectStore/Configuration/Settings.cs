// Stand-in for the CMS library (5.2): the site settings in effect.
namespace EPiServer.Configuration
{
	public partial class Settings
	{
		private static Settings _instance;

		public static Settings Instance
		{
			get { return _instance; }
			set { _instance = value; }
		}
	}
}
