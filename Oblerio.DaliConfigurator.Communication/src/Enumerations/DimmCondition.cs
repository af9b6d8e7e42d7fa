namespace Oblerio.DaliConfigurator.Communication.Enumerations
{
    public enum DimmCondition
    {
        /// <summary>
        /// The numeric values are likely sent or stored as raw numbers, so they should not be
        /// reordered.
        /// </summary>
        DimmOnlyWhenOn = 0,
        StartWithLastLevel = 1,
        StartWithMinLevel = 2,
        StartWithDiscreteLevel = 3
    }
}
