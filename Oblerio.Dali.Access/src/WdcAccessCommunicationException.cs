namespace Oblerio.Dali.Access
{
	/// <summary>
	/// Exception type for communication problems
	/// </summary>
	public class WdcAccessCommunicationException : WdcAccessException
	{
		/// <summary>
		/// Exception type for communication problems
		/// </summary>
		/// <param name="message"></param>
		public WdcAccessCommunicationException(string message) : base(message)
		{ }
	}
}
