namespace Oblerio.Dali.Access
{
	/// <summary>
	/// A progress report: parameters written so far, the total to write and a message
	/// </summary>
	public class WriteProgressValue
	{
		/// <summary>
		/// A progress report
		/// </summary>
		/// <param name="writtenParameters"></param>
		/// <param name="totalParameters"></param>
		/// <param name="message"></param>
		public WriteProgressValue(uint writtenParameters, uint totalParameters, string message)
		{
			WrittenParameters = writtenParameters;
			TotalParameters = totalParameters;
			Message = message;
		}

		/// <summary>
		/// Gets the number of parameters written so far
		/// </summary>
		public uint WrittenParameters { get; private set; }

		/// <summary>
		/// Gets the number of parameters to write
		/// </summary>
		public uint TotalParameters { get; private set; }

		/// <summary>
		/// Gets the message of the report
		/// </summary>
		public string Message { get; private set; }
	}
}
