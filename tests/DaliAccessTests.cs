using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml.XPath;
using Oblerio.Dali.Access;
using Oblerio.Dali.DaliDifferencesFile;
using Oblerio.Dali.WDC;
using Oblerio.Dali.WDC.Data;
using Oblerio.Dali.WDC.Devices;
using Xunit;

public class DaliAccessTests
{
    // Old: module 1 with gear A, B, D and control device C. New: A renamed, readdressed, in group 2,
    // scene 3 and with MaxLevel 200; B of device type 1; C's push button timer 30; D removed; gear E
    // (types 1 and 6) added; module 2 added.
    private static Solution Build(bool changed)
    {
        var solution = new Solution();
        Project p = solution.Modules.AddNew().Project;
        var a = new ControlGear(null, changed ? "Lamp A2" : "Lamp A", p, changed ? (byte)5 : (byte)0, 6, null);
        var b = new ControlGear(null, "Lamp B", p, 1, changed ? (byte)1 : (byte)6, null);
        var c = new ControlDeviceMultiControl(null, "Switch C", p, 10, 0xFE, new byte[] { 1 });
        var d = new ControlGear(null, "Lamp D", p, 2, 6, null);
        Device e = null;
        if (changed)
        {
            p.Devices.Remove(d);
            e = new ControlGear(null, "Lamp E", p, 3, 0xFF, new byte[] { 1, 6 });
            new ControlGear(null, "Lamp M2", solution.Modules.AddNew().Project, 0, 6, null);
        }

        foreach (Module647 module in solution.Modules)
        {
            DeviceTypeDefinitions.UpdateParameterList(module.Project.Devices);
        }

        p.AddDeviceToGroup(a, p.Groups[0], null);
        p.AddDeviceToScene(a, p.Scenes[0]);
        a.SetSceneValue(0, 100);
        if (changed)
        {
            p.AddDeviceToGroup(a, p.Groups[2], null);
            p.AddDeviceToScene(a, p.Scenes[3]);
            a.SetSceneValue(3, 50);
            a.Parameters.First(v => v.DefinitionPath == "ControlGear.MaxLevel").StringValue = "200";
            c.Children.First().Parameters.First().StringValue = "30";
        }

        var section = new Section(p.Lines[0], "Floor 1");
        p.Lines[0].AddChild(section);
        foreach (Device device in new[] { a, b }.Where(x => x != null))
        {
            device.Parent = section;
            section.AddChild(device);
        }

        foreach (Device device in new[] { c, changed ? e : d })
        {
            device.Parent = p.Lines[0];
            p.Lines[0].AddChild(device);
        }

        return solution;
    }

    private static MemoryStream Save(Solution solution)
    {
        var stream = new MemoryStream();
        new ProjectDataFileHandler().SaveSolution(solution, stream);
        stream.Position = 0;
        return stream;
    }

    private static MemoryStream Stream(string text)
    {
        return new MemoryStream(Encoding.UTF8.GetBytes(text));
    }

    private static DaliDifferencesFile Diff(Solution oldSolution, Solution newSolution)
    {
        var output = new MemoryStream();
        new ProjectFileDiffer().GetDifferences(Save(oldSolution), Save(newSolution), output);
        var diff = new DaliDifferencesFile();
        diff.Load(new MemoryStream(output.ToArray()));
        return diff;
    }

    private static string Show(DifferencesDevice device)
    {
        return device.BaseType + " " + device.Id + ": " + string.Join(", ", device.Changes.Select(c =>
            c.Type + (c is ChangeParameter p ? " " + p.Key + "@" + p.InstanceIndex : c is ChangeScene s ? "@" + s.Index : "")
            + (c is ChangeValueBase v ? "=" + v.NewValue : "")));
    }

    [Fact]
    public void DifferWritesTheChangesOfEachModule()
    {
        Solution newSolution = Build(true);
        Project p = newSolution.Modules[0].Project;
        // a new control device with an instance and a feature
        var f = new ControlDeviceMultiControl(null, "Sensor F", p, 11, 0xFE, new byte[] { 1, 32 });
        DeviceTypeDefinitions.UpdateParameterList(f);

        DaliDifferencesFile diff = Diff(Build(false), newSolution);

        Assert.Equal(2, diff.Modules.Count);
        DifferencesModule module = diff.Modules[0];
        Assert.Null(module.Change);
        Assert.Equal(6u, module.LastId);
        Assert.Equal("ControlGear 1: Name=Lamp A2, Address=5, Group=5, Scene@3=50, Parameter ControlGear.MaxLevel@=200", Show(module.Devices[0]));
        Assert.StartsWith("ControlGear 2: DeviceType=1, Name=Lamp B, Address=1, Parameter ControlGear.MaxLevel@=254,", Show(module.Devices[1]));
        Assert.Equal(3 + 9 + 1 + 16, module.Devices[1].Changes.Count);
        Assert.Equal("ControlDeviceMultiControl 3: Parameter PushButton.ShortTimer@0=30", Show(module.Devices[2]));
        Assert.StartsWith("ControlGear 5: Added, DeviceType=1,6, Name=Lamp E, Address=3,", Show(module.Devices[3]));
        Assert.Equal("ControlDeviceMultiControl 6: Added, DeviceType=254, Name=Sensor F, Address=11, Parameter ControlDevice.OperatingMode@=0, "
            + "Parameter PushButton.ShortTimer@0=25, Parameter PushButton.DoubleTimer@0=0, Parameter PushButton.RepeatTimer@0=8, Parameter PushButton.StuckTimer@0=20",
            Show(module.Devices[4]));
        Assert.Equal("ControlGear 4: Removed", Show(module.Devices[5]));
        Assert.Equal(6, module.Devices.Count);
        Assert.Equal(new uint[] { 1 }, module.Groups[2].Devices.Select(d => d.Id));
        Assert.Equal(new uint[] { 1 }, module.Scenes[3].Devices.Select(d => d.Id));
        Assert.Equal(32, module.Groups.Count);
        Assert.Equal(16, module.Scenes.Count);
        Assert.Equal("Floor 1", module.Line.Sections.Single().Name);
        Assert.Equal(new uint[] { 1, 2 }, module.Line.Sections[0].Devices.Select(d => d.Id));
        Assert.Equal(new uint[] { 3, 5 }, module.Line.Devices.Select(d => d.Id));
        Assert.Equal(ChangeType.Added, diff.Modules[1].Change);
        Assert.StartsWith("ControlGear 1: Added, DeviceType=6, Name=Lamp M2, Address=0,", Show(diff.Modules[1].Devices.Single()));

        DaliDifferencesFile back = Diff(Build(true), Build(false));
        Assert.Equal(ChangeType.Removed, back.Modules[1].Change);
        Assert.Equal(2, back.Modules[1].LogicalIndex);
    }

    private static MemoryStream DiffStream(Solution oldSolution, Solution newSolution)
    {
        var output = new MemoryStream();
        new ProjectFileDiffer().GetDifferences(Save(oldSolution), Save(newSolution), output);
        output.Position = 0;
        return output;
    }

    [Fact]
    public void MergerTurnsTheOldProjectIntoTheNewOne()
    {
        var merged = new MemoryStream();
        new ProjectFileMerger().UpdateProjectData(Save(Build(false)), DiffStream(Build(false), Build(true)), merged);

        Assert.Equal(Encoding.UTF8.GetString(Save(Build(true)).ToArray()), Encoding.UTF8.GetString(merged.ToArray()));
    }

    [Theory]
    [InlineData("//Module[@LogicalIndex='1']/Devices/ControlGear[@Id='1']", "Id", "99", "Device with ID 99 not found.")]
    [InlineData("//Module[@LogicalIndex='1']//Group[@Index='0']/Devices/Id", null, "99", "Device with ID 99 for group Group 0 not found.")]
    [InlineData("//ControlGear[@Id='1']/Change[@Type='Group']", "NewValue", "x", "Invalid groups value \"x\" for device Lamp A2 (ID 1).")]
    public void MergerRejectsInconsistentDifferences(string path, string attribute, string value, string message)
    {
        XDocument diff = XDocument.Load(DiffStream(Build(false), Build(true)));
        XElement element = diff.XPathSelectElement(path);
        if (attribute == null)
        {
            element.Value = value;
        }
        else
        {
            element.SetAttributeValue(attribute, value);
        }

        var diffStream = new MemoryStream();
        diff.Save(diffStream);
        diffStream.Position = 0;
        var ex = Assert.Throws<WdcAccessMergerDataException>(() => new ProjectFileMerger().UpdateProjectData(Save(Build(false)), diffStream, new MemoryStream()));
        Assert.Equal("Inconsistent data: " + message, ex.Message);
    }

    private class LineMerger : ProjectFileMerger
    {
        public void Merge(Project project, DifferencesModule module)
        {
            UpdateLineStructure(project, module);
        }
    }

    [Fact]
    public void MergerRejectsAModuleWithoutLine()
    {
        Assert.Throws<WdcAccessMergerDataException>(() => new LineMerger().Merge(new Project(), new DifferencesModule(1) { Line = null }));
    }

    [Fact]
    public void SavedSolutionLoadsBackEqual()
    {
        string saved = Encoding.UTF8.GetString(Save(Build(true)).ToArray());
        Solution loaded = new ProjectDataFileHandler().LoadSolution(Stream(saved));

        Assert.Equal(saved, Encoding.UTF8.GetString(Save(loaded).ToArray()));
    }

    [Theory]
    [InlineData("<Differences><Modules/></Differences>")]
    [InlineData("<Solution><Module PositionRelative=\"1\"/></Solution>")]
    [InlineData("no project")]
    [InlineData("")]
    public void LoadSolutionGivesNullForNoProjectFile(string text)
    {
        Assert.Null(new ProjectDataFileHandler().LoadSolution(Stream(text)));
    }
}
