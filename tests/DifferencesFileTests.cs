/*
 * Round-trips a differences file through its XML form and checks that broken input is rejected.
 * SaveXml and LoadXml move a DaliDifferencesFile through an in-memory UTF-8 stream, so every test
 * works on plain text. ModuleXml wraps device elements in a minimal module that has no Lines
 * element. The round-trip test builds one module holding every kind of change, then saves, loads
 * and saves again, and compares counts, text and fields. The theories each feed one broken device
 * or module entry and expect DaliDifferencesFileException.
 */
using System.IO;
using System.Linq;
using System.Text;
using Oblerio.Dali.DaliDifferencesFile;
using Xunit;

public class DifferencesFileTests
{
    /// <summary>
    /// Parses the UTF-8 bytes of the text, and any load failure reaches the caller unchanged; the
    /// failure theories rely on this.
    /// </summary>
    private static DaliDifferencesFile LoadXml(string xml)
    {
        var file = new DaliDifferencesFile();
        file.Load(new MemoryStream(Encoding.UTF8.GetBytes(xml)));
        return file;
    }

    /// <summary>
    /// Returns what Save wrote, decoded as UTF-8. Comparing two such strings is how the round trip
    /// shows that nothing was lost or reordered.
    /// </summary>
    private static string SaveXml(DaliDifferencesFile file)
    {
        var stream = new MemoryStream();
        file.Save(stream);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// The logical index, LastId and the empty groups and scenes stay fixed and only the devices
    /// part varies, so a load failure can only come from the device entries.
    /// </summary>
    private static string ModuleXml(string devices) =>
        "<Differences><Modules><Module LogicalIndex=\"1\" LastId=\"3\"><Groups/><Scenes/><Devices>" + devices + "</Devices></Module></Modules></Differences>";

    [Fact]
    public void SavedFileLoadsBackWithSameContentAndCount()
    {
        var module = new DifferencesModule(2) { Change = ChangeType.Added, LastId = 7 };
        var gear = new DifferencesDevice(DifferencesDeviceBaseType.ControlGear, 1);
        gear.AddChange(new ChangeAddress { OldValue = "3", NewValue = "4" });
        gear.AddChange(new ChangeName { OldValue = "Old", NewValue = "New" });
        gear.AddChange(new ChangeDeviceType { NewValue = "6" });
        gear.AddChange(new ChangeParameter("Gear.MaxLevel", "254"));
        // The third argument is the instance index. Without it, as on the line above, the index
        // loads back as null.
        gear.AddChange(new ChangeParameter("Gear.MinLevel", "1", 2));
        // ForFeature yields a change of type FeatureParameter rather than Parameter, with instance
        // index 1.
        gear.AddChange(ChangeParameter.ForFeature("Feature.Mode", "on", 1));
        gear.AddChange(new ChangeGroup { NewValue = "5" });
        gear.AddChange(new ChangeScene { Index = 3, NewValue = "128" });
        module.AddDevice(gear);
        var control = new DifferencesDevice(DifferencesDeviceBaseType.TridonicMultiControl, 2);
        control.AddChange(new ChangeAdded());
        control.AddChange(new ChangeBaseType());
        module.AddDevice(control);
        // Removing a device the module never held still records it: it loads back as the third
        // device, with id 3 and a single Removed change.
        module.RemoveDevice(new DifferencesDevice(DifferencesDeviceBaseType.OsramMultiControl, 3));
        module.Groups.Add(new DifferencesGroup("Hall", 0, new[] { new DifferencesDeviceRef(1) }));
        module.Scenes.Add(new DifferencesScene("Evening", 4, new[] { new DifferencesDeviceRef(1), new DifferencesDeviceRef(2) }));
        var floor = new DifferencesSection("Floor");
        floor.Sections.Add(new DifferencesSection("Room"));
        floor.Sections[0].Devices.Add(new DifferencesDeviceRef(1));
        module.Line = new DifferencesLine("Main");
        module.Line.Sections.Add(floor);
        module.Line.Devices.Add(new DifferencesDeviceRef(2));
        var file = new DaliDifferencesFile();
        file.Modules.Add(module);
        file.Modules.Add(new DifferencesModule(5));

        var saved = SaveXml(file);
        var loaded = LoadXml(saved);

        // 12 = 1 for the first module's own Added change, 8 on the control gear, 2 on the
        // multi-control and 1 Removed change. The second module adds nothing.
        Assert.Equal(1 + 8 + 2 + 1, file.TotalChangeCount);
        Assert.Equal(file.TotalChangeCount, loaded.TotalChangeCount);
        // Saving the loaded file must give the same text, so loading keeps every value Save writes
        // and also keeps their order.
        Assert.Equal(saved, SaveXml(loaded));
        var m = loaded.Modules[0];
        Assert.Equal(new[] { 2, 5 }, loaded.Modules.Select(x => x.LogicalIndex));
        Assert.Equal(ChangeType.Added, m.Change);
        Assert.Null(loaded.Modules[1].Change);
        Assert.Equal(7u, m.LastId);
        Assert.Equal(new[] { "ControlGear", "TridonicMultiControl", "OsramMultiControl" }, m.Devices.Select(d => d.BaseType.ToString()));
        Assert.Equal(new uint[] { 1, 2, 3 }, m.Devices.Select(d => d.Id));
        Assert.Equal(new[] { "Address", "Name", "DeviceType", "Parameter", "Parameter", "FeatureParameter", "Group", "Scene", "Added", "BaseType", "Removed" },
            m.Devices.SelectMany(d => d.Changes).Select(c => c.Type.ToString()));
        var changes = m.Devices[0].Changes;
        Assert.Equal("3", ((ChangeAddress)changes[0]).OldValue);
        Assert.Equal("Old", ((ChangeName)changes[1]).OldValue);
        Assert.Equal("6", ((ChangeDeviceType)changes[2]).NewValue);
        Assert.Null(((ChangeParameter)changes[3]).InstanceIndex);
        Assert.Equal("Gear.MinLevel", ((ChangeParameter)changes[4]).Key);
        Assert.Equal(2, ((ChangeParameter)changes[4]).InstanceIndex);
        Assert.Equal(1, ((ChangeParameter)changes[5]).InstanceIndex);
        Assert.Equal(3, ((ChangeScene)changes[7]).Index);
        Assert.Equal("128", ((ChangeScene)changes[7]).NewValue);
        Assert.Equal("Hall", m.Groups.Single().Name);
        Assert.Equal(0, m.Groups.Single().Index);
        Assert.Equal(new uint[] { 1, 2 }, m.Scenes.Single().Devices.Select(d => d.Id));
        Assert.Equal("Main", m.Line.Name);
        Assert.Equal(2u, m.Line.Devices.Single().Id);
        Assert.Equal("Room", m.Line.Sections.Single().Sections.Single().Name);
        Assert.Equal(1u, m.Line.Sections[0].Sections[0].Devices.Single().Id);
    }

    /// <summary>
    /// Each entry differs from the round-trip data: a Scene change without Index, an Address change
    /// without OldValue, a Parameter change with only a value, a Group change without value, a
    /// change without Type, an unknown type name, a device without Id and an unknown element.
    /// </summary>
    [Theory]
    [InlineData("<ControlGear Id=\"1\"><Change Type=\"Scene\" NewValue=\"1\"/></ControlGear>")]
    [InlineData("<ControlGear Id=\"1\"><Change Type=\"Address\" NewValue=\"1\"/></ControlGear>")]
    [InlineData("<ControlGear Id=\"1\"><Change Type=\"Parameter\" NewValue=\"1\"/></ControlGear>")]
    [InlineData("<ControlGear Id=\"1\"><Change Type=\"Group\"/></ControlGear>")]
    [InlineData("<ControlGear Id=\"1\"><Change NewValue=\"1\"/></ControlGear>")]
    [InlineData("<ControlGear Id=\"1\"><Change Type=\"Renamed\" NewValue=\"1\"/></ControlGear>")]
    [InlineData("<ControlGear/>")]
    [InlineData("<Ballast Id=\"1\"/>")]
    public void BadDeviceEntryFailsToLoad(string devices)
    {
        // Only DaliDifferencesFileException passes, so any other exception type that escapes the
        // loader fails the case.
        Assert.Throws<DaliDifferencesFileException>(() => LoadXml(ModuleXml(devices)));
    }

    /// <summary>
    /// Cases: no LogicalIndex, no Groups element, a group without Name, a scene without Index, a
    /// line without Name, and text that is not well-formed XML. Parse errors must therefore surface
    /// as the same exception type.
    /// </summary>
    [Theory]
    [InlineData("<Module LastId=\"0\"><Groups/><Scenes/></Module>")]
    [InlineData("<Module LogicalIndex=\"1\" LastId=\"0\"><Scenes/></Module>")]
    [InlineData("<Module LogicalIndex=\"1\" LastId=\"0\"><Groups><Group Index=\"0\"/></Groups><Scenes/></Module>")]
    [InlineData("<Module LogicalIndex=\"1\" LastId=\"0\"><Groups/><Scenes><Scene Name=\"S\"/></Scenes></Module>")]
    [InlineData("<Module LogicalIndex=\"1\" LastId=\"0\"><Groups/><Scenes/><Lines><Line/></Lines></Module>")]
    [InlineData("<Module LogicalIndex=\"1\" LastId=\"0\"><Groups/><Scenes/>")]
    public void BadModuleFailsToLoad(string module)
    {
        Assert.Throws<DaliDifferencesFileException>(() => LoadXml("<Differences><Modules>" + module + "</Modules></Differences>"));
    }

    [Fact]
    public void ModuleWithoutLinesLoadsWithDefaultLine()
    {
        // ModuleXml writes no Lines element, so the loader itself creates this line.
        var line = LoadXml(ModuleXml("")).Modules.Single().Line;

        Assert.Equal("Line", line.Name);
        Assert.Empty(line.Sections);
        Assert.Empty(line.Devices);
    }
}
