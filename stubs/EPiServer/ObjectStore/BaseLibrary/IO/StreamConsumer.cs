// Stand-in for the CMS library (5.2): stream helpers.
using System.IO;

namespace EPiServer.BaseLibrary.IO
{
	public static partial class StreamConsumer
	{
		/// <summary>
		/// Copies the rest of source into target.
		/// </summary>
		public static void CopyToEnd(Stream source, Stream target)
		{
			source.CopyTo(target);
		}
	}
}
