namespace PELRILOR.Base
{
	/// <summary>
	/// Kind of a message given to MyDebug.LogMessage / MyDebug.LogError. Each value is the
	/// message's severity on their 0-10 scale, so values of 6 and up reach the InsightsPool.
	/// </summary>
	public enum LogType
	{
		/// <summary>
		/// A plain trace line, of no severity.
		/// </summary>
		NULL = 0,
		Maintenance = 4,
		Storage = 5,
		Warning = 6,
		MissingLocale = 6,
		/// <summary>
		/// Traces of the battle's flow.
		/// </summary>
		BattleFlow = 6,
		Escape = 6,
		FileNotFound = 7,
		Error = 8,
		/// <summary>
		/// An error worth an error report.
		/// </summary>
		ErrorReport = 9
	}
}
