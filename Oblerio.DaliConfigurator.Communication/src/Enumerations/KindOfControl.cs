/*
 * Selects standard gear, a standard device, or one of two vendor-specific kinds.
 */
namespace Oblerio.DaliConfigurator.Communication.Enumerations
{
	public enum KindOfControl
	{
		ControlGear = 0,
		ControlDevice = 1,
		ControlOsram = 2,
		ControlTridonic = 3
	}
}
