namespace Oblerio.DaliConfigurator.Communication.Enumerations
{
	/// <summary>
	/// Contains the data transfer register 0 values as return from a ReportColour command,
	/// if the report is sent from a DALI color controller.
	/// </summary>
	public enum QueryColorDtrValues
	{
		/// <summary>
		/// Several values match the GearCommand colour codes at 0xE0-0xE2 and 0xE9-0xF0, but here
		/// they are only read back as DTR0 contents.
		/// </summary>
		ReportXCoordinate = 0xE0,
		ReportYCoordinate = 0xE1,
		ReportColorTc = 0xE2,
		ReportRedDimmlevel = 0xE9,
		ReportGreenDimmlevel = 0xEA,
		ReportBlueDimmlevel = 0xEB,
		ReportWhiteDimmlevel = 0xEC,
		ReportAmberDimmlevel = 0xED,
		ReportFreecolourDimmlevel = 0xEE,
		ReportColorType = 0xF0
	}
}
