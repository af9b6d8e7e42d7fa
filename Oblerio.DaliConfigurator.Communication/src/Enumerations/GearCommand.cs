namespace Oblerio.DaliConfigurator.Communication.Enumerations
{
	/// <summary>
	/// Part III 11.3 of the DALI specification
	/// </summary>
	public enum GearCommand
	{
		/// <summary>
		/// Aliased members (same value, two names) are legal in C#, but ToString and Enum.Parse
		/// return only one of the names for a shared value, and a switch cannot have case labels
		/// for both aliases.
		/// </summary>
		Off = 0x00,											// 00000000	Off	201
		Up=0x01,												// 00000001	Up	202
		Down=0x02,											// 00000010	Down	203
		StepUp=0x03,											// 00000011	Step Up	204
		StepDown=0x04,											// 00000100	Step Down	204
		RecallMaxLevel=0x05,								// 00000101	Recall Max Level	205
		RecallMinLevel=0x06,								// 00000110	Recall Min Level	206
		StepDownAndOff=0x07,								// 00000111	Step down and OFF	207
		OnAndStepUp=0x08,									// 00001000	ON and Step Up	208
		EnableDapcSequence=0x09,							// 00001001	Enable Dapc sequence	208
		/// <summary>
		/// Base code for a block of 16: the scene number 0-15 goes in the low nibble, so scene 5 is
		/// 0x10 + 5 = 0x15.
		/// </summary>
		GoToScene=0x10,										// 0001****	GoTo Scene (*=0-15)	209
		Reset=0x20,											// 00100000	RESET	210
		SavePersistentVariables=0x22,						// 00100010	Save Persistent Variables	211
		StoreActualLevelInTheDtr=0x21,						// 00100001	Store the actual level in the DTR	211
		StoreTheDtrAsMaxLevel=0x2A,							// 00101010	Store the DTR as Max Level	215
		StoreTheDtrAsMinLevel=0x2B,							// 00101011	Store the DTR as Min Level	215
		StoreTheDtrAsSystemFailureLevel=0x2C,				// 00101100	Store the DTR as System Failure Level	216
		StoreTheDtrAsPowerOnLevel=0x2D,						// 00101101	Store the DTR as Power On Level	216
		StoreTheDtrAsFadeTime=0x2E,							// 00101110	Store the DTR as Fade Time	217
		StoreTheDtrAsFadeRate=0x2F,							// 00101111	Store the DTR as Fade Rate	217
		/// <summary>
		/// Base code for a block of 16 per scene: scene 3 is 0x40 + 3 = 0x43.
		/// </summary>
		StoreTheDtrAsScene=0x40,							// 01000000	Store the DTR as Scene 0	217
		/// <summary>
		/// Base code for a block of 16: the scene index is added, giving 0x50 to 0x5F.
		/// </summary>
		RemoveFromScene=0x50,								// 0101****	Remove from Scene (*=0-15)	217
		/// <summary>
		/// Base code for a block of 16: the group index is added, so group 12 is 0x60 + 12 = 0x6C.
		/// </summary>
		AddToGroup=0x60,									// 0110****	Add to Group (*=0-15)	221
		/// <summary>
		/// Base code for a block of 16: the group index is added, giving 0x70 to 0x7F.
		/// </summary>
		RemoveFromGroup=0x70,								// 0111****	Remove from Group (*=0-15)	242
		StoreTheDtrAsShortAddress=0x80,						// 10000000	Store the DTR as Short Address	225
		EnableWriteMemory=0x81,								// 10000001	Enable Write Memory	225
		QueryStatus=0x90,									// 10010000	Query Status	226
		QueryBallast=0x91,									// 10010001	Query Ballast	227
		QueryLampFailure=0x92,								// 10010010	Query Lamp Failure	227
		QueryLampPowerOn=0x93,								// 10010011	Query Lamp Power On	227
		QueryLimitError=0x94,								// 10010100	Query Limit Error	227
		QueryResetState=0x95,								// 10010101	Query Reset State	228
		QueryMissingShortAddress=0x96,						// 10010110	Query Missing Short Address	228
		QueryVersionNumber=0x97,							// 10010111	Query Version Number	228
		QueryContentDtr=0x98,								// 10011000	Query Content DTR	228
		QueryDeviceType=0x99,								// 10011001	Query Device Type	230
		QueryPhysicalMinimumLevel=0x9A,						// 10011010	Query Physical Minimum Level	230
		QueryPowerFailure=0x9B,								// 10011011	Query Power Failure	231
		/// <summary>
		/// These three codes are read as operating parameters with device type 0, not as plain DTR
		/// queries.
		/// </summary>
		QueryLampType=0x9C,        	// Operating Parameter CP 23, DT 0	// 10011100	Query Content DTR1	231
		QueryLampWattageHigh=0x9D, 	// Operating Parameter CP 23, DT 0	// 10011101	Query Content DTR2	231
		QueryLampWattageLow=0x9E, 	// Operating Parameter CP 23, DT 0
		QueryActualLevel=0xA0,								// 10100000	Query Actual Level	231
		QueryMaxLevel=0xA1,									// 10100001	Query Max Level	231
		QueryMinLevel=0xA2,									// 10100010	Query Min Level	232
		QueryPowerOnLevel=0xA3,								// 10100011	Query Power On Level	232
		QuerySystemFailureLevel=0xA4,						// 10100100	Query System Failure Level	232
		QueryFadeTimeFadeRate=0xA5,							// 10100101	Query Fade Time/Fade Rate	232
		/// <summary>
		/// Base code for a block of 16: the scene index is added, so scene 15 is 0xB0 + 15 = 0xBF.
		/// </summary>
		QuerySceneLevel=0xB0,								// 1011****	Query Scene Level (*=0-15)	233
		QueryGroups0To7=0xC0,								// 11000000	Query Groups 0-7	238
		QueryGroups8To15=0xC1,								// 11000001	Query Groups 8-15	238
		QueryRandomAddressH=0xC2,							// 11000010	Query Random Address (H)	239
		QueryRandomAddressM=0xC3,							// 11000011	Query Random Address (M)	239
		QueryRandomAddressL=0xC4,							// 11000100	Query Random Address (L)	239
		ReadMemoryLocation=0xC5,			// Operating Parameter CP 34 and DT 0	// 11000101	Read Memory Location	239
		/// <summary>
		/// From 0xE0 on, most values carry two names. The meaning of a code depends on the device
		/// type sent with it, so the enum value alone does not say which command it is.
		/// </summary>
		Rest=0xE0,													// 11100000	-	241
		SetTemporaryXCoordinate=0xE0,								// 11100000	Set Temporary x-coordinate	241
		Inhibit=0xE1,												// 11100001	Inhibit	241
		SetTemporaryYCoordinate=0xE1,								// 11100001	Set Temporary y-coordinate	241
		ReLightResetInhibit=0xE2,									// 11100010	Re-light/Reset Inhibit	241
		Activate=0xE2,												// 11100010	Activate	241
		StartFunctionTest=0xE3,										// 11100011	Start Function Test	242
		XCoordinateStepUp=0xE3,										// 11100011	x-coordinate step up	242
		StartDurationTest=0xE4,										// 11100100	Start Duration Test	243
		XCoordinateStepDown=0xE4,									// 11100100	x-coordinate step down	243
		StopTest=0xE5,												// 11100101	Stop Test	244
		YCoordinateStepUp=0xE5,										// 11100101	y-coordinate step up	244
		ResetFunctionTestDoneFlag=0xE6,								// 11100110	Reset Function Test Done Flag	244
		YCoordinateStepDown=0xE6,									// 11100110	y-coordinate step down	244
		ResetDurationTestDoneFlag=0xE7,								// 11100111	Reset Duration Test Done Flag	244
		SetTemporaryColourTemperatureTc=0xE7,						// 11100111	Set Temporary colour temperature Tc	244
		ResetLampTime=0xE8,											// 11101000	Reset Lamp Time	244
		ColourTemperatureTcStepCooler=0xE8,							// 11101000	Colour temperature Tc step cooler	244
		StoreDtrAsEmergencyLevel=0xE9,								// 11101001	Store DTR as emergency level	244
		ColourTemperatureTcStepWarmer=0xE9,							// 11101001	Colour temperature Tc step warmer	244
		StoreTestDelayTimeHighByte=0xEA,							// 11101010	Store Test Delay Time (high-byte)	244
		SetTemporaryPrimaryNDimlevel=0xEA,							// 11101010	Set temporary primary N dim-level	244
		StoreTestDelayTimeLowByte=0xEB,								// 11101011	Store Test Delay Time (low-byte)	245
		SetTemporaryRgbDimlevel=0xEB,								// 11101011	Set temporary RGB dim-level	245
		StoreFunctionTestInterval=0xEC,								// 11101100	Store function test interval	245
		SetTemporaryWafDimlevel=0xEC,								// 11101100	Set temporary WAF dim-level	245
		StoreDurationTestInterval=0xED,								// 11101101	Store Duration Test Interval	245
		SetTemporaryRgbwafControl=0xED,								// 11101101	Set temporary RGBWAF control	245
		StoreTestExecutionTimeout=0xEE,								// 11101110	Store Test Execution Timeout	246
		CopyReportToTemporary=0xEE,									// 11101110	Copy report to temporary	246
		StoreProlongTime=0xEF,										// 11101111	Store Prolong Time	246
		StartIdentification=0xF0,									// 11110000	Start identification	246
		StoreTyPrimaryN=0xF0,										// 11110000	Store Ty (Primary N)	246
		QueryBatteryCharge=0xF1,									// 11110001	Query Battery Charge	246
		StoreXyCoordinatePrimaryN=0xF1,								// 11110001	Store xy-coordinate (Primary N)	246
		QueryTestTiming=0xF2,										// 11110010	Query Test Timing	246
		StoreColourTemperatureTcLimit=0xF2,							// 11110010	Store Colour Temperature Tc Limit	246
		QueryDurationTestResult=0xF3,								// 11110011	Query Duration Test Result	247
		StoreGearFeaturesStatus=0xF3,								// 11110011	Store Gear Features Status	247
		QueryLampEmergencyTime=0xF4,								// 11110100	Query Lamp Emergency Time	247
		QueryLampTotalOperationTime=0xF5,							// 11110101	Query Lamp Total Operation Time	247
		AssignColourToLinkedChannel=0xF5,							// 11110101	Assign colour to linked channel	247
		QueryEmergencyLevel=0xF6,									// 11110110	Query Emergency Level	247
		StartAutoCalibration=0xF6,									// 11110110	Start auto-calibration	247
		QueryEmergencyMinLevel=0xF7,								// 11110111	Query Emergency Min Level	247
		QueryGearFeaturesStatus=0xF7,								// 11110111	Query Gear Features/Status	247
		QueryEmergencyMaxLevel=0xF8,								// 11111000	Query Emergency Max Level	247
		QueryColourStatus=0xF8,										// 11111000	Query colour status	247
		QueryRatedDuration=0xF9,									// 11111001	Query Rated Duration	247
		QueryColourTypeFeatures=0xF9,								// 11111001	Query Colour Type Features	247
		QueryEmergencyMode=0xFA,									// 11111010	Query Emergency Mode	248
		QueryColourValue=0xFA,										// 11111010	Query colour value	248
		QueryFeatures=0xFB,											// 11111011	Query Features	248
		QueryRgbwafControl=0xFB,									// 11111011	Query RGBWAF control	248
		QueryFailureStatus=0xFC,									// 11111100	Query Failure Status	249
		QueryAssignedColour=0xFC,									// 11111100	Query assigned colour	249
		QueryEmergencyStatus=0xFD,									// 11111101	Query Emergency Status	250
		QueryExtendedVersionNumber=0xFF,							// 11111111	Query Extended Version Number	250
		/// <summary>
		/// Values from 0x100 on do not fit in a byte. A plain byte cast keeps only the low 8 bits,
		/// so Terminate would become 0x00, the same as Off.
		/// </summary>
		Terminate=0x100,											// 100000000	Terminate	584
		DataTransferRegister=0x101,									// 100000001	Data Transfer Register	584
		Initialise=0x102,											// 100000010	Initialise	584
		Randomise=0x103,											// 100000011	Randomise	584
		Compare=0x104,												// 100000100	Compare	584
		Withdraw=0x105,												// 100000101	Withdraw	584
		Searchaddrh=0x108,											// 100001000	SEARCHADDRH	585
		Searchaddrm=0x109,											// 100001001	SEARCHADDRM	585
		Searchaddrl=0x10A,											// 100001010	SEARCHADDRL	585
		ProgramShortAddress=0x10B,									// 100001011	PROGRAM SHORT ADDRESS	585
		VerifyShortAddress=0x10C,									// 100001100	VERIFY SHORT ADDRESS	585
		QueryShortAddress=0x10D,									// 100001101	QUERY SHORT ADDRESS	586
		PhysicalSelection=0x10E,									// 100001110	PHYSICAL SELECTION	586
		EnableDeviceType=0x110,										// 100010000	ENABLE DEVICE TYPE	586
		DataTransferRegister1=0x111,								// 100010001	DATA TRANSFER REGISTER1	586
		DataTransferRegister2=0x112,								// 100010010	DATA TRANSFER REGISTER2	586
		WriteMemoryLocation=0x113,									// 100010011	WRITE MEMORY LOCATION	586
	}
}
