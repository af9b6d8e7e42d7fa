/*
 * Fixed English progress messages shown while a project is written to DALI modules. Texts with {n}
 * slots are composite format strings, and each is filled with its own arguments.
 */
namespace Oblerio.Dali.WDC.Properties
{
    /// <summary>
    /// The progress texts of writing a project to the DALI modules.
    /// </summary>
    public static class Resources
    {
        public const string Progress_GetModuleInformation = "Getting the module information.";
        public const string Progress_StartSynchronization = "Starting the synchronization.";
        public const string Progress_Done = "Done.";
        public const string Progress_Cancel = "Cancelled.";
        public const string Progress_StartWriteSettingsBroadcast = "Writing the settings by broadcast.";
        public const string Progress_StartWriteSettingsBroadcastFinished = "Settings written by broadcast.";
        public const string Progress_RemoveGroupsAndScenesFromDevices = "Removing the groups and scenes from the devices.";
        public const string Progress_RemoveGroupsAndScenesFromDeviceFinished = "Groups and scenes removed from the devices.";
        public const string Progress_StartSyncModule = "Synchronizing module {0}.";
        public const string Progress_ModuleDone = "Module {0} done.";
        public const string Progress_DeleteShortAddress = "Deleting short address {0} of {1}.";
        /// <summary>
        /// The first argument names whose address changes, the second is the old short address and
        /// the third the new one.
        /// </summary>
        public const string Progress_ReplaceShortAddress = "Changing the short address of {0} from {1} to {2}.";
        /// <summary>
        /// The slots are out of order: {0} takes the device and {1} the group, so the device is
        /// still the first argument, as in the other texts.
        /// </summary>
        public const string Progress_SetDeviceToGroup = "Setting group {1} of {0}.";
        /// <summary>
        /// As in the group text, {0} is the device and {1} the scene number.
        /// </summary>
        public const string Progress_SetSceneForDevice = "Setting scene {1} of {0}.";
        public const string Progress_RemoveGroup = "Removing group {0}.";
        public const string Progress_RemoveScene = "Removing scene {0}.";
        /// <summary>
        /// The same {0} device argument goes into the start text and the matching finished text
        /// below.
        /// </summary>
        public const string Progress_SetScenesToDevice = "Setting the scenes of {0}.";
        public const string Progress_SetScenesToDeviceFinished = "Scenes of {0} set.";
        public const string Progress_SetGroupsToDevice = "Setting the groups of {0}.";
        public const string Progress_SetGroupsToDeviceFinished = "Groups of {0} set.";
    }
}
