/*
 * Compares two saved project solutions read from streams and writes a differences file that
 * describes the changes module by module. GetDifferences loads both solutions, pairs their modules
 * by relative position, and passes each module of the new solution to GetModuleDifferences. That
 * method rebuilds groups, scenes and the line tree from the new project and compares devices by
 * id. Devices with no counterpart, a different class or a different or 0xFF device type become
 * complete records through AddNewDevice; otherwise only differing names, addresses, groups, scenes
 * and parameter values are recorded.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Oblerio.Dali.DaliDifferencesFile;
using Oblerio.Dali.WDC;
using Oblerio.Dali.WDC.Data;
using Oblerio.Dali.WDC.Devices;
using DeviceParameter = Oblerio.Dali.WDC.Devices.DeviceParameter;
using Oblerio.Dali.WDC.Utils;

namespace Oblerio.Dali.Access
{
    /// <summary>
    /// Has no fields, so each call to GetDifferences works only on the streams it is given.
    /// </summary>
    public class ProjectFileDiffer : IProjectFileDiffer
    {
        /// <summary>
        /// Both solutions are loaded before any comparison starts. Modules are added in the order
        /// of the new solution, then removed modules follow, and the whole result is saved to
        /// diffOutput at the end.
        /// </summary>
        public void GetDifferences(Stream oldFile, Stream newFile, Stream diffOutput)
        {
            ProjectDataFileHandler pdfHandler = new ProjectDataFileHandler();

            Solution oldSolution = pdfHandler.LoadSolution(oldFile);
            Solution newSolution = pdfHandler.LoadSolution(newFile);

            DaliDifferencesFile.DaliDifferencesFile diff = new DaliDifferencesFile.DaliDifferencesFile();

            foreach (Module647 newModule in newSolution.Modules)
            {
                // A new module with no old module at the same PositionRelative gets a null
                // oldProject, which GetModuleDifferences marks as Added. If several old modules
                // share a position, only the first one is used.
                Project oldProject = oldSolution.Modules.FirstOrDefault(m => m.PositionRelative == newModule.PositionRelative)?.Project;
                diff.Modules.Add(GetModuleDifferences(oldProject, newModule.Project, newModule.PositionRelative));
            }

            // This second pass finds positions that exist only in the old solution. Each gets a
            // bare Removed entry that carries the old LastId but no groups, scenes, line or
            // devices.
            foreach (Module647 oldModule in oldSolution.Modules)
            {
                Module647 newModule = newSolution.Modules.FirstOrDefault(m => m.PositionRelative == oldModule.PositionRelative);
                if (newModule == null)
                {
                    diff.Modules.Add(new DifferencesModule(oldModule.PositionRelative) {Change = ChangeType.Removed, LastId = oldModule.Project.LastId});
                }
            }

            diff.Save(diffOutput);
        }

        /// <summary>
        /// Groups are not compared. Every group of the given project is copied with its member
        /// names turned into device ids, and names that match no device are dropped.
        /// </summary>
        private void AddGroups(DifferencesModule module, Project project)
        {
            foreach (Group group in project.Groups)
            {
                module.Groups.Add(new DifferencesGroup(group.Name, group.Index, GetDeviceIdListByNames(project, group.DeviceNames).Select(x => new DifferencesDeviceRef(x))));
            }
        }

        private void AddScenes(DifferencesModule module, Project project)
        {
            foreach (Scene scene in project.Scenes)
            {
                module.Scenes.Add(new DifferencesScene(scene.Name, scene.Index, GetDeviceIdListByNames(project, scene.DeviceNames).Select(x => new DifferencesDeviceRef(x))));
            }
        }

        /// <summary>
        /// Maps each name to the id of the first device whose Name is exactly equal. Unknown names
        /// are skipped rather than failing: for names A and B where only B exists, only B's id is
        /// yielded. A name listed twice yields its id twice.
        /// </summary>
        private IEnumerable<uint> GetDeviceIdListByNames(Project project, IEnumerable<string> names)
        {
            foreach (string name in names)
            {
                Device device = project.Devices.FirstOrDefault(d => d.Name == name);

                if (device == null)
                {
                    continue;
                }

                yield return device.Id;
            }
        }

        /// <summary>
        /// Only the first line of the project is read, so project.Lines must contain at least one
        /// entry.
        /// </summary>
        private void AddLines(DifferencesModule module, Project project)
        {
            // ATT: Migration of older DiffSave files works with this assumption.
            // If multiple lines shall be supported later on, the line ids must be used instead of this assumption.
            Line projectLine = project.Lines[0];

            var diffLine = new DifferencesLine(projectLine.Name);
            AddSections(project, diffLine, projectLine.Sections, projectLine.DeviceNames);

            // Important: Only assigning the line if it is not empty causes other problems and is therefore not done.
            module.Line = diffLine;
        }

        /// <summary>
        /// Mirrors the section tree recursively. Child sections are built depth first and attached
        /// before the devices of the current level are appended to root. For a line with section S1
        /// holding S1a, the result is line, S1, S1a, and each level holds the ids of its own device
        /// names.
        /// </summary>
        private void AddSections(Project project, DifferencesSection root, IEnumerable<Section> sections, IEnumerable<string> deviceNames)
        {
            foreach (Section section in sections)
            {
                var diffSection = new DifferencesSection(section.Name);
                AddSections(project, diffSection, section.Sections, section.DeviceNames);
                root.Sections.Add(diffSection);
            }

            foreach (DifferencesDeviceRef deviceRef in GetDeviceIdListByNames(project, deviceNames).Select(x => new DifferencesDeviceRef(x)))
            {
                root.Devices.Add(deviceRef);
            }
        }

        /// <summary>
        /// The checks run in order, so a subclass of ControlGear maps to ControlGear before the
        /// later checks are tried. Any other device class throws WdcAccessException.
        /// </summary>
        private static DifferencesDeviceBaseType GetBaseType(Device device)
        {
            if (device is ControlGear)
            {
                return DifferencesDeviceBaseType.ControlGear;
            }
            else if (device is ControlDeviceMultiControl)
            {
                return DifferencesDeviceBaseType.ControlDeviceMultiControl;
            }
            else if (device is OsramMultiControl)
            {
                return DifferencesDeviceBaseType.OsramMultiControl;
            }
            else if (device is TridonicMultiControl)
            {
                return DifferencesDeviceBaseType.TridonicMultiControl;
            }

            throw new WdcAccessException($"Device {device.Id} has an unsupported type.");
        }

        /// <summary>
        /// Groups, scenes and the line are written from the new project only; devices alone are
        /// compared, matched by Id. Each new device leads to exactly one AddDevice call, and old
        /// devices missing from the new project go to RemoveDevice.
        /// </summary>
        internal DifferencesModule GetModuleDifferences(Project oldProject, Project newProject, int newModulePosition)
        {
            var module = new DifferencesModule(newModulePosition) {LastId = newProject.LastId};

            // With no old project the device lookup below finds nothing, so every device becomes a
            // full Added record.
            if (oldProject == null)
            {
                module.Change = ChangeType.Added;
            }

            AddGroups(module, newProject);
            AddScenes(module, newProject);
            AddLines(module, newProject);

            foreach (Device device in newProject.Devices)
            {
                Device other = oldProject?.Devices.FirstOrDefault(d => d.Id == device.Id);

                if (other == null)
                {
                    module.AddDevice(AddNewDevice(device, ChangeType.Added));
                    continue;
                }

                // Built before the type checks, so an unsupported device class throws here even
                // when a later branch would replace this record.
                var diffDevice = new DifferencesDevice(GetBaseType(device), device.Id);

                // The same id with a different runtime class cannot be compared field by field, so
                // the device is written in full with a BaseType marker.
                if (other.GetType() != device.GetType())
                {
                    module.AddDevice(AddNewDevice(device, ChangeType.BaseType));
                    continue;
                }

                // 0xFF on either side counts as a change even when both sides are equal, so such
                // devices are written in full every time.
                if (other.DeviceType != device.DeviceType || device.DeviceType == 0xFF || other.DeviceType == 0xFF)
                {
                    module.AddDevice(AddNewDevice(device, ChangeType.DeviceType));
                    continue;
                }

                if (other.Name != device.Name)
                {
                    diffDevice.AddChange(new ChangeName {NewValue = device.Name, OldValue = other.Name});
                }

                if (other.Address != device.Address)
                {
                    // A null address on either side becomes an empty string. Going from address 5
                    // to none records OldValue "5" and NewValue "".
                    diffDevice.AddChange(new ChangeAddress {OldValue = other.Address?.ToString() ?? "", NewValue = device.Address?.ToString() ?? ""});
                }

                // Groups are compared only when the new device supports them, and only the new
                // serialized value is recorded.
                if (device.HasGroups && other.SerializedGroups != device.SerializedGroups)
                {
                    diffDevice.AddChange(new ChangeGroup {NewValue = device.SerializedGroups.ToString()});
                }

                if (device.HasScenes)
                {
                    // Scenes 0 to 15 are checked one by one, and each differing index gets its own
                    // entry. If only scene 3 differs, one ChangeScene with Index 3 is added.
                    for (int i = 0; i < 16; i++)
                    {
                        if (other.GetSceneValue(i) != device.GetSceneValue(i))
                        {
                            diffDevice.AddChange(new ChangeScene {Index = i, NewValue = device.GetSceneValue(i).ToString()});
                        }
                    }
                }

                foreach (DeviceParameter.ParameterValue parameter in device.Parameters)
                {
                    // Parameters are matched by definition. A parameter missing on the old device
                    // gives null and is recorded unless the new StringValue is null as well.
                    // Parameters that exist only on the old device are not reported.
                    if (other.GetParameterValue(parameter.Definition)?.StringValue != parameter.StringValue)
                    {
                        diffDevice.AddChange(AddParameterChange(parameter));
                    }
                }

                // For multi-controls the children are compared too, and all their changes go onto
                // the parent's record. Feature children are matched by DeviceType alone; other
                // children are matched by DeviceType and position.
                if (device is ControlDeviceMultiControl dev)
                {
                    var otherMultiControl = other as ControlDeviceMultiControl;
                    var otherChildren = otherMultiControl?.Children;

                    foreach (Device child in dev.Children)
                    {
                        if (child is ControlDeviceFeature)
                        {
                            foreach (DeviceParameter.ParameterValue parameter in child.Parameters)
                            {
                                // When no old child has the same DeviceType, the null-conditional
                                // chain gives null and every parameter of this feature is
                                // recorded.
                                if (otherChildren?.FirstOrDefault(i => i.DeviceType == child.DeviceType)?.GetParameterValue(parameter.Definition)?.StringValue != parameter.StringValue)
                                {
                                    diffDevice.AddChange(AddDeviceFeatureParameterChange(parameter));
                                }
                            }

                            continue;
                        }

                        // The child's position serves both as the match key in the old
                        // multi-control and as the instance index written into the change.
                        int index = dev.IndexOf(child);
                        var comparedDevice = otherChildren?.FirstOrDefault(i => i.DeviceType == child.DeviceType && otherMultiControl.IndexOf(i) == index);

                        foreach (DeviceParameter.ParameterValue parameter in child.Parameters)
                        {
                            if (comparedDevice?.GetParameterValue(parameter.Definition)?.StringValue != parameter.StringValue)
                            {
                                diffDevice.AddChange(AddInstanceParameterChange(parameter, index));
                            }
                        }

                        // Only ControlDeviceFeature items directly under the child are compared,
                        // matched in the old child by DeviceType. Their changes carry the child's
                        // index.
                        foreach (Item item in child.GetDirectChildItems())
                        {
                            if (!(item is ControlDeviceFeature feature))
                            {
                                continue;
                            }

                            var otherFeature = comparedDevice?.GetDirectChildItems().OfType<ControlDeviceFeature>().FirstOrDefault(x => x.DeviceType == feature.DeviceType);

                            foreach (DeviceParameter.ParameterValue parameter in feature.Parameters)
                            {
                                if (otherFeature?.GetParameterValue(parameter.Definition)?.StringValue != parameter.StringValue)
                                {
                                    diffDevice.AddChange(AddInstanceFeatureParameterChange(parameter, index));
                                }
                            }
                        }
                    }
                }

                module.AddDevice(diffDevice);
            }

            if (oldProject != null)
            {
                foreach (Device device in oldProject.Devices)
                {
                    if (newProject.Devices.FirstOrDefault(d => d.Id == device.Id) == null)
                    {
                        // Removed devices carry only their base type and id, but GetBaseType must
                        // still accept the old device class or this call throws.
                        module.RemoveDevice(new DifferencesDevice(GetBaseType(device), device.Id));
                    }
                }
            }

            return module;
        }

        /// <summary>
        /// Writes a full device record: marker for the reason, then type, name, address, all
        /// parameters, groups and all 16 scenes. DeviceType adds no marker of its own; any
        /// other change type throws.
        /// </summary>
        protected DifferencesDevice AddNewDevice(Device device, ChangeType change)
        {
            var diffDevice = new DifferencesDevice(GetBaseType(device), device.Id);

            switch (change)
            {
                case ChangeType.Added:
                    diffDevice.AddChange(new ChangeAdded());
                    break;

                case ChangeType.BaseType:
                    diffDevice.AddChange(new ChangeBaseType());
                    break;

                case ChangeType.DeviceType:
                    break;

                default:
                    throw new WdcAccessException("Invalid change type.");
            }

            // For DeviceType 255 the DeviceTypes are joined by commas, so types 6 and 7 give
            // "6,7"; otherwise the single number is written.
            diffDevice.AddChange(new ChangeDeviceType {NewValue = device.DeviceType == 255 ? string.Join(",", device.DeviceTypes) : device.DeviceType.ToString()});
            diffDevice.AddChange(new ChangeName {NewValue = device.Name, OldValue = ""}); // otherwise the name validation will fail
            // OldValue is empty because the record describes the device from scratch; a null
            // address gives an empty NewValue.
            diffDevice.AddChange(new ChangeAddress {OldValue = "", NewValue = device.Address?.ToString() ?? ""});
            AddAllParameter(device, diffDevice);

            if (device.HasGroups)
            {
                diffDevice.AddChange(new ChangeGroup {NewValue = device.SerializedGroups.ToString()});
            }

            if (device.HasScenes)
            {
                // All 16 scene values are written whatever they hold, unlike the comparison path,
                // which writes only the indices that differ.
                for (int i = 0; i < 16; i++)
                {
                    diffDevice.AddChange(new ChangeScene {Index = i, NewValue = device.GetSceneValue(i).ToString()});
                }
            }

            return diffDevice;
        }

        /// <summary>
        /// Reason: diff save (file newly added to new project)
        /// </summary>
        protected void AddAllParameter(Device sourceDevice, DifferencesDevice device)
        {
            if (sourceDevice is ControlDeviceMultiControl controlDevice)
            {
                // Parameters whose definition parent has MultiType.Instance are skipped at this
                // level. Per-instance values are taken from each child below, together with that
                // child's index.
                foreach (DeviceParameter.ParameterValue changed in controlDevice.Parameters.Where(p => p.Definition.Parent.MultiType != MultiType.Instance))
                {
                    // "impossible" to differentiate added and changed parameters -> handled as change
                    device.AddChange(AddParameterChange(changed));
                }

                // Only children that are ControlDeviceChildControl are walked; other child kinds
                // add nothing here.
                foreach (ControlDeviceChildControl child in controlDevice.Children.OfType<ControlDeviceChildControl>())
                {
                    int index = controlDevice.IndexOf(child);

                    foreach (DeviceParameter.ParameterValue changed in child.Parameters)
                    {
                        device.AddChange(AddInstanceParameterChange(changed, index));
                    }
                }
            }
            else
            {
                foreach (DeviceParameter.ParameterValue changed in sourceDevice.Parameters)
                {
                    device.AddChange(AddParameterChange(changed));
                }
            }
        }

        /// <summary>
        /// The four helpers differ only in factory and index. A null index marks a device-level
        /// value, and a number gives the instance position. A null Value becomes an empty string.
        /// </summary>
        private Change AddInstanceParameterChange(DeviceParameter.ParameterValue parameter, int index)
        {
            return new ChangeParameter(parameter.DefinitionPath, parameter.Value?.ToString() ?? "", index);
        }

        private Change AddParameterChange(DeviceParameter.ParameterValue parameter)
        {
            return new ChangeParameter(parameter.DefinitionPath, parameter.Value?.ToString() ?? "", null);
        }

        /// <summary>
        /// ForFeature builds the feature form of ChangeParameter; with a null index it refers to a
        /// feature of the device itself, not to one under an instance.
        /// </summary>
        private Change AddDeviceFeatureParameterChange(DeviceParameter.ParameterValue parameter)
        {
            return ChangeParameter.ForFeature(parameter.DefinitionPath, parameter.Value?.ToString() ?? "", null);
        }

        private Change AddInstanceFeatureParameterChange(DeviceParameter.ParameterValue parameter, int index)
        {
            return ChangeParameter.ForFeature(parameter.DefinitionPath, parameter.Value?.ToString() ?? "", index);
        }
    }
}
