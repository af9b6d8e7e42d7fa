/*
 * Numbers the macro operations consecutively from 0x0001 to 0x001E. They cover addressing,
 * blinking, dimming, virtual groups, memory banks, registers and operating time.
 */
namespace Oblerio.DaliConfigurator.Communication.Enumerations
{
	public enum MacroCode
	{
		AddressingByRandom = 0x0001,
		AddressingByPhysicalSelection = 0x0002,
		ReplaceShortAddress = 0x0003,
		PerformSequence = 0x0004,
		GetSerialNumber = 0x0005,
		SynchonizeDatabase = 0x0006,
		StartBlinking = 0x0007,
		StopBlinking = 0x0008,
		StartDimming = 0x0009,
		StopDimming = 0x000A,
		ClearVirtualGroup = 0x000B,
		GetStatus = 0x000C,
		ReadMemoryBank = 0x000D,
		WriteMemoryBank = 0x000E,
		SaveLine = 0x000F,
		RestoreLine = 0x0010,
		GetOperationTimeGear = 0x0011,
		EraseOperationTimeGear = 0x0012,
		AddToVirtualGroupGear = 0x0013,
		RemoveFromVirtualGroupGear = 0x0014,
		QueryVirtualGroupGear = 0x0015,
		BroadcastConfig = 0x0016,
		ReadRegister = 0x0017,
		WriteRegister = 0x0018,
		DeviceConfig = 0x0019,
		SwitchDaliVoltage = 0x001A,
		DoubleQuery = 0x001B,
		GetGroupMember = 0x001C,
		ExtGearConfig = 0x001D,
		SetOperatingTime = 0x001E,
		/// <summary>
		/// Stands apart from the consecutive run, since 0x001F to 0x0023 have no member.
		/// </summary>
		QueryModuleShortAddress = 0x0024
	}
}
