/*
 * Declares the module-level operations for a DALI line: sending commands to gear and devices,
 * querying values, addressing units and running macro operations. A KindOfControl argument picks
 * standard gear, standard devices or one of the vendor kinds. Many operations come in pairs: one
 * form returns bool, and its overload takes waitForResponse and returns a QueryResult. Incoming
 * replies are reachable through ReceivedMessages, alongside the IsAwaitingResponse flag.
 */
using System.Collections.Generic;
using Oblerio.DaliConfigurator.Communication.Enumerations;
using Oblerio.DaliConfigurator.Communication.Mailbox;
namespace Oblerio.DaliConfigurator.Communication.Module
{
	public interface IModuleCommunicationService
	{
		/// <summary>
		/// Exposes the lower-level service next to the module operations, so callers can reach it
		/// directly.
		/// </summary>
		ICommunicationService CommunicationService { get; }
		IList<QueryResult> ReceivedMessages { get; }
		bool IsAwaitingResponse { get; }
		/// <summary>
		/// Osram identification is started and stopped by separate calls, each taking an address
		/// and its AddressType.
		/// </summary>
		bool StartOsramIdentification(byte address, AddressType adrt);
		bool StopOsramIdentification(byte address, AddressType adrt);
		bool SendOsramTerminateCommand();
		/// <summary>
		/// Random and physical-selection addressing take the same flags on start, and each has its
		/// own stop call. eDClass is passed as a raw byte.
		/// </summary>
		QueryResult StartRandomAddressing(KindOfControl kod, bool factorySettings, bool onlyNewDevices, bool localizeDevice, byte eDClass);
		QueryResult StopRandomAddressing(KindOfControl kod);
		QueryResult StartPhysicalSelectionAddressing(KindOfControl kod, bool factorySettings, bool onlyNewDevices, bool localizeDevice, byte eDClass);
		QueryResult StopPhysicalSelectionAddressing(KindOfControl kod);
		/// <summary>
		/// Takes the old, the new and a third free address, together with both device classes.
		/// </summary>
		QueryResult ReplaceShortAddress(KindOfControl kod, byte oldAddress, byte newAddress, byte freeAddress, byte oldDeviceClass, byte newDeviceClass);
		QueryResult GetSerialNumber(KindOfControl kod, byte address, bool fromDataBase);
		QueryResult GetGroupMember(byte groupIndex);
		bool SynchronizeDatabase(KindOfControl kod, bool withResponse);
		bool StartBlink(byte address);
		QueryResult StopBlink(byte address);
		bool StartDimming(byte address, bool checkMinMaxValue, bool offAtMinLevel, bool directionUp, DimmCondition condition);
		bool StopDimming(byte address);
		QueryResult QueryAddressStatus(KindOfControl kod);
		/// <summary>
		/// Read asks for a byte count, while the matching write takes the bytes themselves. Both
		/// locate data by short address, bank number and offset.
		/// </summary>
		QueryResult ReadMemoryBank(KindOfControl kod, byte shortAddress, byte bankNumber, byte offset, byte count);
		QueryResult WriteMemoryBank(KindOfControl kod, byte shortAddress, byte bankNumber, byte offset, byte[] data);
		QueryResult SaveParamsToEeprom(KindOfControl kod);
		bool RestoreParamsToRam(KindOfControl kod);
		/// <summary>
		/// Operating time is set as a 32-bit unsigned value, read back as a QueryResult and erased
		/// by a bool-returning call.
		/// </summary>
		QueryResult SetOperatingTime(byte shortAddress, uint operatingTime);
		QueryResult GetOperatingTime(byte shortAddress);
		bool EraseOperatingTime(byte shortAddress);
		bool ClearVirtualGroup(byte group);
		QueryResult VirtualGroupAssignment(byte shortAddress, byte group, bool add, bool waitForResponse);
		QueryResult QueryVirtualGroup(byte shortAddress);
		bool BroadcastConfig(byte dtrValue, byte eClass, byte cmd);
		/// <summary>
		/// Adds a controlType that defaults to 64 when omitted, which the bool overload above does
		/// not take.
		/// </summary>
		QueryResult BroadcastConfig(byte dtrValue, byte eClass, byte cmd, bool waitForResponse, byte controlType = 64);
		bool DeviceTridonicConfig(byte dtrValue, byte eDaliClass, byte address, byte cmd, bool waitForResponse);
		bool DeviceOsramConfig(byte dtr1Value, byte dtrValue, bool isPlugAndPlayAddress, byte address, byte extendedDataByte, byte channelByte, bool waitForResponse);
		QueryResult ExtGearConfiguration(byte deviceType, byte dtr, byte dtr1, byte dtr2, byte address, byte cmd, DtrMode dtrMode, bool waitForResponse);
		/// <summary>
		/// Colour operations come as store and recall pairs for RGBWAF levels, xy-coordinates and
		/// Tc in mired. Only the store forms take dimmValue and cmd, and the recall forms return
		/// nothing.
		/// </summary>
		bool StoreRgbWafDimlevel(byte adr, byte r, byte g, byte b, byte w, byte a, byte f, byte dimmValue, byte cmd);
		void RecallByRgbWafValue(byte adr, byte r, byte g, byte b, byte w, byte a, byte f);
		bool StoreXyCoordinate(byte adr, ushort xCoordinate, ushort yCoordinate, byte dimmValue, byte cmd);
		void RecallByXyCoordinate(byte adr, ushort xCoordinate, ushort yCoordinate);
		bool StoreTcValue(byte adr, ushort mired, byte dimmValue, byte cmd);
		void RecallByTcValue(byte adr, ushort mired);
		bool StoreParameterByChannel(byte deviceType, byte addressDevice, byte channel, byte addressParameter, byte value);
		QueryResult QueryParameterByChannel(byte deviceType, byte addressDevice, byte channel, byte addressParameter);
		bool SendGearConfigCommand(byte deviceType, byte dtrValue, byte address, byte storeCmd);
		QueryResult SendGearConfigCommand(byte deviceType, byte dtrValue, byte address, byte storeCmd, bool waitForResponse);
		QueryResult ReadRegisterByMbx(byte startReg, byte count);
		bool WriteRegisterByMbx(byte registerNumber, ushort value);
		bool SendBroadcastOnOff(bool on);
		int IncrementLifeSign();
		QueryResult QueryModuleDataBase(KindOfControl kod, byte address, GearCommand cmd);
		QueryResult QueryExtendedVersionForDt0(byte address);
		/// <summary>
		/// Retries and retryAtFrameError are given per call. The first QueryCommand overload below
		/// drops retryAtFrameError, and cmd is a byte array, so several command bytes fit.
		/// </summary>
		QueryResult DtrQueryCommand(byte dtrValue, KindOfControl kod, byte address, byte deviceType, byte[] cmd, int retries, bool retryAtFrameError);
		QueryResult QueryCommand(KindOfControl kod, byte address, byte deviceType, byte[] cmd, int retries);
		QueryResult QueryCommand(KindOfControl kod, byte address, byte deviceType, byte[] cmd, int retries, bool retryAtFrameError);
		QueryResult QueryConfigurationId(byte address, int retries, bool retryAtFrameError);
		QueryResult BusScanQuery(KindOfControl kod, byte address, byte deviceType, byte eDaliType, int retries);
		QueryResult BusScanDiagnosticsQuery(KindOfControl kod, byte address, byte deviceType, byte eDaliType, int retries);
		/// <summary>
		/// Scene and standard group assignment each pair a bool form with a waitForResponse form
		/// that returns a QueryResult.
		/// </summary>
		bool SceneAssignement(byte address, AddressType adrt, byte scene, byte level, bool add);
		QueryResult SceneAssignement(byte address, AddressType adrt, byte scene, byte level, bool add, bool waitForResponse);
		bool GroupAssignementStandard(KindOfControl kod, byte address, AddressType adrt, byte group, bool add);
		QueryResult GroupAssignementStandard(KindOfControl kod, byte address, AddressType adrt, byte group, bool add, bool waitForResponse);
		bool SendConfigurationCommand(KindOfControl kod, byte address, AddressType adrt, byte dataByte, byte cmd);
		QueryResult SendConfigurationCommand(KindOfControl kod, byte address, AddressType adrt, byte dataByte, byte cmd, bool waitForResponse);
		bool BroadcastSilent(bool shutUp);
		bool SingleSilent(KindOfControl kod, byte address, byte eDaliClass, bool shutUp);
		bool BroadcastEnableIndirectMode(bool enable);
		bool SingleEnableIndirectMode(KindOfControl kod, byte address, byte eDaliClass, bool enable);
		/// <summary>
		/// waitForResponse defaults to false when omitted.
		/// </summary>
		bool DeleteShortAddress(KindOfControl kod, byte address, byte eDaliClass, bool waitForResponse = false);
		bool SendGearResetCommand(byte address, AddressType adrt);
		bool SendDeviceCommand(KindOfControl kod, byte address, AddressType adrt, params byte[] cmd);
		/// <summary>
		/// Virtual groups are addressed by number and take either a GearCommand or, in the Dapc
		/// variant, a raw level.
		/// </summary>
		bool VirtualGroupCommand(byte groupNo, GearCommand cmd);
		bool VirtualGroupDapcCommand(byte groupNo, byte level);
		bool SendDaliCommand(byte address, AddressType adrt, byte deviceType, GearCommand cmd);
		bool SwitchGearOnOff(byte address, AddressType adrt, bool on);
		bool DirectArcPowerGear(byte address, AddressType adrt, byte level);
		bool QueryBusState();
		QueryResult QueryBusState(bool waitForResponse);
		QueryResult DtrQueryGear(byte deviceType, byte address, byte dtrValue, byte command, int retries, bool retryAtFrameError);
		QueryResult DoubleQuery(KindOfControl kod, byte deviceType, byte address, byte param0, byte param1, byte param2, byte param3, int retries, bool retryAtFrameError);
		/// <summary>
		/// Takes arrays of DTR values and store commands in place of the single bytes used by
		/// SendGearConfigCommand.
		/// </summary>
		bool SendTripleGearConfigCommand(byte deviceType, byte address, byte[] dtrValue, byte[] storeCmd);
		bool GroupAssignmentSensor(byte address, byte group, bool add, bool waitForResponse);
		/// <summary>
		/// Groups arrive here as one 32-bit value, while GroupAssignmentSensor takes a single group
		/// byte.
		/// </summary>
		bool AddSensorGroups(byte address, uint groups, bool waitForResponse);
		/// <summary>
		/// dtrValues holds nullable bytes, so single entries can be left null.
		/// </summary>
		bool ControlDeviceConfig(byte address, byte instanceType, byte?[] dtrValues, byte cmd, bool waitForResponse);
		bool ControlDeviceTerminate();
		/// <summary>
		/// The defaults of address 255 and AddressType.BcastAddressCmd mean a call naming only the
		/// control kind uses broadcast addressing.
		/// </summary>
		bool SendSavePersistentVariablesCommand(KindOfControl deviceType, byte address = 255, AddressType addressType = AddressType.BcastAddressCmd);
		QueryResult QueryModuleShortAddress();
		bool SendChangeLockingStateGearDt19(byte address, int value);
		/// <summary>
		/// dtrIndex defaults to 0 when omitted.
		/// </summary>
		bool SendControlDeviceSingleDtr(byte value, byte dtrIndex = 0);
		bool SendDtr0Dtr1Command(KindOfControl controlType, byte valueDtr0, byte valueDtr1);
		QueryResult ReadMemoryLocation(KindOfControl controlType, byte address);
		/// <summary>
		/// Like ReadMemoryLocation above, takes a KindOfControl and a single address and returns a
		/// QueryResult.
		/// </summary>
		QueryResult QueryContentDtr0(KindOfControl controlType, byte address);
	}
}
