namespace Oblerio.Dali.Access
{
	/// <summary>
	/// An interface to reporting progress
	/// </summary>
	public interface IProgressReporter : IProgress<WriteProgressValue>
	{
		/// <summary>
		/// Gets a value that indicates how precise the progress reports
		/// </summary>
		ProgressReportGranularity ProgressReportGranularity { get; }
	}
}
