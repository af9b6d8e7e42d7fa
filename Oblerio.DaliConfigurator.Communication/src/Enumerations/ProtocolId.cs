/*
 * Message identifiers where the small base value gives the message kind, and adding 16, 32 or 64
 * marks the device, Osram or Tridonic variant. For example, the query kind is 4, 20, 36 and 68.
 */
namespace Oblerio.DaliConfigurator.Communication.Enumerations
{
	public enum ProtocolId
	{
		CommandGear = 1,
		CommandDevice = 17,
		ConfigurationCommandGear = 3,
		ConfigurationCommandDevice = 19,
		ConfigurationCommandOsram = 35,
		ConfigurationCommandTridonic = 67,
		QueryCommandGear = 4,
		QueryCommandDevice = 20,
		QueryCommandOsram = 36,
		QueryCommandTridonic = 68,
		ControlCommandDevice = 21,
		ControlCommandOsram = 37,
		ControlCommandTridonic = 69,
		RequestModuleDataBaseGear = 6,
		RequestModuleDataBaseDevice = 22,
		RequestModuleDataBaseOsram = 38,
		RequestModuleDataBaseTridonic = 70,
		StateBus = 7,
		StateDevice = 23,
		StateOsram = 39,
		StateTridonic = 71,
		VirtualGroupCommandGear = 8,
		MacroGear = 9,
		MacroDevice = 25,
		MacroOsram = 41,
		MacroTridonic = 73
	}
}
