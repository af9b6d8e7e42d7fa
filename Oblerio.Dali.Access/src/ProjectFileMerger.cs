/*
 * Applies a differences file to a saved project: UpdateProjectData loads the differences, reads
 * the solution, merges the changes into it and writes the result to a second stream.
 * MergeDifferences first appends or removes whole modules through MergeModuleChanges, then walks
 * every module without a module-level change. For each such module it adds, removes or updates
 * devices, rebuilds group and scene membership, rebuilds the line tree and raises LastId. New
 * devices are built from their Change entries by GetNewDeviceFromDifferenceDevice, which needs a
 * name and an address and, for control gear, a device type. Inconsistent input throws
 * WdcAccessMergerDataException, while an add of an existing ID or a remove of a missing ID is only
 * reported through the optional progress reporter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Oblerio.DaliConfigurator.Communication;
using Oblerio.Dali.DaliDifferencesFile;
using Oblerio.Dali.WDC;
using Oblerio.Dali.WDC.Data;
using Oblerio.Dali.WDC.Devices;
using DeviceParameter = Oblerio.Dali.WDC.Devices.DeviceParameter;
using Oblerio.Dali.WDC.Utils;

namespace Oblerio.Dali.Access
{
    public class ProjectFileMerger : IProjectFileMerger
    {
        /// <summary>
        /// May be null; every report checks for null first, so a merger built with the public
        /// constructor emits no messages.
        /// </summary>
        private readonly IProgressReporter _progress;
        /// <summary>
        /// Created once per merger, so every UpdateProjectData call on the same instance loads into
        /// this one document, which DifferencesFile and DifferencesModules then expose.
        /// </summary>
        private readonly DaliDifferencesFile.DaliDifferencesFile _differencesFile = new DaliDifferencesFile.DaliDifferencesFile();

        public ProjectFileMerger()
            : this(null)
        { }

        /// <summary>
        /// Lets a progress reporter be injected; null is accepted and simply disables the
        /// "operation ignored" messages.
        /// </summary>
        internal ProjectFileMerger(IProgressReporter progress)
        {
            _progress = progress;
        }

        protected internal IList<DaliDifferencesFile.DifferencesModule> DifferencesModules
        {
            get { return _differencesFile.Modules; }
        }

        public DaliDifferencesFile.DaliDifferencesFile DifferencesFile
        {
            get { return _differencesFile; }
        }

        public void UpdateProjectData(Stream projectFile, Stream diffFile, Stream newProjectFile)
        {
            // The differences are loaded before the project is read, so a malformed differences
            // stream fails before any project parsing.
            DifferencesFile.Load(diffFile);
            var dataFileHandler = new ProjectDataFileHandler();
            var solution = dataFileHandler.LoadSolution(projectFile, null, null, false);
            // The merge mutates the loaded solution in place; if it throws, SaveSolution is never
            // reached and nothing is written to newProjectFile.
            MergeDifferences(solution, DifferencesFile.Modules);
            dataFileHandler.SaveSolution(solution, newProjectFile);
        }

        protected void MergeDifferences(Solution original, IList<DifferencesModule> differencesModules)
        {
            // Module additions and removals must run first: added modules are fully populated
            // there, and the loop below only visits modules whose Change is unset.
            MergeModuleChanges(original, differencesModules);

            // Modules carrying a Change were already handled by MergeModuleChanges and are skipped
            // here.
            foreach (var module in differencesModules.Where(m => !m.Change.HasValue).ToList())
            {
                // A differences module is paired with the project module whose PositionRelative
                // equals its LogicalIndex; no match is fatal.
                var originalModule = original.Modules.FirstOrDefault(m => m.PositionRelative == module.LogicalIndex);
                if (originalModule == null)
                {
                    throw new WdcAccessMergerDataException("Module with logical index {0} not found.", module.LogicalIndex);
                }

                foreach (var device in module.Devices)
                {
                    // When the ID already exists the add is skipped with a report, but processing
                    // continues, so the entry's other changes still update the existing device.
                    if (device.Changes.OfType<ChangeAdded>().Any())
                    {
                        // Add device
                        var newDevice = GetNewDeviceFromDifferenceDevice(device);
                        if (!originalModule.Project.Devices.Any(d => d.Id == newDevice.Id))
                        {
                            originalModule.Project.AddDeviceToProject(newDevice, false);
                        }
                        else if (_progress != null)
                        {
                            _progress.Report(new WriteProgressValue(0, 0, string.Format("Device with ID {0} to be added already exists. Operation ignored.", newDevice.Id)));
                        }
                    }

                    // Looked up after the possible add, so a device added just above is found and
                    // receives its name, address, type and parameter changes.
                    var originalDevice = originalModule.Project.Devices.FirstOrDefault(d => d.Id == device.Id);
                    // Removal wins over everything else: a device marked both added and removed
                    // ends up removed, and its other changes are ignored.
                    if (device.Changes.OfType<ChangeRemoved>().Any())
                    {
                        // Remove device
                        if (originalDevice != null)
                        {
                            originalModule.Project.Devices.Remove(originalDevice);
                        }
                        else if (_progress != null)
                        {
                            _progress.Report(new WriteProgressValue(0, 0, string.Format("Device with ID {0} to be removed does not exist. Operation ignored.", device.Id)));
                        }
                    }
                    else
                    {
                        // Unlike add and remove mismatches, a changed device missing from the
                        // project is fatal.
                        if (originalDevice == null)
                        {
                            throw new WdcAccessMergerDataException("Device with ID {0} not found.", device.Id);
                        }

                        // Rename, change address, change device type or change parameters
                        UpdateName(originalDevice, device);
                        UpdateAddress(originalDevice, device);
                        // The device type is updated before parameters because UpdateDeviceType
                        // regenerates the parameter list, so parameter changes land on the list
                        // matching the new types.
                        UpdateDeviceType(originalDevice, device);
                        UpdateParameter(originalDevice, device);

                        // Group and scene bits are applied only to devices that support them.
                        if (originalDevice.HasGroups)
                        {
                            UpdateGearGroups(originalModule.Project, originalDevice, device);
                        }

                        if (originalDevice.HasScenes)
                        {
                            UpdateGearScenes(originalModule.Project, originalDevice, device);
                        }
                    }
                }

                foreach (var group in module.Groups)
                {
                    // Update groups
                    var originalGroup = originalModule.Project.Groups[group.Index];
                    // Membership is cleared and rebuilt, so each group entry carries the complete
                    // member list; a null Devices list leaves the group empty.
                    originalGroup.Name = group.Name;
                    originalGroup.DeviceGroupMember.Clear();
                    originalGroup.DeviceNames.Clear();
                    if (group.Devices != null)
                    {
                        foreach (var device in group.Devices)
                        {
                            var originalDevice = originalModule.Project.Devices.FirstOrDefault(d => d.Id == device.Id);
                            if (originalDevice == null)
                            {
                                throw new WdcAccessMergerDataException("Device with ID {0} for group {1} not found.", device.Id, group.Name);
                            }

                            originalModule.Project.AddDeviceToGroup(originalDevice, originalGroup, null);
                        }
                    }
                }

                foreach (var scene in module.Scenes)
                {
                    // Update scenes
                    var originalScene = originalModule.Project.Scenes[scene.Index];
                    // Same rebuild as for groups: the scene keeps only the devices listed here,
                    // and a null list empties it.
                    originalScene.Name = scene.Name;
                    originalScene.DeviceSceneMember.Clear();
                    originalScene.DeviceNames.Clear();
                    if (scene.Devices != null)
                    {
                        foreach (var device in scene.Devices)
                        {
                            var originalDevice = originalModule.Project.Devices.FirstOrDefault(d => d.Id == device.Id);
                            if (originalDevice == null)
                            {
                                throw new WdcAccessMergerDataException("Device with ID {0} for scene {1} not found.", device.Id, scene.Name);
                            }

                            originalModule.Project.AddDeviceToScene(originalDevice, originalScene);
                        }
                    }
                }

                // Runs after devices are added and removed, because the line tree attaches only
                // devices that exist in the project at this point.
                UpdateLineStructure(originalModule.Project, module);

                // Remaining logic to set last ID
                originalModule.Project.LastId = Math.Max(originalModule.Project.LastId, module.LastId);
            }
        }

        /// <summary>
        /// The first ChangeName wins; without one the name is left unchanged.
        /// </summary>
        private void UpdateName(Device originalDevice, DifferencesDevice device)
        {
            if (device.Changes.OfType<ChangeName>().Count() > 0)
            {
                originalDevice.Name = device.Changes.OfType<ChangeName>().First().NewValue;
            }
        }

        /// <summary>
        /// Discards all existing lines and builds a single root Line named after the differences
        /// line, then hangs sections and devices beneath it; Line, Sections and Devices must all be
        /// present.
        /// </summary>
        protected void UpdateLineStructure(Project project, DifferencesModule module)
        {
            var diffLine = module.Line;
            if (diffLine == null)
            {
                throw new WdcAccessMergerDataException("Line element not found (module index {0}).", module.LogicalIndex);
            }

            project.Lines.Clear();
            var root = new Line(project, diffLine.Name);
            project.AddChild(root);

            var sections = diffLine.Sections;
            if (sections == null)
            {
                throw new WdcAccessMergerDataException("Sections element in Line not found (module index {0}).", module.LogicalIndex);
            }

            var devices = diffLine.Devices;
            if (devices == null)
            {
                throw new WdcAccessMergerDataException("Devices element in Line not found (module index {0}).", module.LogicalIndex);
            }

            AddSections(root, sections, devices, project);
        }

        /// <summary>
        /// Recursive, depth-first: each child section is filled completely before being attached,
        /// and at each level subsections are added before devices. Device references whose ID is
        /// not in the project are skipped silently.
        /// </summary>
        private void AddSections(Item root, IList<DifferencesSection> sections, IList<DifferencesDeviceRef> devices, Project project)
        {
            foreach (var section in sections)
            {
                var newSection = new Section(root, section.Name);
                AddSections(newSection, section.Sections, section.Devices, project);
                root.AddChild(newSection);
            }

            foreach (var deviceRef in devices)
            {
                var device = project.Devices.FirstOrDefault(d => d.Id == deviceRef.Id);
                if (device != null)
                {
                    // Parent is set explicitly on the device, and the device is then added as a
                    // child of the section or root.
                    device.Parent = root;
                    root.AddChild(device);
                }
            }
        }

        /// <summary>
        /// Only the first module with a Change decides which branch runs; ChangeType values other
        /// than Added and Removed throw.
        /// </summary>
        protected void MergeModuleChanges(Solution original, IList<DifferencesModule> differencesModules)
        {
            if (differencesModules.Any(m => m.Change.HasValue))
            {
                var module = differencesModules.FirstOrDefault(m => m.Change.HasValue);
                switch (module.Change)
                {
                    case ChangeType.Added:
                        {
                            // Module added. Will always be last one.
                            var offset = differencesModules.Count - original.Modules.Count;
                            // Appended in ascending LogicalIndex order, so the new project modules
                            // follow the order of the differences file.
                            var modulesToAdd = differencesModules.Where(d => d.Change == ChangeType.Added).OrderBy(m => m.LogicalIndex).ToList();
                            if (modulesToAdd.Count != offset)
                            {
                                throw new WdcAccessMergerDataException("Expected {0} modules to add but can add {1}.", modulesToAdd.Count, offset);
                            }

                            foreach (var mod in modulesToAdd)
                            {
                                original.Modules.AddNew();
                                // AddNew returns nothing used here; the new module is taken as the
                                // last one in the collection.
                                var newMod = original.Modules.Last();
                                AddDevicesToModule(newMod, mod);
                                newMod.Project.LastId = Math.Max(newMod.Project.LastId, mod.LastId);
                            }
                        }
                        break;
                    case ChangeType.Removed:
                        {
                            // Module removed. Will always be at the end.
                            var startIndex = differencesModules.IndexOf(module);
                            for (var i = startIndex; i < differencesModules.Count; i++)
                            {
                                if (!differencesModules[i].Change.HasValue || differencesModules[i].Change.Value != ChangeType.Removed)
                                {
                                    throw new WdcAccessMergerDataException("Unexpected change type for module {0}. Should have change type removed.", differencesModules[i].LogicalIndex);
                                }

                                // Recomputed on each pass because each removal shrinks
                                // original.Modules. With four project modules and four entries,
                                // the first removal uses offset 0 and the second uses offset 1.
                                var offset = differencesModules.Count - original.Modules.Count;
                                var moduleToRemove = original.Modules.FirstOrDefault(m => m.PositionRelative + offset == differencesModules[i].LogicalIndex);
                                if (moduleToRemove == null)
                                {
                                    throw new WdcAccessMergerDataException("Module with logical index {0} not found.", differencesModules[i].LogicalIndex);
                                }

                                original.Modules.Remove(moduleToRemove);
                            }
                        }
                        break;
                    default:
                        throw new WdcAccessMergerDataException("Unsupported change type {0} for modules.", module.Change.ToString());
                }
            }
        }

        /// <summary>
        /// Every device of an added module is created regardless of its change list, and a
        /// duplicate ID here is fatal rather than reported. Groups and scenes are set from the
        /// device's own change entries; nothing here builds the module's line structure.
        /// </summary>
        protected void AddDevicesToModule(Module647 module, DifferencesModule sourceModule)
        {
            foreach (var device in sourceModule.Devices)
            {
                var newDevice = GetNewDeviceFromDifferenceDevice(device);
                if (module.Project.Devices.Any(d => d.Id == newDevice.Id))
                {
                    throw new WdcAccessMergerDataException("Device with ID {0} already exists.", newDevice.Id);
                }

                module.Project.AddDeviceToProject(newDevice, false);

                if (newDevice.HasGroups)
                {
                    UpdateGearGroups(module.Project, newDevice, device);
                }

                if (newDevice.HasScenes)
                {
                    UpdateGearScenes(module.Project, newDevice, device);
                }
            }
        }

        /// <summary>
        /// Creates a new Device of the correct type from the diffDevice
        /// This method does not care for scenes and gear groups
        /// </summary>
        protected Device GetNewDeviceFromDifferenceDevice(DifferencesDevice diffDevice)
        {
            Device newDevice = null;
            // Name and address are read first, so a missing ChangeName or ChangeAddress throws
            // before any device is constructed.
            var name = GetDeviceName(diffDevice);
            var shortAddress = GetDeviceShortAddress(diffDevice);
            if (diffDevice.BaseType == DifferencesDeviceBaseType.ControlGear)
            {
                newDevice = new ControlGear(null, name, null, shortAddress, 0x00, null);
                // Only control gear reads ChangeDeviceType, so only this base type requires that
                // element.
                AddDeviceTypes(newDevice, GetDeviceTypes(diffDevice));
            }
            else if (diffDevice.BaseType == DifferencesDeviceBaseType.ControlDeviceMultiControl)
            {
                newDevice = new ControlDeviceMultiControl(null, name, null, shortAddress, 0xFE, null);

                // We will only pick the first itmerator so that we only create each instance type once
                foreach (var instanceChanges in diffDevice.Changes.OfType<ChangeParameter>().Where(x => x.InstanceIndex != null).GroupBy(i => i.InstanceIndex).OrderBy(i => i.Key))
                {
                    // Each instance index yields one child control, created in ascending index
                    // order. UpdateParameter later maps InstanceIndex to the child's position, so
                    // indices are expected to run contiguously from 0.
                    var change = instanceChanges.FirstOrDefault();
                    var split = change.Key?.Split('.');
                    // The key must have exactly two dot-separated parts; only the second part is
                    // matched against the setting keys.
                    if (split == null || split.Length != 2)
                    {
                        throw new WdcAccessMergerDataException("Invalid parameter key {0}.", change.Key);
                    }

                    // The first setting with that key among control-device instance and feature
                    // types decides the child's device type.
                    DeviceParameter.Parameter setting = DeviceTypeDefinitions.DeviceTypes
                        .Where(d => d.IsControlDeviceInstanceType() || d.IsControlDeviceFeatureType())
                        .SelectMany(p => p.Settings)
                        .FirstOrDefault(s => s.Key == split[1]);
                    if (setting == null)
                    {
                        throw new WdcAccessMergerDataException("Unknown parameter key {0}.", change.Key);
                    }
                    // Setting.parent has to be a ControlDevice DeviceType with this constructor
                    var childControl = new ControlDeviceChildControl((ControlDeviceMultiControl)newDevice, null, setting.Parent.DeviceType.Value);
                    // Each child control is named after its device type string.
                    childControl.Name = childControl.DeviceTypeString;
                    ((ControlDeviceMultiControl)newDevice).AddDevice(childControl);
                }
            }
            else if (diffDevice.BaseType == DifferencesDeviceBaseType.OsramMultiControl)
            {
                // Osram and Tridonic multi-controls are created from the name alone; the address
                // and device types are not used.
                newDevice = new OsramMultiControl(name, null);
            }
            else if (diffDevice.BaseType == DifferencesDeviceBaseType.TridonicMultiControl)
            {
                newDevice = new TridonicMultiControl(name, null);
            }
            else
            {
                throw new WdcAccessMergerDataException("Unknown base type {0}.", diffDevice.BaseTypeName);
            }

            // The ID from the differences is kept, so later lookups by ID in groups, scenes and
            // lines find this device.
            newDevice.Id = diffDevice.Id;

            // The parameter list is generated from the device types first, so the parameter values
            // written next have parameters to land in.
            DeviceTypeDefinitions.UpdateParameterList(newDevice);

            UpdateParameter(newDevice, diffDevice);
            return newDevice;
        }

        /// <summary>
        /// Example: "6" gives DeviceType 6. "6, 8" sets DeviceType to 0xFF and adds both 6 and 8 to
        /// DeviceTypes. GetDeviceTypes never returns an empty array, because Split always yields at
        /// least one element.
        /// </summary>
        private void AddDeviceTypes(Device device, byte[] types)
        {
            device.DeviceTypes.Clear();
            if (types.Length > 1)
            {
                device.DeviceType = 0xFF;
                foreach (var type in types)
                {
                    device.AddDeviceType(type);
                }
            }
            else
            {
                device.DeviceType = types[0];
            }
        }

        /// <summary>
        /// Any ChangeAddress re-reads the address; an unparsable value or 255 leaves the device
        /// without an address (null).
        /// </summary>
        private void UpdateAddress(Device device, DifferencesDevice diffDevice)
        {
            if (diffDevice.Changes.OfType<ChangeAddress>().FirstOrDefault() != null)
            {
                device.Address = GetDeviceShortAddress(diffDevice);
            }
        }

        /// <summary>
        /// Re-deriving the types also regenerates the parameter list, so this must run before
        /// UpdateParameter.
        /// </summary>
        protected void UpdateDeviceType(Device device, DifferencesDevice diffDevice)
        {
            if (diffDevice.Changes.OfType<ChangeDeviceType>().FirstOrDefault() != null)
            {
                AddDeviceTypes(device, GetDeviceTypes(diffDevice));
                DeviceTypeDefinitions.UpdateParameterList(device);
            }
        }

        /// <summary>
        /// Resolves the target of each parameter change. InstanceIndex selects a direct child
        /// control by position, and an index past the last child throws. Feature parameters are
        /// then looked up in the feature child that owns the key.
        /// </summary>
        protected void UpdateParameter(Device device, DifferencesDevice diffDevice)
        {
            foreach (var change in diffDevice.Changes.OfType<ChangeParameter>())
            {
                var target = device;
                if (change.InstanceIndex != null)
                {
                    var directChildren = device.GetDirectChildItems().OfType<ControlDeviceChildControl>().ToList();
                    if (directChildren.Count <= change.InstanceIndex.Value)
                    {
                        throw new WdcAccessMergerDataException("Invalid instance index {0} for device {1} (ID {2}).", change.InstanceIndex.Value, device.Name, diffDevice.Id);
                    }
                    target = directChildren[change.InstanceIndex.Value];
                }

                // Features are hidden in the childcontols
                if (change.Type == ChangeType.FeatureParameter)
                {
                    // If no feature owns the key, target becomes null and the change is skipped
                    // below.
                    target = target.GetDirectChildItems().OfType<ControlDeviceFeature>().FirstOrDefault(x => x.Parameters.Any(p => p.DefinitionPath == change.Key));
                }

                var parameter = target?.Parameters.FirstOrDefault(p => p.DefinitionPath == change.Key);
                // A key with no matching parameter is ignored silently rather than treated as an
                // error.
                if (parameter != null) // Not every settings exist in every device
                {
                    parameter.StringValue = change.NewValue;
                }
            }
        }

        /// <summary>
        /// The first ChangeGroup value is read as a 32-bit mask in which bit i means membership of
        /// project group i.
        /// </summary>
        protected void UpdateGearGroups(Project project, Device device, DifferencesDevice diffDevice)
        {
            var diffGroups = diffDevice.Changes.OfType<ChangeGroup>().FirstOrDefault();
            if (diffGroups == null)
            {
                return;
            }

            uint groupValues;
            // The value is parsed and checked even for non-gear devices, so an invalid value
            // throws for any device type.
            if (!uint.TryParse(diffGroups.NewValue, out groupValues))
            {
                throw new WdcAccessMergerDataException("Invalid groups value \"{0}\" for device {1} (ID {2}).", diffGroups.NewValue, device.Name, diffDevice.Id);
            }

            if ((device is ControlGear))
            {
                // Example: "5" sets bits 0 and 2, so the device joins groups 0 and 2 and leaves
                // all the other 30 groups.
                for (var i = 0; i < 32; i++)
                {
                    if (((groupValues >> i) & 1) > 0)
                    {
                        // The Contains check keeps repeated merges from adding the same group
                        // twice.
                        if (!device.Groups.Contains(project.Groups[i]))
                        {
                            device.Groups.Add(project.Groups[i]);
                        }
                    }
                    else
                    {
                        device.Groups.Remove(project.Groups[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Applies per-scene values; scenes without a ChangeScene entry keep their current value.
        /// </summary>
        protected void UpdateGearScenes(Project project, Device device, DifferencesDevice diffDevice)
        {
            var scenes = diffDevice.Changes.OfType<ChangeScene>();
            if (!scenes.Any())
            {
                return;
            }

            var sceneDictionary = new Dictionary<int, byte>();
            foreach (var change in scenes)
            {
                byte value;
                // Each value must parse as a byte, 0 to 255.
                if (!byte.TryParse(change.NewValue, out value))
                {
                    throw new WdcAccessMergerDataException("Invalid scene value \"{0}\" for device {1} (ID {2}), scene {3}.", change.NewValue, device.Name, diffDevice.Id, change.Index);
                }

                // A repeated scene index makes Dictionary.Add throw an ArgumentException.
                sceneDictionary.Add(change.Index, value);
            }

            // Only scene indices 0 to 15 are applied; any other index is parsed but ignored.
            for (int sceneRef = 0; sceneRef < 16; sceneRef++)
            {
                if (sceneDictionary.ContainsKey(sceneRef))
                {
                    device.SetSceneValue(sceneRef, sceneDictionary[sceneRef]);
                }
            }
        }

        /// <summary>
        /// Required for every new device; an absent ChangeName aborts creation.
        /// </summary>
        protected string GetDeviceName(DifferencesDevice device)
        {
            var change = device.Changes.OfType<ChangeName>().FirstOrDefault();
            if (change == null)
            {
                throw new WdcAccessMergerDataException("Missing ChangeName element.");
            }

            return change.NewValue;
        }

        /// <summary>
        /// Example: "12" gives 12, while "255", "256" or "abc" all give null, meaning no short
        /// address. Only a missing ChangeAddress element throws.
        /// </summary>
        protected byte? GetDeviceShortAddress(DifferencesDevice device)
        {
            var addressChange = device.Changes.OfType<ChangeAddress>().FirstOrDefault();
            if (addressChange == null)
            {
                throw new WdcAccessMergerDataException("Missing ChangeAddress element.");
            }

            byte shortAddress;
            if (!byte.TryParse(addressChange.NewValue, out shortAddress) || shortAddress == 255)
            {
                return null;
            }

            return shortAddress;
        }

        /// <summary>
        /// Uses the first ChangeDeviceType only; its absence is fatal.
        /// </summary>
        protected byte[] GetDeviceTypes(DifferencesDevice device)
        {
            var typeChange = device.Changes.OfType<ChangeDeviceType>().FirstOrDefault();
            if (typeChange == null)
            {
                throw new WdcAccessMergerDataException("Missing ChangeDeviceType element.");
            }

            return GetDeviceTypes(typeChange.NewValue);
        }

        /// <summary>
        /// Example: "1, 6" gives [1, 6], because each part is trimmed before parsing. Any parse
        /// failure, including a part outside 0 to 255 or a null value, is rethrown as
        /// WdcAccessMergerDataException with the original exception attached.
        /// </summary>
        protected byte[] GetDeviceTypes(string value)
        {
            try
            {
                return value.Split(',').Select(v => byte.Parse(v.Trim())).ToArray();
            }
            catch (Exception ex)
            {
                throw new WdcAccessMergerDataException("Invalid device type value \"{0}\".", ex, value);
            }
        }
    }
}
