namespace Oblerio.DaliConfigurator.Communication.Enumerations
{
	/// <summary>
	/// Contains the values for some special values of the 'Operating Parameter'.
	/// </summary>
	public enum GearSpecialCommand
	{
		/// <summary>
		/// These are operating parameter values, not command codes from GearCommand.
		/// </summary>
		Dtr0 = 0xa3,
		Dtr1 = 0xc3,
		Dtr2 = 0xc5
	}
}
