/*
 * Tests CommunicationService over its two connection libraries. One is a Modbus TCP server on a
 * loopback address of its own, serving a ControllerNode. The other is the WBC library, which
 * reaches the in-process node of 127.0.0.1. Each test opens a service through Open, acts through
 * it, checks the result either through the service or straight in the node's images and request
 * logs, and closes it. The mailbox tests follow one order: terminal control mode, the scan for a
 * 647 module, ResetConnectionSettings to that module's position and offsets, then StartMailBox and
 * a wait for the Ready state before any DALI request goes out.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using Oblerio.DaliConfigurator.Communication;
using Oblerio.DaliConfigurator.Communication.Enumerations;
using Oblerio.DaliConfigurator.Communication.Mailbox;
using Oblerio.DaliConfigurator.Communication.Settings;
using Stubs;
using Xunit;

// ModuleCommunicationService keeps its reply list static and the WBC stand-in's node of an address
// is one per process, so tests that run a mailbox share this collection and do not run in parallel.
[Collection("CommunicationService")]
public class CommunicationTests
{
    // CModbusAPI always dials port 502, so the test's Modbus server gets a loopback address of its
    // own; nothing listens on RefusedAddress.
    private const string ModbusAddress = "127.0.5.1";
    private const string RefusedAddress = "127.0.5.9";
    /// <summary>
    /// ControllerNode.Get(WbcAddress) gives the node whose coupler description and request log
    /// these tests compare against what the service reports.
    /// </summary>
    private const string WbcAddress = "127.0.0.1";
    /// <summary>
    /// Upper bound in milliseconds for the wait on the mailbox's Ready state and for every WaitFor
    /// loop, so a stuck mailbox fails a test instead of hanging it.
    /// </summary>
    private const int WaitMs = 60000;

    /// <summary>
    /// Started on first use of Value and shared by every Modbus test, images included, so a test
    /// writes the bytes it later compares instead of assuming zeros.
    /// </summary>
    private static readonly Lazy<ModbusServer> s_ModbusServer = new Lazy<ModbusServer>(() =>
    {
        var server = new ModbusServer(new ControllerNode());
        server.Start(IPAddress.Parse(ModbusAddress), 502);
        return server;
    });

    /// <summary>
    /// The same settings serve both libraries. Asserting OpenConnection here makes a test fail at
    /// the point where the link could not be made.
    /// </summary>
    private static CommunicationService Open(ConnectionSettings.ConnectLibrary library, string address)
    {
        var service = new CommunicationService(new ConnectionSettings
        {
            ConnectionType = ConnectionSettings.ConnectType.Ethernet,
            ConnectionLibrary = library,
            Address = address,
            ProcessDataImageSize = 24,
            MailboxInputMuxChannels = 4,
            MailboxInputStartOffset = 1,
            MailboxOutputMuxChannels = 4,
            MailboxOutputStartOffset = 1,
            MailboxSize = 23,
            WaitAfterZeroInMs = 10
        });
        Assert.True(service.OpenConnection());
        return service;
    }

    private static CommunicationService OpenModbus()
    {
        // Passing Value forces the Lazy to start the server before the service dials it.
        GC.KeepAlive(s_ModbusServer.Value);
        return Open(ConnectionSettings.ConnectLibrary.Modbus, ModbusAddress);
    }

    /// <summary>
    /// ReadOutputBytes fills the buffer from the output image at a byte offset; the assert makes a
    /// failed read fail the test rather than return zeros.
    /// </summary>
    private static byte[] ReadOutput(CommunicationService service, uint offset, int count)
    {
        var bytes = new byte[count];
        Assert.True(service.ReadOutputBytes(offset, ref bytes));
        return bytes;
    }

    // Bytes 24-27 of the output image are the analog module's; 22-23 and 28-29 are the neighbours
    // of the DALI modules around it.
    [Theory]
    [InlineData(24, 4)]
    [InlineData(25, 2)]
    [InlineData(24, 3)]
    [InlineData(25, 3)]
    [InlineData(24, 1)]
    [InlineData(25, 1)]
    public void Modbus_WriteOutputBytes_ReadBackWithoutChangingNeighbours(uint offset, int length)
    {
        CommunicationService service = OpenModbus();
        service.Settings.ProcessDataOutputByteOffset = 24;
        // Gives bytes 24-27 known values first, since the shared server keeps what earlier tests
        // wrote.
        Assert.True(service.WriteOutputBytes(new byte[] { 0xA0, 0xA1, 0xA2, 0xA3 }, false));
        byte[] expected = ReadOutput(service, 22, 8);

        // Modbus registers hold 16 bits, so odd offsets and lengths make the service write single
        // bytes of a word while keeping the other byte of that word.
        byte[] data = Enumerable.Range(0x10, length).Select(b => (byte)b).ToArray();
        service.Settings.ProcessDataOutputByteOffset = offset;
        Assert.True(service.WriteOutputBytes(data, false));

        // Worked case: offset 25, length 2 puts 0x10 and 0x11 at indexes 3 and 4 of the baseline
        // read from byte 22; every other byte from 22 to 29 must stay as it was.
        data.CopyTo(expected, (int)offset - 22);
        Assert.Equal(expected, ReadOutput(service, 22, 8));
        Assert.Equal(data, ReadOutput(service, offset, length));
        service.CloseConnection();
    }

    [Fact]
    public void Modbus_ReadInputBytes_ReadsTheInputImage()
    {
        CommunicationService service = OpenModbus();
        // The input bytes are set in the server's own node, under a lock on the array.
        byte[] image = s_ModbusServer.Value.Node.InputImage;
        lock (image)
        {
            image[48] = 0x5A;
            image[49] = 0xC3;
        }
        service.Settings.ProcessDataInputByteOffset = 48;
        var bytes = new byte[2];
        // The buffer's length, 2, sets how many bytes are read from offset 48, and the bytes must
        // come back in image order.
        Assert.True(service.ReadInputBytes(ref bytes, false));
        Assert.Equal(new byte[] { 0x5A, 0xC3 }, bytes);
        service.CloseConnection();
    }

    [Fact]
    public void Modbus_CloseConnection_WritesZerosAndDisconnects()
    {
        CommunicationService service = OpenModbus();
        service.Settings.ProcessDataOutputByteOffset = 24;
        Assert.True(service.WriteOutputBytes(new byte[] { 1, 2, 3, 4 }, false));

        // The check covers 24 bytes from output offset 24, the ProcessDataImageSize of 24 set in
        // Open; all of them must be zero after CloseConnection.
        Assert.True(service.CloseConnection());

        Assert.False(service.IsOpen);
        byte[] image = s_ModbusServer.Value.Node.OutputImage;
        lock (image)
        {
            Assert.All(image.Skip(24).Take(24), b => Assert.Equal(0, b));
        }
    }

    [Fact]
    public void Modbus_RefusedConnection_OpenConnectionReturnsFalse()
    {
        // Only the library and the address are set. Dialing port 502 on an address where nothing
        // listens must make OpenConnection return false.
        var service = new CommunicationService(new ConnectionSettings { ConnectionLibrary = ConnectionSettings.ConnectLibrary.Modbus, Address = RefusedAddress });
        Assert.False(service.OpenConnection());
    }

    [Fact]
    public void Wbc_NodeScan_FindsTheCouplerAndTheDaliModules()
    {
        CommunicationService service = Open(ConnectionSettings.ConnectLibrary.WbcCom, WbcAddress);

        string couplerDescription;
        // Six ids: the coupler's 0, then the four modules in node order, then 0 for the closing
        // entry that ends the node scan.
        Assert.Equal(new uint[] { 0, 647, 550, 647, 400, 0 }, service.ScanForNodeSubBusId(out couplerDescription));
        Assert.Equal(ControllerNode.Get(WbcAddress).Coupler.Description, couplerDescription);

        // Only the two 647 modules are listed, at absolute positions 1 and 3. The first has
        // offsets 0 in and 0 out; the second has 24 in and 28 out.
        var modules = service.GetModuleInformation(647);
        Assert.Equal(new ushort[] { 1, 3 }, modules.Select(m => m.AbsoluteModulePosition));
        Assert.Equal(new uint[] { 0, 24 }, modules.Select(m => m.ProcessDataInputByteOffset));
        Assert.Equal(new uint[] { 0, 28 }, modules.Select(m => m.ProcessDataOutputByteOffset));

        uint position, offsetIn, offsetOut;
        // Relative positions count the modules of one subbus id from 1, so 2 means the second 647
        // module, at absolute position 3. With only two such modules, 3 gives InvalidPosition.
        Assert.Equal(ScanResult.NoError, service.GetModulInfoByRelativePosition(647, 2, out position, out offsetIn, out offsetOut));
        Assert.Equal(new uint[] { 3, 24, 28 }, new[] { position, offsetIn, offsetOut });
        Assert.Equal(ScanResult.InvalidPosition, service.GetModulInfoByRelativePosition(647, 3, out position, out offsetIn, out offsetOut));

        // Connected to the coupler, then (reopened by ResetConnectionSettings) to the analog module.
        Assert.Equal(ScanResult.OtherModuleAtPosition, service.GetOffsetSettingsByRelativePosition(647, out offsetIn, out offsetOut));
        // Absolute position 2 is the 550 module in the scan order, so the result is still
        // OtherModuleAtPosition.
        service.ResetConnectionSettings(2, 0, 0);
        Assert.Equal(ScanResult.OtherModuleAtPosition, service.GetOffsetSettingsByRelativePosition(647, out offsetIn, out offsetOut));
        service.CloseConnection();
        // Only a connection reopened at position 3, a 647 module, gives that module's own offsets.
        service.Settings.ModulePosition = 3;
        Assert.True(service.OpenConnection());
        Assert.Equal(ScanResult.NoError, service.GetOffsetSettingsByRelativePosition(647, out offsetIn, out offsetOut));
        Assert.Equal(new uint[] { 24, 28 }, new[] { offsetIn, offsetOut });
        service.CloseConnection();
    }

    [Fact]
    public void Wbc_TerminalControlMode_ForcesOffsetsToZero_ControlModeIsTheFallback()
    {
        CommunicationService service = Open(ConnectionSettings.ConnectLibrary.WbcCom, WbcAddress);
        Assert.True(service.IsTcmSupported());
        // In terminal control mode, process data is addressed from the controlled module's first
        // byte, so the offsets given to ResetConnectionSettings are replaced by 0.
        Assert.True(service.EnableControlMode(0, true));
        service.ResetConnectionSettings(3, 24, 28);
        Assert.Equal(new uint[] { 0, 0 }, new[] { service.Settings.ProcessDataInputByteOffset, service.Settings.ProcessDataOutputByteOffset });

        // The coupler has no terminal control mode: plain control mode is enabled instead.
        Assert.True(service.EnableControlMode(0));
        Assert.True(service.WbcCommunication.IsControlMode());
        // The WBC layer here refuses terminal control mode while control mode is on. A true result
        // together with IsControlMode false therefore shows that the service leaves control mode
        // before it takes module 3.
        Assert.True(service.EnableControlMode(3));
        Assert.False(service.WbcCommunication.IsControlMode());
        service.CloseConnection();
    }

    [Fact]
    public void Wbc_WriteRegister_ThenReadRegister_GivesBackTheValues()
    {
        CommunicationService service = Open(ConnectionSettings.ConnectLibrary.WbcCom, WbcAddress);
        // Registers belong to the module position the connection is on; two values written from
        // register 5 occupy registers 5 and 6.
        Assert.True(service.WriteRegister(0, 5, new ushort[] { 0x1234, 0x5678 }));
        Assert.Equal(new ushort[] { 0x1234, 0x5678 }, service.ReadRegister(0, 5, 2));
        Assert.Equal(new ushort[] { 0 }, service.ReadRegister(0, 31, 1));
        // the module has 64 registers: a write past them is refused
        Assert.False(service.WriteRegister(0, 63, new ushort[] { 1, 2 }));
        service.CloseConnection();
    }

    /// <summary>
    /// Connects as a caller does: terminal control mode, the n-th 647 module, mailbox started and
    /// waited for until Ready.
    /// </summary>
    private static CommunicationService StartSyncedMailbox(int moduleIndex)
    {
        CommunicationService service = Open(ConnectionSettings.ConnectLibrary.WbcCom, WbcAddress);
        // Terminal control mode comes before the scan and the reset, as a caller does it, so the
        // offsets the reset sets come out as 0.
        Assert.True(service.EnableControlMode(0, true));
        ModuleInformation module = service.GetModuleInformation(647)[moduleIndex];
        service.ResetConnectionSettings(module.AbsoluteModulePosition, module.ProcessDataInputByteOffset, module.ProcessDataOutputByteOffset);
        Assert.True(service.IsOpen);

        // The handler is attached before StartMailBox, so a Ready state reached at once is not
        // missed.
        var ready = new ManualResetEventSlim();
        service.OnMailBoxSynchronize += (sender, sync) =>
        {
            if (sync.State == MbxSync.MbxState.Ready)
                ready.Set();
        };
        Assert.True(service.StartMailBox());
        // The mailbox thread keeps a process alive, so it is stopped before a failing assert.
        bool synced = ready.Wait(WaitMs);
        if (!synced)
            service.CloseConnection();
        Assert.True(synced);
        return service;
    }

    [Fact]
    public void Mailbox_StartMailBox_SyncsWithTheModule_StopMailBoxStopsIt()
    {
        // Index 1 picks the second 647 module, at absolute position 3.
        CommunicationService service = StartSyncedMailbox(1);
        try
        {
            Assert.True(service.MbxIsConnected);

            service.StopMailBox();

            // After StopMailBox, a DALI request does not wait on a mailbox; it returns null at
            // once.
            Assert.Null(service.Mailbox);
            Assert.False(service.MbxIsConnected);
            Assert.Null(service.ModuleCommunicationService.GetSerialNumber(KindOfControl.ControlGear, 5, false));
        }
        finally
        {
            service.CloseConnection();
        }
    }

    private static void WaitFor(Func<bool> condition)
    {
        // The condition is checked first, so one that already holds returns without a sleep.
        // Otherwise it is polled every 10 ms until WaitMs have passed and the assert fails.
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.ElapsedMilliseconds < WaitMs);
            Thread.Sleep(10);
        }
    }

    // A request may miss the service's own one-second reply wait on a loaded machine; it is sent
    // again until a reply comes back.
    private static QueryResult UntilReplied(Func<QueryResult> request)
    {
        // A null result means no reply came within the service's wait. The closure keeps the first
        // non-null result so it can be returned.
        QueryResult result = null;
        WaitFor(() => (result = request()) != null);
        return result;
    }

    private static bool Logged(DaliModule module, int since, ProtocolId pid, params byte[] bytes)
    {
        // Only requests received after index since are searched. The bytes start with the
        // request's sequence id, which is why callers pass SequenceId first.
        return module.ReceivedRequests.Skip(since).Any(m => m.ProtokollID == (uint)pid && m.ToArray().SequenceEqual(bytes));
    }

    [Fact]
    public void DaliRequests_OverTheSyncedMailbox_ReturnTheModulesReply()
    {
        // The node's first DALI module is taken to be the one at scan index 0 that
        // StartSyncedMailbox(0) connects to.
        DaliModule module = ControllerNode.Get(WbcAddress).DaliModules[0];
        CommunicationService service = StartSyncedMailbox(0);
        try
        {
            var dali = service.ModuleCommunicationService;
            // The node is shared within the process, so requests logged by earlier tests are
            // skipped by starting the search here.
            int since = module.ReceivedRequests.Length;

            QueryResult serial = UntilReplied(() => dali.GetSerialNumber(KindOfControl.ControlGear, 5, false));
            Assert.Equal(0, serial.ResultCode);
            // The module's reply echoes the macro code, the address 5 and 0.
            Assert.Equal(new byte[] { (byte)MacroCode.GetSerialNumber, 5, 0 }, serial.ResponseData);
            Assert.True(Logged(module, since, ProtocolId.MacroGear, serial.SequenceId, 0, (byte)MacroCode.GetSerialNumber, 5, 0));

            QueryResult group = UntilReplied(() => dali.GroupAssignementStandard(KindOfControl.ControlGear, 5, AddressType.ShortAddressCmd, 2, true, true));
            // 0x0B is the DALI address byte of short address 5: twice the address plus one.
            Assert.Equal(new byte[] { 0x0B, 0x62 }, group.ResponseData);
            Assert.True(Logged(module, since, ProtocolId.CommandGear, group.SequenceId, 0, 0x0B, 0x62));

            // The level goes to DTR0 first, with the sequence id before the scene command's.
            QueryResult scene = UntilReplied(() => dali.SceneAssignement(5, AddressType.ShortAddressCmd, 3, 200, true, true));
            Assert.Equal(new byte[] { 0x0B, 0x43 }, scene.ResponseData);
            // The DTR0 request takes the sequence id just before the scene command, so the service
            // numbers consecutive requests one apart.
            Assert.True(Logged(module, since, ProtocolId.CommandGear, (byte)(scene.SequenceId - 1), 0, (byte)GearSpecialCommand.Dtr0, 200));
            Assert.True(Logged(module, since, ProtocolId.CommandGear, scene.SequenceId, 0, 0x0B, 0x43));

            QueryResult query = dali.QueryCommand(KindOfControl.ControlGear, 5, 0, new byte[] { (byte)GearCommand.QueryActualLevel }, 60);
            Assert.NotNull(query);
            Assert.Equal(new byte[] { 0x0B, (byte)GearCommand.QueryActualLevel }, query.ResponseData);
            Assert.True(Logged(module, since, ProtocolId.QueryCommandGear, query.SequenceId, 0, 0x0B, (byte)GearCommand.QueryActualLevel));

            Assert.True(dali.SendBroadcastOnOff(true));
            // SendBroadcastOnOff's result is given before the module has logged the request, so
            // the test polls for it. The request goes to the broadcast byte 0xFF with the next
            // sequence id after the scene command.
            WaitFor(() => Logged(module, since, ProtocolId.CommandGear, (byte)(scene.SequenceId + 1), 0, 0xFF, (byte)GearCommand.RecallMaxLevel));

            // three device-config steps, each answered
            WaitFor(() => dali.StoreParameterByChannel(1, 5, 2, 0x10, 7));
            Assert.True(dali.StopOsramIdentification(5, AddressType.ShortAddressCmd));
        }
        finally
        {
            service.CloseConnection();
        }
    }

    [Fact]
    public void DaliRequests_WithoutMailbox_ReturnNullOrFalse()
    {
        // The service is never opened and has no mailbox, so each request returns null or false
        // without waiting.
        var dali = new CommunicationService(new ConnectionSettings()).ModuleCommunicationService;
        Assert.Null(dali.GetSerialNumber(KindOfControl.ControlGear, 5, false));
        Assert.Null(dali.GroupAssignementStandard(KindOfControl.ControlGear, 5, AddressType.ShortAddressCmd, 2, true, true));
        Assert.Null(dali.QueryCommand(KindOfControl.ControlGear, 5, 0, new byte[] { 0xA0 }, 0));
        Assert.False(dali.SendBroadcastOnOff(true));
    }
}
