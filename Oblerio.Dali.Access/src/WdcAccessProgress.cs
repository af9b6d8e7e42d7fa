using System.Diagnostics.CodeAnalysis;
using Oblerio.Dali.WDC.Utils;

namespace Oblerio.Dali.Access
{
	/// <summary>
	/// Adapts the WDC progress callbacks to the caller's IProgressReporter, translating each report
	/// into this assembly's WriteProgressValue type.
	/// </summary>
	internal class WdcAccessProgress : WdcProgress
	{
		#region Private-Attributes

		private IProgressReporter _reporter;

		#endregion /Private-Attributes

		#region Construction

		public WdcAccessProgress(IProgressReporter reporter, uint maxProgress) : base(maxProgress)
		{
			_reporter = reporter;
		}

		#endregion /Construction

		#region Public-Methods

		public override void Report(Oblerio.Dali.WDC.Utils.WriteProgressValue value)
		{
			_reporter?.Report(new WriteProgressValue(value.WrittenParameters, value.TotalParameters, value.Message));
		}

		#endregion /Public-Methods

		#region Public-Properties

		public override Oblerio.Dali.WDC.Utils.ProgressReportGranularity ProgressReportGranularity
		{
			// The cast maps by numeric value, so both granularity enums must keep the same member
			// order. Without a reporter (progress may be null) it is Module (0).
			get { return (Oblerio.Dali.WDC.Utils.ProgressReportGranularity)(_reporter?.ProgressReportGranularity ?? Oblerio.Dali.Access.ProgressReportGranularity.Module); }
		}

		#endregion /Public-Properties
	}
}
