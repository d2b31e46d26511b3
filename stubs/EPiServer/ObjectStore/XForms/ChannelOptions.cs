// Stand-in for the CMS library (4.62 and 5.2, one source): where posted form data goes.
using System;

namespace EPiServer.XForms
{
	[Flags]
	public enum ChannelOptions
	{
		None = 0,
		Database = 1,
		Email = 2,
		CustomUrl = 4
	}
}
