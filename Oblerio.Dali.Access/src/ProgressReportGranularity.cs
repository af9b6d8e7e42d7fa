namespace Oblerio.Dali.Access
{
	/// <summary>
	/// Defines, how granular a progress report is
	/// </summary>
	public enum ProgressReportGranularity
	{
		/// <summary>
		/// Means progress report has module granularity
		/// </summary>
		Module,

		/// <summary>
		/// Means progress report has device granularity
		/// </summary>
		Device,

		/// <summary>
		/// Means progress report has parameter granularity
		/// </summary>
		Parameter
	}
}
