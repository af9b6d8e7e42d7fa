namespace Oblerio.DaliConfigurator.Communication.Enumerations
{
	/// <summary>
	/// Contains the codes for ScanResult.
	/// </summary>
	public enum ScanResult
	{
		/// <summary>
		/// No Error.
		/// </summary>
		NoError = 0x00,
		/// <summary>
		/// General Error.
		/// </summary>
		GeneralError = 0x01,
		/// <summary>
		/// Invalid Position.
		/// </summary>
		InvalidPosition = 0x02,
		/// <summary>
		/// Other Module at Position.
		/// </summary>
		OtherModuleAtPosition = 0x03,
	}
}
