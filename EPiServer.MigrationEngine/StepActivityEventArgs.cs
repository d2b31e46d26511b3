namespace EPiServer.Migration
{
	/// <summary>
	/// Handler for the different step activity events
	/// </summary>
	public delegate void StepActivityEventHandler(object sender, StepActivityEventArgs e);
}
