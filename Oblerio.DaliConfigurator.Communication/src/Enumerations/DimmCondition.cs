/*
 * Four dimming start behaviours with explicit values 0 to 3, so numeric casts map directly.
 */
namespace Oblerio.DaliConfigurator.Communication.Enumerations
{
    public enum DimmCondition
    {
        DimmOnlyWhenOn = 0,
        StartWithLastLevel = 1,
        StartWithMinLevel = 2,
        StartWithDiscreteLevel = 3
    }
}
