/*
 * Opcode bytes for control device commands, queries and instance timer parameters, one value per
 * code sent on the bus. Several values repeat: the timer entries reuse 0x1D, 0x1E, 0x3C and 0x3F
 * from earlier entries. Because of that, casting a received byte back to this enum, or calling
 * ToString or Enum.GetName on it, cannot tell which name was meant.
 */
namespace Oblerio.DaliConfigurator.Communication.Enumerations
{
    public enum ControlDeviceCommmand
    {
        IdentifyDevice = 0x00,
        ResetPowerCycleSeen = 0x01,
        Reset = 0x10,
        ResetMemoryBank = 0x11,
        SetShortAddress = 0x14,
        EnableWriteMemory = 0x15,
        AddToDeviceGroups00To15 = 0x19,
        AddToDeviceGroups16To31 = 0x1A,
        RemoveFromDeviceGroups0015 = 0x1B,
        RemoveFromDeviceGroups1631 = 0x1C,
        StartQuiesenceMode = 0x1D,
        StopQuiesenceMode = 0x1E,
        SavePersistentVariables = 0x21,
        QueryDeviceStatus = 0x30,           //GET parameter
        QueryInputDeviceError = 0x32,       //GET parameter
        QueryVersionNumber = 0x34,
        QueryNumberOfInstance = 0x35,       //GET parameter
        QueryContentDtr0 = 0x36,
        QueryContentDtr1 = 0x37,
        QueryContentDtr2 = 0x38,
        QueryRandomAddressH = 0x39,
        QueryRandomAddressM = 0x3A,
        QueryRandomAddressL = 0x3B,
        ReadMemoryLocation = 0x3C,
        QueryManufacturerSpecificMode = 0x3F,
        QueryQuiesenceMode = 0x40,
        QueryDeviceGroups00To07 = 0x41,
        QueryDeviceGroups08To15 = 0x42,
        QueryDeviceGroups16To23 = 0x43,
        QueryDeviceGroups24To31 = 0x44,
        QueryDeviceCapabilities = 0x46,
        QueryExtendedDeviceVersion = 0x47,  //GET parameter
        QueryResetState = 0x48,             //GET parameter
        SetPrimaryInstanceGroup = 0x64,
        SetInstanceGroup1 = 0x65,
        SetInstanceGroup2 = 0x66,
        SetEventScheme = 0x67,              //M
        SetEventFilter = 0x68,              //M
        QueryInstanceType = 0x80,           
        QueryResolution = 0x81,
        QueryInstanceError = 0x82,    
        QueryInstanceStatus = 0x83,
        QueryEventPriority = 0x84,          //GET parameter
        QueryInstanceEnabled = 0x86,
        QueryPrimaryInstanceGroup = 0x88,
        QueryInstanceGroup1 = 0x89,
        QueryInstanceGroup2 = 0x8A,
        QueryEventScheme = 0x8B,            //GET parameter (no SET parameter)
        QueryInputValue = 0x8C,
        QueryInputValueLatch = 0x8D,
        QueryFeatureType = 0x8E,            //GET parameter
        QueryNextFeatureType = 0x8F,        //GET parameter
        QueryEventFilter0To7 = 0x90,        //GET parameter
        QueryEventFilter8To15 = 0x91,       //GET parameter
        QueryEventFilter16To23 = 0x92,      //GET parameter
        // Instance timer/absolut timer (Get/Set)
        QueryShortTimerIt1 = 0x0A,         //IT1
        QueryShortTimerMinIt1 = 0x0B,      //IT1
        QueryDoubleTimerIt1 = 0x0C,        //IT1
        QueryDoubleTimerMinIt1 = 0x0D,     //IT1
        QueryRepeatTimerIt1 = 0x0E,        //IT1
        QueryStuckTimerIt1 = 0x0F,         //IT1
        QuerySwitchIt2 = 0x1F,             //IT2
        QueryHoldTimerIt3 = 0x2D,          //IT3
        QueryCatchingIt3 = 0x2F,           //IT3
        /// <summary>
        /// 0x3C equals ReadMemoryLocation, and 0x3F on the next line equals
        /// QueryManufacturerSpecificMode; the opcode alone does not tell them apart.
        /// </summary>
        QueryHysteresisMinIt4 = 0x3C,      //IT4
        QueryHysteresisIt4 = 0x3F,         //IT4
        /// <summary>
        /// 0x1D and 0x1E on the next line equal StartQuiesenceMode and StopQuiesenceMode, so these
        /// two also need their context to be read correctly.
        /// </summary>
        QueryDeadtimeTimerIt2 = 0x1D,      //IT2
        QueryReportTimerIt2 = 0x1E,        //IT2
        QueryDeadtimeTimerIt3 = 0x2C,      //IT3
        QueryReportTimerIt3 = 0x2E,        //IT3
        QueryDeadtimeTimerIt4 = 0x3D,      //IT4
        QueryReportTimerIt4 = 0x3E,        //IT4
        // Condition-Dtr1/Dtr2 (Get/Set)
        Dtr1Dtr0 = 0xC7,
        Dtr2Dtr1 = 0xC9
    }
}
