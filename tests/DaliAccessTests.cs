/*
 * Tests the project file chain. Solutions are built in code and saved to memory streams.
 * ProjectFileDiffer turns an old and a new file into a differences document. ProjectFileMerger
 * applies such a document to the old file and must give the new file byte for byte, or throw
 * WdcAccessMergerDataException on inconsistent data. ParameterWriter writes a saved project, in
 * full or by a differences stream, to a controller address. The requests that the first DALI
 * module of that address's node received are compared as "protocol id:bytes" strings. Each writer
 * test uses its own address, so the logs do not mix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml.XPath;
using Oblerio.Dali.Access;
using Oblerio.Dali.DaliDifferencesFile;
using Oblerio.Dali.WDC;
using Oblerio.Dali.WDC.Data;
using Oblerio.Dali.WDC.Devices;
using Oblerio.DaliConfigurator.Communication;
using Oblerio.DaliConfigurator.Communication.Settings;
using Stubs;
using Xunit;

// The writer runs ModuleCommunicationService, whose reply list is static: see CommunicationTests.
[Collection("CommunicationService")]
public class DaliAccessTests
{
    // Old: module 1 with gear A, B, D and control device C. New: A renamed, readdressed, in group 2,
    // scene 3 and with MaxLevel 200; B of device type 1; C's push button timer 30; D removed; gear E
    // (types 1 and 6) added; module 2 added.
    private static Solution Build(bool changed)
    {
        var solution = new Solution();
        Project p = solution.Modules.AddNew().Project;
        // The arguments after the project are the short address, the device type and an optional
        // list of types. E's 0xFF with {1, 6} shows in the differences as DeviceType=1,6.
        var a = new ControlGear(null, changed ? "Lamp A2" : "Lamp A", p, changed ? (byte)5 : (byte)0, 6, null);
        var b = new ControlGear(null, "Lamp B", p, 1, changed ? (byte)1 : (byte)6, null);
        var c = new ControlDeviceMultiControl(null, "Switch C", p, 10, 0xFE, new byte[] { 1 });
        var d = new ControlGear(null, "Lamp D", p, 2, 6, null);
        Device e = null;
        if (changed)
        {
            // Ids follow creation order: A 1, B 2, C 3 and D 4 in both versions. D is created and
            // removed in the new one, so E becomes 5 and D is reported as removed.
            p.Devices.Remove(d);
            e = new ControlGear(null, "Lamp E", p, 3, 0xFF, new byte[] { 1, 6 });
            // The second module holds only gear M2 at address 0.
            new ControlGear(null, "Lamp M2", solution.Modules.AddNew().Project, 0, 6, null);
        }

        foreach (Module647 module in solution.Modules)
        {
            // Each device gets the parameter list of its types here. This must come before the
            // parameter values are set below, which use First on those lists.
            DeviceTypeDefinitions.UpdateParameterList(module.Project.Devices);
        }

        p.AddDeviceToGroup(a, p.Groups[0], null);
        p.AddDeviceToScene(a, p.Scenes[0]);
        a.SetSceneValue(0, 100);
        if (changed)
        {
            // Groups are reported as a bit mask: group 0 (1) plus group 2 (4) gives Group=5 in the
            // differences.
            p.AddDeviceToGroup(a, p.Groups[2], null);
            p.AddDeviceToScene(a, p.Scenes[3]);
            a.SetSceneValue(3, 50);
            a.Parameters.First(v => v.DefinitionPath == "ControlGear.MaxLevel").StringValue = "200";
            // C's first child is its push button instance, and its first parameter is reported as
            // PushButton.ShortTimer@0.
            c.Children.First().Parameters.First().StringValue = "30";
        }

        // A and B sit in the section "Floor 1"; C and D, or E in the new version, sit directly on
        // the line. The differences check this as section ids 1, 2 and line ids 3, 5.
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
        // Each stream is rewound so that its reader starts at the first byte.
        var stream = new MemoryStream();
        new ProjectDataFileHandler().SaveSolution(solution, stream);
        stream.Position = 0;
        return stream;
    }

    private static MemoryStream Save(XDocument diff)
    {
        var stream = new MemoryStream();
        diff.Save(stream);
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
        // The output is copied out with ToArray, so its position after writing does not matter for
        // Load.
        new ProjectFileDiffer().GetDifferences(Save(oldSolution), Save(newSolution), output);
        var diff = new DaliDifferencesFile();
        diff.Load(new MemoryStream(output.ToArray()));
        return diff;
    }

    private static string Show(DifferencesDevice device)
    {
        // A change prints as its type, with "key@instance" for parameters, "@index" for scenes and
        // "=new value" for value changes, e.g. "Parameter PushButton.ShortTimer@0=30".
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
        // LastId is the highest device id of the module, F's 6, even though removed D was 4.
        Assert.Equal(6u, module.LastId);
        // Only the new scene 3 shows: A's scene 0 at 100 is the same in both versions.
        Assert.Equal("ControlGear 1: Name=Lamp A2, Address=5, Group=5, Scene@3=50, Parameter ControlGear.MaxLevel@=200", Show(module.Devices[0]));
        Assert.StartsWith("ControlGear 2: DeviceType=1, Name=Lamp B, Address=1, Parameter ControlGear.MaxLevel@=254,", Show(module.Devices[1]));
        // Changing B's device type from 6 to 1 reports its name and address as well as a parameter
        // set, 29 changes in all.
        Assert.Equal(3 + 9 + 1 + 16, module.Devices[1].Changes.Count);
        Assert.Equal("ControlDeviceMultiControl 3: Parameter PushButton.ShortTimer@0=30", Show(module.Devices[2]));
        Assert.StartsWith("ControlGear 5: Added, DeviceType=1,6, Name=Lamp E, Address=3,", Show(module.Devices[3]));
        Assert.Equal("ControlDeviceMultiControl 6: Added, DeviceType=254, Name=Sensor F, Address=11, Parameter ControlDevice.OperatingMode@=0, "
            + "Parameter PushButton.ShortTimer@0=25, Parameter PushButton.DoubleTimer@0=0, Parameter PushButton.RepeatTimer@0=8, Parameter PushButton.StuckTimer@0=20",
            Show(module.Devices[4]));
        // The removed device is listed after the changed and added ones.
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

        // Diffing the other way round reports module 2 as removed, by its logical index 2.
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
        // a feature setting that no feature of C has is skipped
        XDocument diff = XDocument.Load(DiffStream(Build(false), Build(true)));
        diff.XPathSelectElement("//ControlDeviceMultiControl[@Id='3']").Add(XElement.Parse("<Change Type=\"FeatureParameter\" NewValue=\"1\" Key=\"Light.Unknown\" />"));
        var merged = new MemoryStream();
        new ProjectFileMerger().UpdateProjectData(Save(Build(false)), Save(diff), merged);

        // Compared as UTF-8 text, so that a mismatch shows where the merged file differs.
        Assert.Equal(Encoding.UTF8.GetString(Save(Build(true)).ToArray()), Encoding.UTF8.GetString(merged.ToArray()));
    }

    [Theory]
    [InlineData("//Module[@LogicalIndex='1']/Devices/ControlGear[@Id='1']", "Id", "99", "Device with ID 99 not found.")]
    [InlineData("//Module[@LogicalIndex='1']//Group[@Index='0']/Devices/Id", null, "99", "Device with ID 99 for group Group 0 not found.")]
    [InlineData("//ControlGear[@Id='1']/Change[@Type='Group']", "NewValue", "x", "Invalid groups value \"x\" for device Lamp A2 (ID 1).")]
    public void MergerRejectsInconsistentDifferences(string path, string attribute, string value, string message)
    {
        XDocument diff = XDocument.Load(DiffStream(Build(false), Build(true)));
        // A null attribute means that the element's text is replaced, as for the Id element of a
        // group's device list.
        XElement element = diff.XPathSelectElement(path);
        if (attribute == null)
        {
            element.Value = value;
        }
        else
        {
            element.SetAttributeValue(attribute, value);
        }

        var ex = Assert.Throws<WdcAccessMergerDataException>(() => new ProjectFileMerger().UpdateProjectData(Save(Build(false)), Save(diff), new MemoryStream()));
        // The exception message is the given message behind the prefix "Inconsistent data: ". The
        // three cases are an unknown device id, an unknown group member, and a group value that is
        // not a number.
        Assert.Equal("Inconsistent data: " + message, ex.Message);
    }

    private class LineMerger : ProjectFileMerger
    {
        /// <summary>
        /// Exposes UpdateLineStructure, so that it can be given a module whose Line is null without
        /// a whole differences file.
        /// </summary>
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

        // Saving, loading and saving again must give the same text.
        Assert.Equal(saved, Encoding.UTF8.GetString(Save(loaded).ToArray()));
    }

    [Theory]
    [InlineData("<Differences><Modules/></Differences>")]
    [InlineData("<Solution><Module PositionRelative=\"1\"/></Solution>")]
    [InlineData("no project")]
    [InlineData("")]
    public void LoadSolutionGivesNullForNoProjectFile(string text)
    {
        // Covers a differences document, a Solution whose module has no project, plain text and an
        // empty stream.
        Assert.Null(new ProjectDataFileHandler().LoadSolution(Stream(text)));
    }

    private class Progress : IProgressReporter
    {
        public readonly List<WriteProgressValue> Reports = new List<WriteProgressValue>();

        // The writer closes the connection after the module's report; on a loaded machine the
        // mailbox may still hold requests then, so the module is given time to receive them.
        public string LastRequest;
        public string Controller;

        public ProgressReportGranularity ProgressReportGranularity
        {
            get { return ProgressReportGranularity.Parameter; }
        }

        public void Report(WriteProgressValue value)
        {
            // Every report is kept, so tests can check its order, counts and messages.
            Reports.Add(value);
            if (value.Message == "Module 1 done." && LastRequest != null)
            {
                // Waits up to 30 seconds for LastRequest to be the last request the module logged.
                // The result is ignored; the later asserts on the log show a timeout.
                SpinWait.SpinUntil(() => Log(Controller).LastOrDefault() == LastRequest, 30000);
            }
        }
    }

    // Gear A (address 3, MaxLevel 200, group 1, scene 2 at 100), gear B (address 4) and the
    // control device C (address 10) with a push button.
    private static Solution BuildWrite(bool changed)
    {
        var solution = new Solution();
        Project p = solution.Modules.AddNew().Project;
        var a = new ControlGear(null, "A", p, changed ? (byte)5 : (byte)3, 6, null);
        // In the changed version B has no address, which the differences turn into a deletion of
        // short address 4.
        new ControlGear(null, "B", p, changed ? (byte?)null : 4, 6, null);
        new ControlDeviceMultiControl(null, "C", p, 10, 0xFE, new byte[] { 1 });
        DeviceTypeDefinitions.UpdateParameterList(p.Devices);
        // A's first parameter is 200 or 180, which show in the log as 0xC8 and 0xB4.
        a.Parameters.First().StringValue = changed ? "180" : "200";
        // The changed version moves A from group 1 to group 17.
        p.AddDeviceToGroup(a, p.Groups[changed ? 17 : 1], null);
        a.SetSceneValue(2, changed ? (byte)90 : (byte)100);
        return solution;
    }

    // The requests the module received: protocol id, then the bytes after the sequence id.
    private static List<string> Log(string controller)
    {
        // Each entry is the protocol id, a colon, then the hex bytes after the sequence id, e.g.
        // "1:00-A3-C8".
        return ControllerNode.Get(controller).DaliModules[0].ReceivedRequests
            .Select(m => m.ProtokollID + ":" + BitConverter.ToString(m.ToArray().Skip(1).ToArray())).ToList();
    }

    private static string Text(Stream stream)
    {
        // The leading byte order mark is dropped, so two texts compare equal whether or not it was
        // written.
        return new StreamReader(stream).ReadToEnd().TrimStart('\uFEFF');
    }

    [Fact]
    public void WriterWritesTheWholeProject()
    {
        var progress = new Progress { Controller = "127.0.0.71", LastRequest = "19:00-15-00-03" };
        var writer = new ParameterWriter();
        // A null differences stream makes the writer write the whole project.
        writer.WriteParameter(IPAddress.Parse("127.0.0.71"), Save(BuildWrite(false)), progress, CancellationToken.None, null);

        List<string> log = Log("127.0.0.71");
        // MinLevel (1) is shared by A and B: one broadcast; MaxLevel is written to A (0x07) and B (0x09)
        Assert.Contains("73:00-16-01-40-00-2B", log);
        // The value 200 (0xC8) goes out first and the request to A's address byte 0x07 comes
        // directly after it, with nothing in between.
        Assert.Equal(new[] { "1:00-A3-C8", "3:00-07-2A" }, log.SkipWhile(x => x != "1:00-A3-C8").Take(2));
        Assert.Contains("3:00-09-2A", log);
        // groups 0..15 and scenes cleared by group address, then A in group 1 and scene 2 at 100
        Assert.Contains("1:00-81-70", log);
        Assert.Contains("9:00-0B-1F", log);
        Assert.Contains("1:00-81-5F", log);
        Assert.Contains("1:00-07-61", log);
        Assert.Equal(new[] { "1:00-A3-64", "1:00-07-42" }, log.SkipWhile(x => x != "1:00-A3-64").Take(2));
        // C's push button (instance 0) gets its short timer 25: DTR0, then SET SHORT TIMER
        Assert.Equal(new[] { "21:00-C1-30-19", "19:00-15-00-00" }, log.SkipWhile(x => x != "21:00-C1-30-19").Take(2));

        WriteProgressValue last = progress.Reports.Last();
        // The first report has nothing written and the last has every parameter written.
        Assert.Equal(new uint[] { 0, last.TotalParameters }, new[] { progress.Reports[0].WrittenParameters, last.WrittenParameters });
        string[] texts = progress.Reports.Select(r => r.Message).ToArray();
        Assert.Equal("Getting the module information.", texts[0]);
        Assert.Subset(new HashSet<string>(texts), new HashSet<string> { "Starting the synchronization.", "Synchronizing module 1.",
            "Writing the settings by broadcast.", "Removing the groups and scenes from the devices.", "Setting the groups of A.",
            "Setting group 1 of A.", "Setting the scenes of B.", "Setting scene 2 of A.", "Module 1 done." });
        // Written counts never fall from one report to the next.
        Assert.Equal(progress.Reports.Select(r => r.WrittenParameters).OrderBy(x => x), progress.Reports.Select(r => r.WrittenParameters));
        Assert.Equal("Done.", last.Message);
        // With nothing to merge, the merged project is the same text as the project given.
        Assert.Equal(Text(Save(BuildWrite(false))), Text(writer.GetMergedProjectStream()));
    }

    [Fact]
    public void WriterWritesOnlyTheDifferences()
    {
        var progress = new Progress { Controller = "127.0.0.72", LastRequest = "3:00-0B-2A" };
        var writer = new ParameterWriter();
        // an earlier run to another controller, then a mailbox error
        writer.WriteParameter(IPAddress.Parse("127.0.0.75"), Save(BuildWrite(false)), new Progress { Controller = "127.0.0.75", LastRequest = "3:00-0B-2A" },
            CancellationToken.None, DiffStream(BuildWrite(false), BuildWrite(true)));
        typeof(ParameterWriter).GetMethod("_communicationService_OnMailBoxError", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(writer, new object[] { null, EventArgs.Empty });
        writer.WriteParameter(IPAddress.Parse("127.0.0.72"), Save(BuildWrite(false)), progress, CancellationToken.None, DiffStream(BuildWrite(false), BuildWrite(true)));

        List<string> log = Log("127.0.0.72");
        // A: short address 3 replaced by 5 (0x0B); B: short address 4 (0x09) deleted
        Assert.Equal(new[] { "9:00-03-03-05", "9:00-19-00-FF-09-80-00" }, log.Take(2));
        // A's 32 groups (out of group 1, into virtual group 17), scene 2 at 90, MaxLevel 180
        Assert.Contains("1:00-0B-71", log);
        Assert.Equal(16, log.Count(x => x.StartsWith("1:00-0B-6") || x.StartsWith("1:00-0B-7")));
        // The two address requests and 32 group requests are followed by scene 2 at 90 (0x5A) and
        // MaxLevel 180 (0xB4), each value followed by its request to address byte 0x0B.
        Assert.Equal(new[] { "1:00-A3-5A", "1:00-0B-42", "1:00-A3-B4", "3:00-0B-2A" }, log.Skip(2 + 32));
        Assert.Equal(new uint[] { 36, 36 }, new[] { progress.Reports.Last().WrittenParameters, progress.Reports.Last().TotalParameters });
        // The merged project is the changed version, so the differences were applied to the
        // project as well.
        Assert.Equal(Text(Save(BuildWrite(true))), Text(writer.GetMergedProjectStream()));
    }

    [Fact]
    public void WriterInEmulationModeSendsNothing()
    {
        var settings = new ConnectionSettings { ConnectionType = ConnectionSettings.ConnectType.Ethernet, ConnectionLibrary = ConnectionSettings.ConnectLibrary.WbcCom, Address = "127.0.0.73" };
        var progress = new Progress();
        new ParameterWriter(new CommunicationService(settings)).WriteParameter(IPAddress.Any, Save(BuildWrite(false)), progress, CancellationToken.None, null);

        Assert.Empty(Log("127.0.0.73"));
        Assert.Equal("Done.", progress.Reports.Last().Message);
        Assert.True(progress.Reports.Last().TotalParameters > 100);
        Assert.Equal(progress.Reports.Last().TotalParameters, progress.Reports.Last().WrittenParameters);
    }

    [Theory]
    [InlineData(0, typeof(WdcAccessException))]
    [InlineData(1, typeof(WdcAccessCommunicationException))]
    [InlineData(2, typeof(WdcAccessLoadProjectException))]
    [InlineData(3, typeof(OperationCanceledException))]
    public void WriterFails(int fault, Type exception)
    {
        Solution project = BuildWrite(false);
        Stream diff = fault == 0 ? DiffStream(new Solution(), new Solution()) : null;
        if (fault == 1)
        {
            project.Modules.AddNew();
            project.Modules.AddNew();
        }

        var progress = new Progress();
        Exception ex = Record.Exception(() => new ParameterWriter().WriteParameter(IPAddress.Parse(fault == 1 ? "127.0.0.74" : "0.0.0.0"),
            fault == 2 ? Stream("<Solution><Module/>") : Save(project), progress, new CancellationToken(fault == 3), diff));

        // IsType takes the exact type, so a derived exception would fail the check.
        Assert.IsType(exception, ex);
        // Only the cancelled run ends with the report "Cancelled.".
        Assert.Equal(fault == 3, progress.Reports.LastOrDefault()?.Message == "Cancelled.");
    }
}
