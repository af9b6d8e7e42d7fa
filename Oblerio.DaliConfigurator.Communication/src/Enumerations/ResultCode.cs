/*
 * Zero reports success, and values one to six each name a refusal or failure.
 */
namespace Oblerio.DaliConfigurator.Communication.Enumerations
{
	public enum ResultCode
	{
		Success = 0,
		NotSupported = 1,
		InvalidArgument = 2,
		OutOfRange = 3,
		DeniedLocked = 4,
		DeniedBusy = 5,
		FlowError = 6
	}
}
