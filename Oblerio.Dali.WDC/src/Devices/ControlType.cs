namespace Oblerio.Dali.WDC.Devices
{
    /// <summary>
    /// How the DALI module controls a device.
    /// </summary>
    public enum ControlType
    {
        /// <summary>
        /// The module addresses the device as the bus's multi-master: control gear with its groups
        /// and scenes.
        /// </summary>
        MultiMaster,

        /// <summary>
        /// The device controls gear itself: control devices and multi-controls.
        /// </summary>
        Gear
    }

    /// <summary>
    /// The part a device type plays in a control device.
    /// </summary>
    public enum MultiType
    {
        None,
        Instance,
        Feature
    }
}
