namespace Awesome.Data
{
	/// <summary>
	/// Art der Aufzeichnung
	/// </summary>
	public enum LogType
	{
		/// <summary>
		/// NoLogging is zero, so a default-initialised value means no recording.
		/// </summary>
		NoLogging = 0,
		PeriodicLogging = 1,
		DeltaLogging = 2,
		ChangeLogging = 3
	}
}
