/*
 * Addressing modes that GetAddressByte turns into a bus address byte; PlugAndPlayOsram leaves the
 * address unchanged.
 */
namespace Oblerio.DaliConfigurator.Communication.Enumerations
{
    public enum AddressType
    {
        ShortAddressCmd,
        GroupAddressCmd,
        BcastAddressCmd,
        ShortAddressDapc,
        GroupAddressDapc,
        BcastAddressDapc,
        PlugAndPlayOsram
    }
}
