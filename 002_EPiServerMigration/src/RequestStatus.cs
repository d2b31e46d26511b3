namespace EPiServer.Migration
{
	/// <summary>
	/// Lists the different request states
	/// </summary>
	internal enum RequestStatus
	{
		/// <summary>
		/// The lowercase member names are part of this enum's shape.
		/// </summary>
		complete,
		inprogress,
		failed
	}
}
