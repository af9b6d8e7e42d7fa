namespace Oblerio.Dali.WDC.Utils
{
    /// <summary>
    /// The progress of writing a project to the DALI modules, counted in parameters written.
    /// </summary>
    public abstract class WdcProgress
    {
        protected WdcProgress(uint maxProgress)
        {
            MaxProgress = maxProgress;
        }

        public uint ActualProgress { get; set; }
        public uint MaxProgress { get; }

        /// <summary>
        /// In emulation mode nothing is sent; the progress is only counted.
        /// </summary>
        public bool IsEmulationMode { get; set; }

        /// <summary>
        /// The number of devices the next broadcast writes reach; each value written by broadcast
        /// counts that many steps.
        /// </summary>
        public uint BroadcastDeviceCount { internal get; set; }

        /// <summary>
        /// The finest granularity of the reports this progress wants.
        /// </summary>
        public abstract ProgressReportGranularity ProgressReportGranularity { get; }

        public abstract void Report(WriteProgressValue value);
    }

    /// <summary>
    /// A progress report.
    /// </summary>
    public class WriteProgressValue
    {
        public WriteProgressValue(uint writtenParameters, uint totalParameters, string message)
        {
            WrittenParameters = writtenParameters;
            TotalParameters = totalParameters;
            Message = message;
        }

        public uint WrittenParameters { get; }
        public uint TotalParameters { get; }
        public string Message { get; }
    }

    /// <summary>
    /// How fine a progress report is, from the coarsest to the finest.
    /// </summary>
    public enum ProgressReportGranularity
    {
        Module,
        Device,
        Parameter
    }
}
