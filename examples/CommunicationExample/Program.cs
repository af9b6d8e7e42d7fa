// Connects to a controller, finds its first 753-647 DALI module, starts the module's mailbox,
// sends a few DALI requests, prints the replies and closes the connection.
//   CommunicationExample wbc ADDRESS
//   CommunicationExample modbus ADDRESS INPUT_BYTE_OFFSET OUTPUT_BYTE_OFFSET
namespace CommunicationExample
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using Oblerio.DaliConfigurator.Communication;
    using Oblerio.DaliConfigurator.Communication.Enumerations;
    using Oblerio.DaliConfigurator.Communication.Mailbox;
    using Oblerio.DaliConfigurator.Communication.Settings;

    internal static class Program
    {
        private static int Main(string[] args)
        {
            // "modbus" needs exactly four arguments. Any other form must be exactly "wbc ADDRESS",
            // otherwise usage is printed.
            bool modbus = args.Length == 4 && args[0] == "modbus";
            if (!modbus && (args.Length != 2 || args[0] != "wbc"))
            {
                Console.WriteLine("Usage: CommunicationExample wbc ADDRESS | modbus ADDRESS INPUT_BYTE_OFFSET OUTPUT_BYTE_OFFSET");
                // Exit codes are 2 for bad arguments, 1 when the controller, module or mailbox is
                // not reached, and 0 on success.
                return 2;
            }

            // The address is the second argument in both forms. The library choice is the only
            // setting that depends on the command line.
            var service = new CommunicationService(new ConnectionSettings
            {
                ConnectionType = ConnectionSettings.ConnectType.Ethernet,
                ConnectionLibrary = modbus ? ConnectionSettings.ConnectLibrary.Modbus : ConnectionSettings.ConnectLibrary.WbcCom,
                Address = args[1],
                CommunicationTimeout = 15,
                RestartTimeout = 10,
                ProcessDataImageSize = 24,
                MailboxInputMuxChannels = 4,
                MailboxInputStartOffset = 1,
                MailboxOutputMuxChannels = 4,
                MailboxOutputStartOffset = 1,
                MailboxSize = 23,
                WaitAfterZeroInMs = 100
            });
            if (!service.OpenConnection())
            {
                Console.WriteLine("No controller at {0}.", args[1]);
                return 1;
            }

            if (modbus)
            {
                // Modbus has no node scan: the module's byte offsets come from the command line.
                service.ResetConnectionSettings(0, uint.Parse(args[2]), uint.Parse(args[3]));
            }
            else
            {
                // The node scan and module search run only for WbcCom, because only here is the
                // module found on the bus.
                service.EnableControlMode(0, true);
                List<ModuleInformation> modules = service.GetModuleInformation(647);
                // Both null and an empty list mean no module was found, and the already open
                // connection is closed before leaving.
                if (modules == null || modules.Count == 0)
                {
                    Console.WriteLine("No 753-647 module found.");
                    service.CloseConnection();
                    return 1;
                }
                // When several modules match, only the first one found is used.
                ModuleInformation module = modules[0];
                Console.WriteLine("753-647 module at position {0}", module.AbsoluteModulePosition);
                // The module's position and its process-data byte offsets tell the service where
                // the mailbox sits. The Modbus branch passes position 0 with offsets from the
                // command line instead.
                service.ResetConnectionSettings(module.AbsoluteModulePosition, module.ProcessDataInputByteOffset, module.ProcessDataOutputByteOffset);
            }

            var ready = new ManualResetEvent(false);
            // The handler is attached before StartMailBox, so a Ready state reported early is not
            // missed. The event lets Main block until it arrives.
            service.OnMailBoxSynchronize += (sender, sync) =>
            {
                Console.WriteLine("Mailbox: {0}", sync.State);
                if (sync.State == MbxSync.MbxState.Ready)
                    ready.Set();
            };
            // If StartMailBox fails, the wait is skipped. Otherwise Main waits up to 30000 ms for
            // Ready.
            if (!service.StartMailBox() || !ready.WaitOne(30000))
            {
                Console.WriteLine("The module's mailbox did not get ready.");
                service.CloseConnection();
                return 1;
            }

            var dali = service.ModuleCommunicationService;
            Print("Serial number of 5", dali.GetSerialNumber(KindOfControl.ControlGear, 5, false));
            // The requests after this one address device 6, so their replies depend on this
            // replacement having taken effect.
            Print("Replace short address 5 by 6", dali.ReplaceShortAddress(KindOfControl.ControlGear, 5, 6, 0, 0, 0));
            Print("Add 6 to group 2", dali.GroupAssignementStandard(KindOfControl.ControlGear, 6, AddressType.ShortAddressCmd, 2, true, true));
            Print("Actual level of 6", dali.QueryCommand(KindOfControl.ControlGear, 6, 0, new byte[] { (byte)GearCommand.QueryActualLevel }, 2));
            Console.WriteLine("Broadcast on sent: {0}", dali.SendBroadcastOnOff(true));

            // The connection is closed on every path once it is open.
            service.CloseConnection();
            return 0;
        }

        private static void Print(string request, QueryResult result)
        {
            // A null result means no reply. Reply data is printed in BitConverter form, such as
            // "0A-FF", or as "-" when there is none.
            if (result == null)
                Console.WriteLine("{0}: no reply", request);
            else
                Console.WriteLine("{0}: result code {1}, data {2}", request, result.ResultCode, result.ResponseData == null ? "-" : BitConverter.ToString(result.ResponseData));
        }
    }
}
