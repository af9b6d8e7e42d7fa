namespace Oblerio.DaliConfigurator.Communication.Extensions
{
    using Enumerations;
    using Oblerio.DaliConfigurator.Communication;

    public static class DaliCommandExtension
    {
        /// <summary>
        /// Any kind of control not listed, including the default, maps to the Gear protocol.
        /// </summary>
        public static ProtocolId GetConfigurationCommandProtocolIdByKindOfControl(KindOfControl kod)
        {
            var protocol = ProtocolId.ConfigurationCommandGear;
            switch (kod)
            {
                case KindOfControl.ControlDevice:
                    protocol = ProtocolId.ConfigurationCommandDevice;
                    break;
                case KindOfControl.ControlOsram:
                    protocol = ProtocolId.ConfigurationCommandOsram;
                    break;
                case KindOfControl.ControlTridonic:
                    protocol = ProtocolId.ConfigurationCommandTridonic;
                    break;
            }
            return protocol;
        }

        public static ProtocolId GetControlCommandProtocolIdByKindOfControl(KindOfControl kod)
        {
            // The fallback here is CommandGear, not a ControlCommand member, unlike the other
            // branches.
            var protocol = ProtocolId.CommandGear;
            switch (kod)
            {
                case KindOfControl.ControlDevice:
                    protocol = ProtocolId.ControlCommandDevice;
                    break;
                case KindOfControl.ControlOsram:
                    protocol = ProtocolId.ControlCommandOsram;
                    break;
                case KindOfControl.ControlTridonic:
                    protocol = ProtocolId.ControlCommandTridonic;
                    break;
            }
            return protocol;
        }

        public static ProtocolId GetMacroProtocolIdByKindOfControl(KindOfControl kod)
        {
            var protocol = ProtocolId.MacroGear;
            switch (kod)
            {
                case KindOfControl.ControlDevice:
                    protocol = ProtocolId.MacroDevice;
                    break;
                case KindOfControl.ControlOsram:
                    protocol = ProtocolId.MacroOsram;
                    break;
                case KindOfControl.ControlTridonic:
                    protocol = ProtocolId.MacroTridonic;
                    break;
            }
            return protocol;
        }

        /// <summary>
        /// For an unknown address type, the raw address is returned unchanged.
        /// </summary>
        public static byte GetAddressByte(AddressType adrt, byte adr)
        {
            switch (adrt)
            {
                case AddressType.ShortAddressCmd:
                    return GetCommandShortAddressByte(adr);
                case AddressType.GroupAddressCmd:
                    return GetCommandGroupAddressByte(adr);
                case AddressType.BcastAddressCmd:
                    return GetCommandBcastAddressByte();
                case AddressType.ShortAddressDapc:
                    return GetDapShortAddressByte(adr);
                case AddressType.GroupAddressDapc:
                    return GetDapGroupAddressByte(adr);
                case AddressType.BcastAddressDapc:
                    return GetDapBcastAddressByte();
                default:
                    return adr;
            }
        }

        /// <summary>
        /// Valid for short addresses 0–63; a larger value loses its top bit in the shift. For
        /// example, address 5 gives 0x0A.
        /// </summary>
        private static byte GetDapShortAddressByte(byte address)
        {
            //The lsb of the address byte is 0 for direct arc power control commands
            return (byte)(address << 1);
        }

        /// <summary>
        /// Only group numbers 0–15 keep the expected form; for example, group 3 gives 0x86. Higher
        /// values overlap the prefix bit.
        /// </summary>
        private static byte GetDapGroupAddressByte(byte address)
        {
            //The address byte consists of a prefix of ‘1’ followed by 6 bit group address and the lsb of the address byte is 0 for direct arc power control commands
            return (byte)((address << 1) | 0x80);
        }

        private static byte GetDapBcastAddressByte()
        {
            //The address byte is ‘254’ for direct arc power control commands
            return 0xFE;
        }

        /// <summary>
        /// For example, address 5 gives 0x0B.
        /// </summary>
        private static byte GetCommandShortAddressByte(byte address)
        {
            //The lsb of the address byte is '1' for command commands
            return (byte)((address << 1) | 0x01);
        }

        /// <summary>
        /// For example, group 3 gives 0x87.
        /// </summary>
        private static byte GetCommandGroupAddressByte(byte address)
        {
            //The address byte consists of a prefix of ‘1’ followed by 6 bit group address and the lsb of the address byte is '1' for command commands
            return (byte)((address << 1) | 0x80 | 0x01);
        }

        private static byte GetCommandBcastAddressByte()
        {
            //The address byte is ‘255’ for command commands
            return 0xFF;
        }
    }
}
