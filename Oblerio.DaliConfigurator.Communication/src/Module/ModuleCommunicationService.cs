/*
 * Turns DALI configuration and control requests into byte payloads for a module mailbox, and often
 * waits for the module's reply. The usual path checks that CommunicationService.Mailbox exists and
 * is active, takes the next sequence id for the chosen ProtocolId, enqueues a payload that starts
 * with that id, and sends it. It may then poll the static ReceivedMessages list for an entry with
 * a matching protocol and sequence id until a timeout. Compound operations send their steps in a
 * fixed order, such as DTR writes before the command that uses them. Sequence counters belong to
 * each instance, while the reply list and the IsAwaitingResponse flag are shared statically.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Oblerio.DaliConfigurator.Communication.Enumerations;
using Oblerio.DaliConfigurator.Communication.Extensions;
using Oblerio.DaliConfigurator.Communication.Mailbox;
namespace Oblerio.DaliConfigurator.Communication.Module
{
    public class ModuleCommunicationService :IModuleCommunicationService
    {
        #region private Fields

        /// <summary>
        /// Holds the sequence id of the most recent StartRandomAddressing or
        /// StartPhysicalSelectionAddressing call. The matching Stop methods reuse it instead of
        /// taking a new id, so the stop message and its awaited reply carry the start's id. It is 0
        /// until a start has run, and a Stop of either kind uses the id of whichever start ran
        /// last.
        /// </summary>
        private byte _lastAddressingSid;
        /// <summary>
        /// Guards only reads and writes of the _receivedMessages reference. Because it is static,
        /// this one lock serves every instance.
        /// </summary>
        private static readonly object _receivedMessagesLocker = new object();
        /// <summary>
        /// Static reply list shared by all instances. This class never adds entries; it only
        /// searches and clears the list it exposes through ReceivedMessages. Each constructor call
        /// replaces the list with a new empty one, which affects all instances at once.
        /// </summary>
        private static IList<QueryResult> _receivedMessages;
        private static readonly object _isAwaitingResponseLocker = new object();
        /// <summary>
        /// Static flag shared by all instances. It is true while a sending method has sent a
        /// request and is polling for the reply, and it is exposed read-only through
        /// IsAwaitingResponse.
        /// </summary>
        private static bool _isAwaitingResponse;
        /// <summary>
        /// Default reply timeout in milliseconds, compared against Environment.TickCount deltas by
        /// both await helpers. Memory bank reads and writes add 100 ms per byte on top of it.
        /// </summary>
        private const int InternalTimeout = 1000;
        private const int InternalMacroTimeout = 1000;
        #endregion

        /// <summary>
        /// initialisiert _sequenceIdCounter
        /// </summary>
        private Dictionary<ProtocolId, byte> _sequenceIdCounter;
        /// <summary>
        /// Gives every ProtocolId enum value a counter starting at 0, so the first id handed out
        /// for each protocol is 1. The constructor calls it; without it InkrementSequenceId returns
        /// 0 on every call. If two enum members shared one value, Add would throw ArgumentException
        /// for the second.
        /// </summary>
        private void InitializeSequenceIdCounter()
        {
            _sequenceIdCounter = new Dictionary<ProtocolId, byte>();
            foreach (ProtocolId pid in Enum.GetValues(typeof(ProtocolId)))
            {
                _sequenceIdCounter.Add(pid, 0);
            }
        }

        /// <summary>
        /// inkrementiert den SequenceIdCounter für den aktuellen Befehl (pid) 
        /// und gibt den neuen Wert zurück
        /// </summary>
        /// <param name="pid"></param>
        /// <returns></returns>
        private byte InkrementSequenceId(ProtocolId pid)
        {
            // Returns 0 instead of throwing when the table was never built or pid is a value
            // outside the enum, so such messages all carry sequence id 0.
            if (null == _sequenceIdCounter) return 0;
            byte sid;
            if (!_sequenceIdCounter.TryGetValue(pid, out sid))
            {
                return 0;
            }
            // Ids cycle through 0..127: a stored 127 becomes 128 and is wrapped to 0. The sequence
            // after initialisation is therefore 1, 2, ..., 127, 0, 1, and the byte never reaches
            // its own overflow at 255.
            sid++;
            if (sid > 127) sid = 0;
            // Each protocol id has its own counter, so a MacroGear request and a CommandGear
            // request can carry the same number. Replies are told apart because the await helpers
            // match on both protocol id and sequence id.
            _sequenceIdCounter[pid] = sid;
            return _sequenceIdCounter[pid];
        }


        

      


        #region IModuleCommunicationService Members

        /// <summary>
        /// Sends two messages and waits for neither. The first is a macro PerformSequence block
        /// with fixed bytes; the second is the control command {0xC0, 0x0C} for the given address,
        /// sent through SendDeviceCommand. The bool is true only when both sends succeed.
        /// </summary>
        public bool StartOsramIdentification(byte address, AddressType adrt)
        {
            // This guard opens most senders in this class. When it fails here, nothing is sent and
            // no sequence id is consumed.
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {

                ProtocolId pid = DaliCommandExtension.GetMacroProtocolIdByKindOfControl(KindOfControl.ControlOsram);
                byte sid = InkrementSequenceId(pid);

                // (OSRAM) Search with selection
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                // Macro payloads here share one layout: sequence id, a second byte (0x00 unless a
                // device type is given), the macro code, then macro-specific bytes. This block
                // differs from the one in StopOsramIdentification only in its sixth byte, which is
                // 0x01 here and 0x00 there.
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    (byte)MacroCode.PerformSequence,
                                    0xA3,
                                    0xFF,
                                    0x01,
                                    0xFF,
                                    0xC3,
                                    0x01,
                                    0x00
                                });
                bool result = CommunicationService.Mailbox.SendData(message);

                // &= evaluates SendDeviceCommand even when the first send failed, so the device
                // command always goes out once the guard passed; only the returned value combines
                // both outcomes.
                result &= SendDeviceCommand(KindOfControl.ControlOsram, address, adrt, new byte[] { 0xC0, 0x0C });
                return result;
            }
            return false;
        }

        /// <summary>
        /// Runs in the reverse order of the start. It first sends the terminate control command,
        /// then the macro block with 0x00 in the sixth byte. Both sends happen even if the first
        /// fails, and the result is true only if both succeeded.
        /// </summary>
        public bool StopOsramIdentification(byte address, AddressType adrt)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                bool result = SendOsramTerminateCommand();

                ProtocolId pid = DaliCommandExtension.GetMacroProtocolIdByKindOfControl(KindOfControl.ControlOsram);
                byte sid = InkrementSequenceId(pid);

                // (OSRAM) Search with selection
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    (byte)MacroCode.PerformSequence,
                                    0xA3,
                                    0xFF,
                                    0x00,
                                    0xFF,
                                    0xC3,
                                    0x01,
                                    0x00
                                });
                result &= CommunicationService.Mailbox.SendData(message);
                return result;
            }
            return false;
        }

        /// <summary>
        /// Sends a fixed five-byte control command on the Osram control-command protocol and does
        /// not wait for a reply. StopOsramIdentification uses it as its first step.
        /// </summary>
        public bool SendOsramTerminateCommand()
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                ProtocolId pid = DaliCommandExtension.GetControlCommandProtocolIdByKindOfControl(KindOfControl.ControlOsram);
                byte sid = InkrementSequenceId(pid);

                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    0xA1,
                                    0xFF,
                                    0x00
                                });
                return CommunicationService.Mailbox.SendData(message);
            }
            return false;
        }

        /// <summary>
        /// Starts the module's random addressing macro for the given kind of control. It waits up
        /// to InternalTimeout for a reply whose first data byte echoes AddressingByRandom. The
        /// sequence id is stored in _lastAddressingSid so that StopRandomAddressing can refer to
        /// the same run.
        /// </summary>
        public QueryResult StartRandomAddressing(KindOfControl kod, bool factorySettings, bool onlyNewDevices, bool localizeDevice, byte eDClass)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                ProtocolId pid = DaliCommandExtension.GetMacroProtocolIdByKindOfControl(kod);
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                byte sid = InkrementSequenceId(pid);
                _lastAddressingSid = sid;
                // Two flags are inverted on the wire: factorySettings and onlyNewDevices send 0
                // when true and 1 when false, while localizeDevice sends 1 when true. For example,
                // true, false, true gives the bytes 0, 1, 1, followed by 0x00 and eDClass.
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    (byte)MacroCode.AddressingByRandom,
                                    (byte)(factorySettings ? 0 : 1),
                                    (byte)(onlyNewDevices ? 0 : 1),
                                    (byte)(localizeDevice ? 1 : 0),
                                    0x00,
                                    eDClass
                                });
                // Raised before sending, so the flag is already set if a reply arrives before the
                // wait starts. AwaitMacroResponse also clears it itself when it finds a match.
                IsAwaitingResponse = true;
                // A null returned here means the message was not sent. A null from the wait below
                // means no matching reply arrived in time.
                if (!CommunicationService.Mailbox.SendData(message)) return null;
                QueryResult result = AwaitMacroResponse(pid, sid, MacroCode.AddressingByRandom, InternalTimeout);
                IsAwaitingResponse = false;
                return result;
            }
            return null;
        }

        /// <summary>
        /// Reuses _lastAddressingSid instead of taking a new id, and sends the AddressingByRandom
        /// macro with the stop bytes 0, 0, 0, 1, 0. Its 5000 ms wait is longer than the start's
        /// InternalTimeout.
        /// </summary>
        public QueryResult StopRandomAddressing(KindOfControl kod)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                ProtocolId pid = DaliCommandExtension.GetMacroProtocolIdByKindOfControl(kod);
                byte sid = _lastAddressingSid;
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    (byte)MacroCode.AddressingByRandom,
                                    0x00,
                                    0x00,
                                    0x00,
                                    0x01,
                                    0x00
                                });
                IsAwaitingResponse = true;
                if (!CommunicationService.Mailbox.SendData(message)) return null;
                QueryResult result = AwaitMacroResponse(pid, sid, MacroCode.AddressingByRandom, 5000);
                IsAwaitingResponse = false;
                return result;
            }
            return null;
        }

        /// <summary>
        /// Follows the same flow and flag encoding as StartRandomAddressing, but with the
        /// AddressingByPhysicalSelection macro code. It also stores its id in _lastAddressingSid,
        /// which StopPhysicalSelectionAddressing reads back.
        /// </summary>
        public QueryResult StartPhysicalSelectionAddressing(KindOfControl kod, bool factorySettings, bool onlyNewDevices,
                                                            bool localizeDevice, byte eDClass)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                ProtocolId pid = DaliCommandExtension.GetMacroProtocolIdByKindOfControl(kod);
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                byte sid = InkrementSequenceId(pid);
                _lastAddressingSid = sid;
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    (byte)MacroCode.AddressingByPhysicalSelection,
                                    (byte)(factorySettings ? 0 : 1),
                                    (byte)(onlyNewDevices ? 0 : 1),
                                    (byte)(localizeDevice ? 1 : 0),
                                    0x00,
                                    eDClass
                                });
                IsAwaitingResponse = true;
                if (!CommunicationService.Mailbox.SendData(message)) return null;
                QueryResult result = AwaitMacroResponse(pid, sid, MacroCode.AddressingByPhysicalSelection, InternalTimeout);
                IsAwaitingResponse = false;
                return result;
            }
            return null;
        }

        /// <summary>
        /// Stops physical selection using the start's saved id and waits 5000 ms for the echo. Its
        /// payload ends after the 0x01 byte, so it is one byte shorter than the random-addressing
        /// stop.
        /// </summary>
        public QueryResult StopPhysicalSelectionAddressing(KindOfControl kod)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                ProtocolId pid = DaliCommandExtension.GetMacroProtocolIdByKindOfControl(kod);
                byte sid = _lastAddressingSid;
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    (byte)MacroCode.AddressingByPhysicalSelection,
                                    0x00,
                                    0x00,
                                    0x00,
                                    0x01
                                });
                IsAwaitingResponse = true;
                if (!CommunicationService.Mailbox.SendData(message)) return null;
                QueryResult result = AwaitMacroResponse(pid, sid, MacroCode.AddressingByPhysicalSelection, 5000);
                IsAwaitingResponse = false;
                return result;
            }
            return null;
        }

        /// <summary>
        /// Sends the ReplaceShortAddress macro with oldAddress and newAddress. Only for kinds other
        /// than ControlGear and ControlDevice are freeAddress and both device classes appended. For
        /// gear and device those three arguments are ignored.
        /// </summary>
        public QueryResult ReplaceShortAddress(KindOfControl kod, byte oldAddress, byte newAddress, byte freeAddress, byte oldDeviceClass, byte newDeviceClass)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                ProtocolId pid = DaliCommandExtension.GetMacroProtocolIdByKindOfControl(kod);
                byte sid = InkrementSequenceId(pid);
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    (byte)MacroCode.ReplaceShortAddress,
                                    oldAddress,
                                    newAddress
                                });
                if (kod != KindOfControl.ControlGear && kod != KindOfControl.ControlDevice)
                {
                    message.Enqueue(new byte[] { freeAddress, oldDeviceClass, newDeviceClass });
                }
                IsAwaitingResponse = true;
                if (!CommunicationService.Mailbox.SendData(message)) return null;
                QueryResult result = AwaitMacroResponse(pid, sid, MacroCode.ReplaceShortAddress, InternalTimeout);
                IsAwaitingResponse = false;
                return result;
            }
            return null;
        }

        /// <summary>
        /// Requests a serial number for one address. fromDataBase goes out as 1 or 0, and the reply
        /// must echo GetSerialNumber in its first data byte.
        /// </summary>
        public QueryResult GetSerialNumber(KindOfControl kod, byte address, bool fromDataBase)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                ProtocolId pid = DaliCommandExtension.GetMacroProtocolIdByKindOfControl(kod);
                byte sid = InkrementSequenceId(pid);
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    (byte)MacroCode.GetSerialNumber,
                                    address,
                                    (byte)(fromDataBase ? 1 : 0)
                                });
                IsAwaitingResponse = true;
                if (!CommunicationService.Mailbox.SendData(message)) return null;
                QueryResult result = AwaitMacroResponse(pid, sid, MacroCode.GetSerialNumber, InternalTimeout);
                IsAwaitingResponse = false;
                return result;
            }
            return null;
        }

        /// <summary>
        /// Fixed to MacroGear regardless of any control kind. Only the group index follows the
        /// macro code, and the reply must echo GetGroupMember.
        /// </summary>
        public QueryResult GetGroupMember(byte groupIndex)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                ProtocolId pid = ProtocolId.MacroGear;
                byte sid = InkrementSequenceId(pid);
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    (byte)MacroCode.GetGroupMember,
                                    groupIndex
                                });
                IsAwaitingResponse = true;
                if (!CommunicationService.Mailbox.SendData(message)) return null;
                QueryResult result = AwaitMacroResponse(pid, sid, MacroCode.GetGroupMember, InternalTimeout);
                IsAwaitingResponse = false;
                return result;
            }
            return null;
        }

        /// <summary>
        /// withResponse is only forwarded to the module as 1 or 0. This method sends and returns
        /// without waiting, so its bool reports only whether the send succeeded.
        /// </summary>
        public bool SynchronizeDatabase(KindOfControl kod, bool withResponse)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                ProtocolId pid = DaliCommandExtension.GetMacroProtocolIdByKindOfControl(kod);
                byte sid = InkrementSequenceId(pid);
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    (byte)MacroCode.SynchonizeDatabase,
                                    (byte)(withResponse ? 1 : 0)
                                });

                return CommunicationService.Mailbox.SendData(message);
            }
            return false;
        }

        /// <summary>
        /// Public entry that passes 0xFF as the count byte to the private overload.
        /// </summary>
        public bool StartBlink(byte address)
        {
            return StartBlink(address, 0xFF);
        }

        /// <summary>
        /// Sends StartBlinking for one address with a count byte on MacroGear, without waiting for
        /// a reply.
        /// </summary>
        private bool StartBlink(byte address, byte count)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)ProtocolId.MacroGear, 0);
                byte sid = InkrementSequenceId(ProtocolId.MacroGear);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    (byte)MacroCode.StartBlinking,
                                    address,
                                    count
                                });
                return CommunicationService.Mailbox.SendData(message);
            }
            return false;
        }

        /// <summary>
        /// Unlike StartBlink, this waits for a reply that echoes StopBlinking. A null result can
        /// therefore mean either a failed send or a timeout.
        /// </summary>
        public QueryResult StopBlink(byte address)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)ProtocolId.MacroGear, 0);
                byte sid = InkrementSequenceId(ProtocolId.MacroGear);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    (byte)MacroCode.StopBlinking,
                                    address
                                });
                IsAwaitingResponse = true;
                if (!CommunicationService.Mailbox.SendData(message)) return null;
                QueryResult result = AwaitMacroResponse(ProtocolId.MacroGear, sid, MacroCode.StopBlinking, InternalTimeout);
                IsAwaitingResponse = false;
                return result;
            }
            return null;
        }

        public bool StartDimming(byte address, bool checkMinMaxValue, bool offAtMinLevel, bool directionUp, DimmCondition condition)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                // Packs the options into one byte by adding flag values: checkMinMaxValue adds
                // 0x10, offAtMinLevel 0x08 and directionUp 0x04, plus the numeric value of
                // condition. For example, true, false, true with a condition value of 1 gives 0x10
                // + 0x04 + 1 = 0x15.
                byte option = (byte)(((checkMinMaxValue) ? 0x10 : 0x00) + ((offAtMinLevel) ? 0x08 : 0x00) +
                    ((directionUp) ? 0x04 : 0x00) + ((byte)condition));

                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)ProtocolId.MacroGear, 0);
                byte sid = InkrementSequenceId(ProtocolId.MacroGear);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    (byte)MacroCode.StartDimming,
                                    address,
                                    option
                                });
                return CommunicationService.Mailbox.SendData(message);
            }
            return false;
        }

        /// <summary>
        /// Sends StopDimming for the address and returns after the send, without waiting for a
        /// reply.
        /// </summary>
        public bool StopDimming(byte address)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)ProtocolId.MacroGear, 0);
                byte sid = InkrementSequenceId(ProtocolId.MacroGear);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    (byte)MacroCode.StopDimming,
                                    address,
                                });
                return CommunicationService.Mailbox.SendData(message);
            }
            return false;
        }

        /// <summary>
        /// Sends the GetStatus macro with no bytes after the macro code, then waits for a reply
        /// that echoes GetStatus.
        /// </summary>
        public QueryResult QueryAddressStatus(KindOfControl kod)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                ProtocolId pid = DaliCommandExtension.GetMacroProtocolIdByKindOfControl(kod);
                byte sid = InkrementSequenceId(pid);
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    (byte)MacroCode.GetStatus
                                });
                IsAwaitingResponse = true;
                if (!CommunicationService.Mailbox.SendData(message)) return null;
                QueryResult result = AwaitMacroResponse(pid, sid, MacroCode.GetStatus, InternalTimeout);
                IsAwaitingResponse = false;
                return result;
            }
            return null;
        }

        /// <summary>
        /// Reads count bytes from one bank of one short address, starting at offset, through the
        /// ReadMemoryBank macro.
        /// </summary>
        public QueryResult ReadMemoryBank(KindOfControl kod, byte shortAddress, byte bankNumber, byte offset, byte count)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                ProtocolId pid = DaliCommandExtension.GetMacroProtocolIdByKindOfControl(kod);
                byte sid = InkrementSequenceId(pid);
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    (byte)MacroCode.ReadMemoryBank,
                                    shortAddress,
                                    bankNumber,
                                    offset,
                                    count
                                });
                IsAwaitingResponse = true;
                if (!CommunicationService.Mailbox.SendData(message)) return null;
                // The wait grows with the requested length: InternalTimeout plus 100 ms per byte.
                // For example, count 16 waits 1000 + 1600 = 2600 ms.
                QueryResult result = AwaitMacroResponse(pid, sid, MacroCode.ReadMemoryBank, InternalTimeout + (count * 100));
                IsAwaitingResponse = false;
                return result;
            }
            return null;
        }

        /// <summary>
        /// Builds the header and the data in a list first, because the payload length depends on
        /// data. It is then enqueued as one array.
        /// </summary>
        public QueryResult WriteMemoryBank(KindOfControl kod, byte shortAddress, byte bankNumber, byte offset, byte[] data)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                ProtocolId pid = DaliCommandExtension.GetMacroProtocolIdByKindOfControl(kod);
                byte sid = InkrementSequenceId(pid);
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                List<byte> enqueueData = new List<byte>();
                // The length byte is data.Length cast to byte, so a 256-byte array is announced as
                // 0 while all 256 bytes are still appended. A null data array throws
                // NullReferenceException here, before anything is sent.
                enqueueData.AddRange(new byte[]
                                {
                                    sid,
                                    0x00,
                                    (byte)MacroCode.WriteMemoryBank,
                                    shortAddress,
                                    bankNumber,
                                    offset,
                                    (byte)data.Length
                                });
                enqueueData.AddRange(data);
                message.Enqueue(enqueueData.ToArray());
                IsAwaitingResponse = true;
                if (!CommunicationService.Mailbox.SendData(message)) return null;
                // The timeout scales like ReadMemoryBank: 1000 ms plus 100 ms per data byte, so 4
                // bytes wait 1400 ms.
                QueryResult result = AwaitMacroResponse(pid, sid, MacroCode.WriteMemoryBank, InternalTimeout + (data.Length * 100));
                IsAwaitingResponse = false;
                return result;
            }
            return null;
        }

        /// <summary>
        /// Sends SaveLine and waits for its echo. The fixed pause that follows runs whether the
        /// reply arrived or timed out, but it is skipped when the send itself failed.
        /// </summary>
        public QueryResult SaveParamsToEeprom(KindOfControl kod)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                ProtocolId pid = DaliCommandExtension.GetMacroProtocolIdByKindOfControl(kod);
                byte sid = InkrementSequenceId(pid);
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    (byte)MacroCode.SaveLine
                                });
                IsAwaitingResponse = true;
                if (!CommunicationService.Mailbox.SendData(message)) return null;
                QueryResult result = AwaitMacroResponse(pid, sid, MacroCode.SaveLine, InternalTimeout);
                IsAwaitingResponse = false;
                // more than 400ms wait
                Thread.Sleep(600);
                return result;
            }
            return null;
        }

        /// <summary>
        /// Sends RestoreLine and returns after the send, without waiting for any reply.
        /// </summary>
        public bool RestoreParamsToRam(KindOfControl kod)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                ProtocolId pid = DaliCommandExtension.GetMacroProtocolIdByKindOfControl(kod);
                byte sid = InkrementSequenceId(pid);
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    (byte)MacroCode.RestoreLine
                                });
                return CommunicationService.Mailbox.SendData(message);
            }
            return false;
        }


        /// <summary>
        /// Sends operatingTime as three bytes, least significant first, and drops bits 24 to 31.
        /// For example, 0x012345 goes out as 0x45, 0x23, 0x01.
        /// </summary>
        public QueryResult SetOperatingTime(byte shortAddress, uint operatingTime)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)ProtocolId.MacroGear, 0);
                byte sid = InkrementSequenceId(ProtocolId.MacroGear);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    (byte)MacroCode.SetOperatingTime,
                                    shortAddress,
                                    (byte)(operatingTime & 0xFF),
                                    (byte)((operatingTime >> 8) & 0xFF),
                                    (byte)((operatingTime >> 16) & 0xFF)
                                });
                IsAwaitingResponse = true;
                if (!CommunicationService.Mailbox.SendData(message)) return null;
                QueryResult result = AwaitMacroResponse(ProtocolId.MacroGear, sid, MacroCode.SetOperatingTime, InternalTimeout);
                IsAwaitingResponse = false;
                return result;
            }
            return null;
        }

        /// <summary>
        /// Queries the operating time of one gear address via MacroGear and waits for
        /// GetOperationTimeGear to be echoed.
        /// </summary>
        public QueryResult GetOperatingTime(byte shortAddress)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)ProtocolId.MacroGear, 0);
                byte sid = InkrementSequenceId(ProtocolId.MacroGear);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    (byte)MacroCode.GetOperationTimeGear,
                                    shortAddress
                                });
                IsAwaitingResponse = true;
                if (!CommunicationService.Mailbox.SendData(message)) return null;
                QueryResult result = AwaitMacroResponse(ProtocolId.MacroGear, sid, MacroCode.GetOperationTimeGear, InternalTimeout);
                IsAwaitingResponse = false;
                return result;
            }
            return null;
        }

        /// <summary>
        /// Erases the stored operating time for the address and returns after the send, without
        /// waiting.
        /// </summary>
        public bool EraseOperatingTime(byte shortAddress)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)ProtocolId.MacroGear, 0);
                byte sid = InkrementSequenceId(ProtocolId.MacroGear);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    (byte)MacroCode.EraseOperationTimeGear,
                                    shortAddress
                                });

                return CommunicationService.Mailbox.SendData(message);
            }
            return false;
        }

        /// <summary>
        /// Sends ClearVirtualGroup for one group number on MacroGear, without waiting.
        /// </summary>
        public bool ClearVirtualGroup(byte group)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)ProtocolId.MacroGear, 0);
                byte sid = InkrementSequenceId(ProtocolId.MacroGear);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    (byte)MacroCode.ClearVirtualGroup,
                                    group
                                });

                return CommunicationService.Mailbox.SendData(message);
            }
            return false;
        }

        /// <summary>
        /// The add flag chooses between the add and remove macro codes. The chosen code is also the
        /// byte the reply must echo when waiting.
        /// </summary>
        public QueryResult VirtualGroupAssignment(byte shortAddress, byte group, bool add, bool waitForResponse)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)ProtocolId.MacroGear, 0);
                byte sid = InkrementSequenceId(ProtocolId.MacroGear);
                byte macroCode = (byte)(add ? MacroCode.AddToVirtualGroupGear : MacroCode.RemoveFromVirtualGroupGear);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    macroCode,
                                    shortAddress,
                                    group
                                });

                IsAwaitingResponse = waitForResponse;
                if (!CommunicationService.Mailbox.SendData(message)) return null;
                // When not waiting, an empty QueryResult signals a successful send. Callers can
                // therefore test for null in either mode: null means not sent, or sent but no
                // matching reply.
                QueryResult result = waitForResponse ? AwaitMacroResponse(ProtocolId.MacroGear, sid, (MacroCode)macroCode, InternalTimeout): new QueryResult();
                IsAwaitingResponse = false;
                return result;
            }
            return null;
        }
        
        /// <summary>
        /// Queries the virtual group membership of one short address and waits for
        /// QueryVirtualGroupGear to be echoed.
        /// </summary>
        public QueryResult QueryVirtualGroup(byte shortAddress)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)ProtocolId.MacroGear, 0);
                byte sid = InkrementSequenceId(ProtocolId.MacroGear);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    (byte)MacroCode.QueryVirtualGroupGear,
                                    shortAddress
                                });

                IsAwaitingResponse = true;
                if (!CommunicationService.Mailbox.SendData(message)) return null;
                QueryResult result = AwaitMacroResponse(ProtocolId.MacroGear, sid, MacroCode.QueryVirtualGroupGear, InternalTimeout);
                IsAwaitingResponse = false;
                return result;
            }
            return null;
        }

        /// <summary>
        /// Broadcast mit spec. Byte an den DT0-Speicher - gedacht für Luminnaire oder Memory-Bank schreiben 
        /// </summary>
        /// <param name="dtrValue"></param>
        /// <param name="eClass"></param>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public bool BroadcastConfig(byte dtrValue, byte eClass, byte cmd)
        {
            // Calls the overload without waiting, which returns an empty QueryResult after a
            // successful send. This is therefore true exactly when the mailbox was active and
            // SendData succeeded.
            return BroadcastConfig(dtrValue, eClass, cmd, false) != null;
        }

        /// <summary>
        /// Broadcast mit spec. Byte an den DT0-Speicher - gedacht für Luminnaire oder Memory-Bank schreiben
        /// </summary>
        /// <param name="dtrValue"></param>
        /// <param name="eClass"></param>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public QueryResult BroadcastConfig(byte dtrValue, byte eClass, byte cmd, bool waitForResponse, byte controlType = 0x40)
        {
            // Sends the BroadcastConfig macro on MacroTridonic. The payload order is dtrValue,
            // controlType, eClass, cmd. BroadcastSilent uses the controlType parameter to send the
            // same configuration once with 0x40 and once with 0x41.
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)ProtocolId.MacroTridonic, 0);
                byte sid = InkrementSequenceId(ProtocolId.MacroTridonic);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    (byte)MacroCode.BroadcastConfig,
                                    dtrValue,
                                    controlType,
                                    eClass,
                                    cmd,
                                });

                IsAwaitingResponse = waitForResponse;
                if (!CommunicationService.Mailbox.SendData(message)) return null;
                QueryResult result = waitForResponse ? AwaitMacroResponse(ProtocolId.MacroTridonic, sid, MacroCode.BroadcastConfig, InternalTimeout) : new QueryResult();
                IsAwaitingResponse = false;
                return result;
            }
            return null;
        }

        /// <summary>
        /// Converts the short address into an address byte and passes it to MacroDeviceConfig as
        /// the second parameter byte. eDaliClass goes first and cmd last, with the dtr1Value slot
        /// fixed at 0x00. waitForResponse decides whether the 300 ms wait runs.
        /// </summary>
        public bool DeviceTridonicConfig(byte dtrValue, byte eDaliClass, byte address, byte cmd, bool waitForResponse)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                byte addressByte = DaliCommandExtension.GetAddressByte(AddressType.ShortAddressCmd, address);
                return MacroDeviceConfig(KindOfControl.ControlTridonic, 0x00, dtrValue, eDaliClass, addressByte, cmd, waitForResponse) != null;
            }
            return false;
        }

        /// <summary>
        /// Uses the same macro as DeviceTridonicConfig with a different parameter order: the
        /// address byte comes first, then extendedDataByte and channelByte. isPlugAndPlayAddress
        /// chooses which address type GetAddressByte encodes.
        /// </summary>
        public bool DeviceOsramConfig(byte dtr1Value, byte dtrValue, bool isPlugAndPlayAddress, byte address, byte extendedDataByte, byte channelByte, bool waitForResponse)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                AddressType addressType = isPlugAndPlayAddress ? AddressType.PlugAndPlayOsram:AddressType.ShortAddressCmd;
                byte addressByte = DaliCommandExtension.GetAddressByte(addressType, address);
                return MacroDeviceConfig(KindOfControl.ControlOsram, dtr1Value, dtrValue, addressByte, extendedDataByte, channelByte, waitForResponse) != null;
            }
            return false;
        }

        /// <summary>
        /// Calls the overload without waiting; true when the message was sent.
        /// </summary>
        private bool MacroDeviceConfig(KindOfControl kod, byte dtr1Value, byte dtrValue, byte param0, byte param1, byte param2)
        {
            return MacroDeviceConfig(kod, dtr1Value, dtrValue, param0, param1, param2, false) != null;
        }

        /// <summary>
        /// Shared builder for the DeviceConfig macro, used by the Tridonic, Osram, silent,
        /// indirect-mode and delete-address paths. The three param bytes are passed through
        /// unchanged, so each caller decides their meaning. When waiting, it allows only 300 ms for
        /// the echo, which is shorter than InternalTimeout.
        /// </summary>
        private QueryResult MacroDeviceConfig(KindOfControl kod, byte dtr1Value, byte dtrValue, byte param0, byte param1, byte param2, bool waitForResponse)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                ProtocolId pid = DaliCommandExtension.GetMacroProtocolIdByKindOfControl(kod);
                byte sid = InkrementSequenceId(pid);
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    (byte)MacroCode.DeviceConfig,
                                    dtr1Value,
                                    dtrValue,
                                    param0,
                                    param1,
                                    param2
                                });

                IsAwaitingResponse = waitForResponse;
                if (!CommunicationService.Mailbox.SendData(message)) return null;
                QueryResult result = waitForResponse ? AwaitMacroResponse(pid, sid, MacroCode.DeviceConfig, 300) : new QueryResult();
                IsAwaitingResponse = false;
                return result;
            }
            return null;
        }

        /// <summary>
        /// Sends an ExtGearConfig macro on the control-gear macro protocol, with deviceType in the
        /// second byte. The DTR values go out in reverse order, dtr2 first and dtr last, followed
        /// by the short-address byte, the command and the DtrMode value.
        /// </summary>
        public QueryResult ExtGearConfiguration(byte deviceType, byte dtr, byte dtr1, byte dtr2, byte address, byte cmd, DtrMode dtrMode, bool waitForResponse)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                ProtocolId pid = DaliCommandExtension.GetMacroProtocolIdByKindOfControl(KindOfControl.ControlGear);
                byte sid = InkrementSequenceId(pid);
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                message.Enqueue(new byte[]
                                {
                                    sid, 
                                    deviceType, 
                                    (byte)MacroCode.ExtGearConfig, 
                                    dtr2, dtr1, 
                                    dtr, 
                                    DaliCommandExtension.GetAddressByte(AddressType.ShortAddressCmd, address), 
                                    cmd, 
                                    (byte)dtrMode
                                });

                IsAwaitingResponse = waitForResponse;
                if (!CommunicationService.Mailbox.SendData(message)) return null;
                QueryResult result = waitForResponse ? AwaitMacroResponse(pid, sid, MacroCode.ExtGearConfig, InternalTimeout) : new QueryResult();
                IsAwaitingResponse = false;
                return result;
            }
            return null;
        }

        /// <summary>
        /// Sets temporary colour values in two waiting ExtGearConfiguration calls for device type
        /// 8. First r, g and b are sent as dtr, dtr1 and dtr2 with SetTemporaryRgbDimlevel, so b
        /// precedes g and r on the wire; then w, a and f are sent the same way with
        /// SetTemporaryWafDimlevel. Only the second call's result decides the return value.
        /// </summary>
        private bool SetTemporaryRgbWafDimLevel(byte adr, byte r, byte g, byte b, byte w, byte a, byte f)
        {
            ExtGearConfiguration(8,
                                 r,
                                 g,
                                 b,
                                 adr,
                                 (byte)GearCommand.SetTemporaryRgbDimlevel,
                                 DtrMode.WithAllDtr,
                                 true);
            return ExtGearConfiguration(8,
                                        w,
                                        a,
                                        f,
                                        adr,
                                        (byte)GearCommand.SetTemporaryWafDimlevel,
                                        DtrMode.WithAllDtr,
                                        true) != null;
        }

        /// <summary>
        /// Two steps in a fixed order: load the temporary colour values, then send dimmValue as
        /// DTR0 followed by the store command cmd, and wait for its reply. The return value
        /// reflects only the store step.
        /// </summary>
        public bool StoreRgbWafDimlevel(byte adr, byte r, byte g, byte b, byte w, byte a, byte f, byte dimmValue, byte cmd)
        {
            SetTemporaryRgbWafDimLevel(adr, r, g, b, w, a, f);
            return SendGearConfigCommand(8, dimmValue, adr, cmd, true) != null;
        }

        /// <summary>
        /// Loads the temporary colour values, then sends ReLightResetInhibit for device type 8 to
        /// the short address. It neither waits nor reports an outcome.
        /// </summary>
        public void RecallByRgbWafValue(byte adr, byte r, byte g, byte b, byte w, byte a, byte f)
        {
            SetTemporaryRgbWafDimLevel(adr, r, g, b, w, a, f);
            SendDaliCommand(adr, AddressType.ShortAddressCmd, 8, GearCommand.ReLightResetInhibit);
        }

        /// <summary>
        /// Splits each 16-bit coordinate into a low byte sent as dtr and a high byte sent as dtr1,
        /// using DtrMode.WithoutDtr2 with dtr2 set to 0. For example, x = 0x1234 sends 0x34 as dtr
        /// and 0x12 as dtr1. Both replies are awaited but not checked, and the method returns true.
        /// </summary>
        private bool SetTemporaryXyCoordinate(byte adr, ushort xCoordinate, ushort yCoordinate)
        {
            byte low = (byte)(xCoordinate &0xFF);
            byte high = (byte)((xCoordinate >> 8)&0xFF);
            ExtGearConfiguration(8,
                                 low,
                                 high,
                                 0,
                                 adr,
                                 (byte)GearCommand.SetTemporaryXCoordinate,
                                 DtrMode.WithoutDtr2,
                                 true);
            // The low and high variables are reused for the y coordinate, after the x command has
            // already been sent.
            low = (byte)(yCoordinate &0xFF);
            high = (byte)((yCoordinate >> 8) &0xFF);
            ExtGearConfiguration(8,
                                 low,
                                 high,
                                 0,
                                 adr,
                                 (byte)GearCommand.SetTemporaryYCoordinate,
                                 DtrMode.WithoutDtr2,
                                 true);

            return true;
        }

        /// <summary>
        /// Uses the same two-step pattern as StoreRgbWafDimlevel, loading the temporary x and y
        /// coordinates first and then storing.
        /// </summary>
        public bool StoreXyCoordinate(byte adr, ushort xCoordinate, ushort yCoordinate, byte dimmValue, byte cmd)
        {
            SetTemporaryXyCoordinate(adr, xCoordinate, yCoordinate);
            return SendGearConfigCommand(8, dimmValue, adr, cmd, true) != null;
        }

        /// <summary>
        /// Loads the temporary x and y coordinates, then sends ReLightResetInhibit for device type
        /// 8, without reporting an outcome.
        /// </summary>
        public void RecallByXyCoordinate(byte adr, ushort xCoordinate, ushort yCoordinate)
        {
            SetTemporaryXyCoordinate(adr, xCoordinate, yCoordinate);
            SendDaliCommand(adr, AddressType.ShortAddressCmd, 8, GearCommand.ReLightResetInhibit);
        }

        /// <summary>
        /// Sends the colour temperature in mired as a low byte in dtr and a high byte in dtr1. For
        /// example, 250 mired is 0x00FA, giving dtr 0xFA and dtr1 0x00. The reply is awaited but
        /// not checked, so the method returns true.
        /// </summary>
        private bool SetTemporaryTcValue(byte adr, ushort mired)
        {
            byte low = (byte)(mired & 0xFF);
            byte high = (byte)((mired >> 8) & 0xFF);
            ExtGearConfiguration(8,
                                 low,
                                 high,
                                 0,
                                 adr,
                                 (byte)GearCommand.SetTemporaryColourTemperatureTc,
                                 DtrMode.WithoutDtr2,
                                 true);

            return true;
        }

        /// <summary>
        /// Loads the temporary colour temperature, then stores it with dimmValue as DTR0 and cmd.
        /// Only the store step decides the result.
        /// </summary>
        public bool StoreTcValue(byte adr, ushort mired, byte dimmValue, byte cmd)
        {
            SetTemporaryTcValue(adr, mired);
            return SendGearConfigCommand(8, dimmValue, adr, cmd, true) != null;
        }

        /// <summary>
        /// Loads the temporary colour temperature, then sends ReLightResetInhibit for device type 8
        /// to the short address.
        /// </summary>
        public void RecallByTcValue(byte adr, ushort mired)
        {
            SetTemporaryTcValue(adr, mired);
            SendDaliCommand(adr, AddressType.ShortAddressCmd, 8, GearCommand.ReLightResetInhibit);
        }

        /// <summary>
        /// Sends three DeviceConfig macros in order to the same device, each waiting for a reply:
        /// channel with command byte 0x50, then addressParameter with 0x51, then value with 0x52.
        /// Each value travels in the DTR slot. The first null result stops the chain and returns
        /// false, so later steps never run after an earlier timeout.
        /// </summary>
        public bool StoreParameterByChannel(byte deviceType, byte addressDevice, byte channel, byte addressParameter, byte value)
        {
            if (MacroDeviceConfig(KindOfControl.ControlTridonic, 0x00, channel, deviceType, DaliCommandExtension.GetAddressByte(AddressType.ShortAddressCmd, addressDevice), 0x50, true) == null)
            {
                return false;
            }
            if (MacroDeviceConfig(KindOfControl.ControlTridonic, 0x00, addressParameter, deviceType, DaliCommandExtension.GetAddressByte(AddressType.ShortAddressCmd, addressDevice), 0x51, true) == null)
            {
                return false;
            }
            return MacroDeviceConfig(KindOfControl.ControlTridonic, 0x00, value, deviceType, DaliCommandExtension.GetAddressByte(AddressType.ShortAddressCmd, addressDevice), 0x52, true) != null;
        }

        /// <summary>
        /// Selects the channel and parameter address with the same first two steps as
        /// StoreParameterByChannel. It then reads back through a Tridonic QueryCommand with
        /// {deviceType, 0x43} and no retries, returning null if either selection step got no reply.
        /// </summary>
        public QueryResult QueryParameterByChannel(byte deviceType, byte addressDevice, byte channel, byte addressParameter)
        {
            if (MacroDeviceConfig(KindOfControl.ControlTridonic, 0x00, channel, deviceType, DaliCommandExtension.GetAddressByte(AddressType.ShortAddressCmd, addressDevice), 0x50, true) == null)
            {
                return null;
            }
            if (MacroDeviceConfig(KindOfControl.ControlTridonic, 0x00, addressParameter, deviceType, DaliCommandExtension.GetAddressByte(AddressType.ShortAddressCmd, addressDevice), 0x51, true) == null)
            {
                return null;
            }
            return QueryCommand(KindOfControl.ControlTridonic, addressDevice, deviceType, new byte[] { deviceType, 0x43 }, 0);
        }

        /// <summary>
        /// Calls the overload without waiting; true when the store message was sent.
        /// </summary>
        public bool SendGearConfigCommand(byte deviceType, byte dtrValue, byte address, byte storeCmd)
        {
            return SendGearConfigCommand(deviceType, dtrValue, address, storeCmd, false) != null;
        }

        /// <summary>
        /// Writes dtrValue to DTR0 first, then sends storeCmd to the short address on the
        /// configuration-command protocol, so the command follows the fresh DTR0 write. The DTR
        /// send's result is not checked. When waiting, the reply is matched on protocol and
        /// sequence id only.
        /// </summary>
        public QueryResult SendGearConfigCommand(byte deviceType, byte dtrValue, byte address, byte storeCmd, bool waitForResponse)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                SendDtrCommandGears(dtrValue);
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)ProtocolId.ConfigurationCommandGear, 0);
                byte sid = InkrementSequenceId(ProtocolId.ConfigurationCommandGear);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    deviceType,
                                    DaliCommandExtension.GetAddressByte(AddressType.ShortAddressCmd, address),
                                    storeCmd
                                });
                IsAwaitingResponse = waitForResponse;
                if (!CommunicationService.Mailbox.SendData(message)) return null;
                QueryResult result = waitForResponse ? AwaitResponse(ProtocolId.ConfigurationCommandGear, sid, InternalTimeout) : new QueryResult();
                IsAwaitingResponse = false;
                return result;
            }
            return null;
        }

        /// <summary>
        /// Reads count module registers starting at startReg through the ReadRegister macro, and
        /// waits for its echo.
        /// </summary>
        public QueryResult ReadRegisterByMbx(byte startReg, byte count)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)ProtocolId.MacroGear, 0);
                byte sid = InkrementSequenceId(ProtocolId.MacroGear);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    (byte)MacroCode.ReadRegister,
                                    startReg,
                                    count
                                });

                IsAwaitingResponse = true;
                if (!CommunicationService.Mailbox.SendData(message)) return null;
                QueryResult result = AwaitMacroResponse(ProtocolId.MacroGear, sid, MacroCode.ReadRegister, InternalTimeout);
               
                
                IsAwaitingResponse = false;
                return result;
            }
            return null;
        }

        public bool WriteRegisterByMbx(byte registerNumber, ushort value)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)ProtocolId.MacroGear, 0);
                byte sid = InkrementSequenceId(ProtocolId.MacroGear);
                // The 16-bit value is sent high byte first, unlike SetOperatingTime. For example,
                // 0x1234 goes out as 0x12 and then 0x34.
                int high = (value & 0xFF00) / 0x100;
                int low = value & 0xFF;
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    (byte)MacroCode.WriteRegister,
                                    registerNumber,
                                    (byte)high,
                                    (byte)low
                                });
                return CommunicationService.Mailbox.SendData(message);
            }
            return false;
        }

        /// <summary>
        /// With an active mailbox, sends a command on CommandGear with 0xFF in the address
        /// position: RecallMaxLevel for on and Off for off.
        /// </summary>
        public bool SendBroadcastOnOff(bool on)
        {
            if(CommunicationService.Mailbox != null && CommunicationService.Mailbox.IsActive)
            {
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)ProtocolId.CommandGear, 0);
                byte sid = InkrementSequenceId(ProtocolId.CommandGear);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    0xFF,
                                    (byte)(on ? GearCommand.RecallMaxLevel : GearCommand.Off)
                                });
                return CommunicationService.Mailbox.SendData(message);
            }
            else
            {
                //alte Variante bis FW 3.30
                byte[] data = new byte[24];
                // Without an active mailbox, writes a 24-byte output image instead. Byte 23 is set
                // to 0x01 for on or 0x02 for off, and all other bytes stay zero.
                data[23] = on ? (byte)0x01 : (byte)0x02;
                return CommunicationService.WriteOutputBytes(data, false);
            }
        }

        /// <summary>
        /// Reads two output bytes at the configured process-data offset, increments the second byte
        /// and writes both back. Byte arithmetic wraps, so 255 becomes 0. It returns the new
        /// counter value, or -1 when there is no Modbus connection or the write fails. The outcome
        /// of the read itself is not checked.
        /// </summary>
        public int IncrementLifeSign()
        {

            if (CommunicationService.ModbusCommunication != null)
            {
                byte[] receivedData = new byte[2];
                CommunicationService.ReadOutputBytes(CommunicationService.Settings.ProcessDataOutputByteOffset, ref receivedData);
                receivedData[1]++;
                if (!CommunicationService.WriteOutputBytes(receivedData, false))
                {
                    return -1;
                }
                return receivedData[1];
            }
            return -1;
        }

        /// <summary>
        /// ControlGear, and any kind not listed in the switch, keep the gear database protocol.
        /// </summary>
        private ProtocolId GetQueryDataBaseProtokollIdByKindOfControl(KindOfControl kod)
        {
            ProtocolId pid = ProtocolId.RequestModuleDataBaseGear;
            switch (kod)
            {
                case KindOfControl.ControlDevice:
                    pid = ProtocolId.RequestModuleDataBaseDevice;
                    break;
                case KindOfControl.ControlOsram:
                    pid = ProtocolId.RequestModuleDataBaseOsram;
                    break;
                case KindOfControl.ControlTridonic:
                    pid = ProtocolId.RequestModuleDataBaseTridonic;
                    break;
            }
            return pid;
        }

        /// <summary>
        /// Asks the module's database for the value named by a GearCommand for one short address,
        /// on the database protocol chosen by kind. The reply is matched on protocol and sequence
        /// id only.
        /// </summary>
        public QueryResult QueryModuleDataBase(KindOfControl kod, byte address, GearCommand cmd)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                ProtocolId pid = GetQueryDataBaseProtokollIdByKindOfControl(kod);
                byte sid = InkrementSequenceId(pid);
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    DaliCommandExtension.GetAddressByte(AddressType.ShortAddressCmd, address),
                                    (byte)cmd
                                });
                IsAwaitingResponse = true;
                if (!CommunicationService.Mailbox.SendData(message)) return null;
                QueryResult result = AwaitResponse(pid, sid, InternalTimeout);
                IsAwaitingResponse = false;
                return result;
            }
            return null;
        }

        /// <summary>
        /// Polls ReceivedMessages until an entry with the same protocol and sequence id appears or
        /// timeToWait milliseconds pass. The do-while checks at least once, even with a timeout of
        /// 0. Thread.Sleep(0) only yields the time slice, so this is a busy wait that keeps a core
        /// occupied.
        /// </summary>
        private QueryResult AwaitResponse(ProtocolId pid, byte sid, int timeToWait = InternalTimeout)
        {
            int currentTickCount = Environment.TickCount;
            do
            {
                // Locks the list object itself rather than _receivedMessagesLocker, so the search
                // and the Clear below do not interleave with other code that locks the same list.
                lock (ReceivedMessages)
                {
                    if (ReceivedMessages.Count > 0)
                    {
                        // FirstOrDefault takes the earliest matching entry if more than one reply
                        // with these ids is present.
                        QueryResult responseResult =
                            ReceivedMessages.FirstOrDefault(r => (r.ProtocolId == pid) && (r.SequenceId == sid));
                        if (responseResult != null)
                        {
                            IsAwaitingResponse = false;
                            // Clears the whole list on a match, which also discards any other
                            // replies that arrived in the meantime.
                            ReceivedMessages.Clear();
                            return responseResult;
                        }
                    }
                }
                Thread.Sleep(0);
            }
            while (currentTickCount + timeToWait > Environment.TickCount);
            // On timeout the list is emptied as well, so replies that arrived without a match
            // during the wait are dropped too.
            lock (ReceivedMessages)
            {
                ReceivedMessages.Clear();
            }
            return null;
        }

        /// <summary>
        /// Macro variant of AwaitResponse: besides protocol and sequence id, the first byte of
        /// ResponseData must equal the macro code. An entry with matching ids but a missing or
        /// different first byte stays in the list, and polling continues. It sleeps 1 ms between
        /// checks instead of yielding.
        /// </summary>
        private QueryResult AwaitMacroResponse(ProtocolId pid, byte sid, MacroCode macroOpCode, int timeToWait = InternalTimeout)
        {
            int currentTickCount = Environment.TickCount;
            do
            {
                lock (ReceivedMessages)
                {
                    if (ReceivedMessages.Count > 0)
                    {
                        QueryResult responseResult =
                            ReceivedMessages.FirstOrDefault(r => (r.ProtocolId == pid) && (r.SequenceId == sid));
                        if ((responseResult != null) &&
                            (responseResult.ResponseData != null) && 
                            (responseResult.ResponseData[0] == (byte)macroOpCode))
                        {
                            IsAwaitingResponse = false;
                            ReceivedMessages.Clear();
                            return responseResult;
                        }
                    }
                }
                Thread.Sleep(1);
            }
            while (currentTickCount + timeToWait > Environment.TickCount);
            lock (ReceivedMessages)
            {
                ReceivedMessages.Clear();
            }
            return null;
        }

        /// <summary>
        /// Only reached for kinds other than ControlGear, because QueryCommand picks
        /// QueryCommandGear itself. Any unlisted kind, including ControlDevice, gets the device
        /// query protocol.
        /// </summary>
        private ProtocolId GetQueryCommandProtokollIdByKindOfControl(KindOfControl kod)
        {
            ProtocolId pid = ProtocolId.QueryCommandDevice;
            switch (kod)
            {
                case KindOfControl.ControlOsram:
                    pid = ProtocolId.QueryCommandOsram;
                    break;
                case KindOfControl.ControlTridonic:
                    pid = ProtocolId.QueryCommandTridonic;
                    break;
            }
            return pid;
        }

        /// <summary>
        /// Sends two messages in sequence. First a fixed command on CommandGear with bytes 0xC1 and
        /// 0, which is not awaited; then a gear query for QueryExtendedVersionNumber at the address
        /// with no retries, whose result is returned as it is.
        /// </summary>
        public QueryResult QueryExtendedVersionForDt0(byte address)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                ProtocolId pid = ProtocolId.CommandGear;
                byte sid = InkrementSequenceId(pid);
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    0xC1,
                                    0
                                });
                if (!CommunicationService.Mailbox.SendData(message)) return null;
                return QueryCommand(KindOfControl.ControlGear, address, 0x00, new byte[] { (byte)GearCommand.QueryExtendedVersionNumber }, 0);
            }
            return null;
        }
        
        /// <summary>
        /// Writes dtrValue to DTR0 and runs QueryCommand with the given retry rules only if that
        /// send succeeded.
        /// </summary>
        public QueryResult DtrQueryCommand(byte dtrValue, KindOfControl kod, byte address, byte deviceType, byte[] cmd, int retries, bool retryAtFrameError)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                if (!SendDtrCommandGears(dtrValue))
                {
                    return null;
                }
                return QueryCommand(kod, address, deviceType, cmd, retries, retryAtFrameError);
            }
            return null;
        }

        /// <summary>
        /// Shortcut that passes retryAtFrameError as true, so result code 4 is retried as well as
        /// code 5.
        /// </summary>
        public QueryResult QueryCommand(KindOfControl kod, byte address, byte deviceType, byte[] cmd, int retries)
        {
            return QueryCommand(kod, address, deviceType, cmd, retries, true);
        }

        /// <summary>
        /// Sends a query and waits for the reply, repeating up to retries more times. Each attempt
        /// takes a fresh sequence id, so a late reply to an earlier attempt does not match the
        /// current one. The last attempt's result is returned, which may be null or a reply that
        /// still carries a retried code.
        /// </summary>
        public QueryResult QueryCommand(KindOfControl kod, byte address, byte deviceType, byte[] cmd, int retries, bool retryAtFrameError)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                ProtocolId pid = ProtocolId.QueryCommandGear;
                if (kod != KindOfControl.ControlGear)
                {
                    pid = GetQueryCommandProtokollIdByKindOfControl(kod);
                }
                QueryResult result = null;
                do
                {
                    byte sid = InkrementSequenceId(pid);
                    MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                    // ControlDevice messages carry 0x00 in the second byte and ignore deviceType.
                    // Every other kind sends deviceType there.
                    if (kod != KindOfControl.ControlDevice)
                    {
                        message.Enqueue(new byte[] { sid, deviceType });
                    }
                    else
                    {
                        message.Enqueue(new byte[] { sid, 0x00 });
                    }

                    // Tridonic commands need at least two bytes and place the address between
                    // them: cmd[0], address byte, cmd[1]. Any bytes after cmd[1] are not sent, and
                    // fewer than two bytes returns null without sending.
                    if (kod == KindOfControl.ControlTridonic)
                    {
                        if (cmd.Length < 2) return null;
                        message.Enqueue(cmd[0]);
                        message.Enqueue(DaliCommandExtension.GetAddressByte(AddressType.ShortAddressCmd, address));
                        message.Enqueue(cmd[1]);
                    }
                    else
                    {
                        // For the other kinds the address byte comes first, followed by every byte
                        // of cmd in order. A null cmd throws NullReferenceException in this loop.
                        message.Enqueue(DaliCommandExtension.GetAddressByte(AddressType.ShortAddressCmd, address));
                        foreach (byte data in cmd)
                        {
                            message.Enqueue(data);
                        }
                    }

                    IsAwaitingResponse = true;
                    // On cancel, CommunicationService.Mailbox may become null.
                    if (CommunicationService.Mailbox == null) return null;
                    // The return value of SendData is not consulted. A failed send shows up as a
                    // timeout in the wait below and is retried like one.
                    CommunicationService.Mailbox.SendData(message);
                    result = AwaitResponse(pid, sid, InternalTimeout);
                    IsAwaitingResponse = false;
                    // A null result from a timeout is always retried. With retryAtFrameError,
                    // codes 4 and 5 are retried and any other code ends the loop; without it, only
                    // code 5 is retried.
                    if (result != null)
                    {
                        if (retryAtFrameError)
                        {
                            if ((result.ResultCode != 4) && (result.ResultCode != 5))
                            {
                                break;
                            }
                        }
                        else
                        {
                            if (result.ResultCode != 5)
                            {
                                break;
                            }
                        }
                    }
                    // The loop continues while retries stays above -1, so retries = 2 allows up to
                    // three sends and retries = 0 exactly one. A negative value still sends once,
                    // because the loop is a do-while.
                    retries--;
                    Thread.Sleep(1);
                }
                while (retries > -1);
                return result;
            }
            return null;
        }
        /// <summary>
        /// Query Configuration ID
        /// </summary>
        /// <param name="address"></param>
        /// <param name="retries"></param>
        /// <param name="retryAtFrameError"></param>
        /// <returns></returns>
        public QueryResult QueryConfigurationId(byte address, int retries, bool retryAtFrameError)
        {
            // Sends a DoubleQuery macro on MacroOsram with the short address and four fixed bytes,
            // using the same retry rules as QueryCommand. The mailbox is checked only here, not
            // before each retry, and the reply is matched on protocol and sequence id but not on
            // the macro code.
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                ProtocolId pid = ProtocolId.MacroOsram;
                QueryResult result = null;
                do
                {
                    byte sid = InkrementSequenceId(pid);
                    MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                    // Only the address byte varies between calls; the four bytes after it are the
                    // same in every request.
                    message.Enqueue(new byte[]
                                    {
                                        sid,
                                        0x00,
                                        (byte)MacroCode.DoubleQuery,
                                        DaliCommandExtension.GetAddressByte(AddressType.ShortAddressCmd, address),
                                        0xC6,
                                        0x01,
                                        0xC0,
                                        0x98
                                    });

                    IsAwaitingResponse = true;
                    CommunicationService.Mailbox.SendData(message);
                    result = AwaitResponse(pid, sid, InternalTimeout);
                    IsAwaitingResponse = false;
                    if (result != null)
                    {
                        if (retryAtFrameError)
                        {
                            if ((result.ResultCode != 4) && (result.ResultCode != 5))
                            {
                                break;
                            }
                        }
                        else
                        {
                            if (result.ResultCode != 5)
                            {
                                break;
                            }
                        }
                    }
                    retries--;
                    Thread.Sleep(1);
                }
                while (retries > -1);
                return result;
            }
            return null;
        }

        /// <summary>
        /// Chooses a status query for each kind and hands it to QueryCommand with retryAtFrameError
        /// true. Unlisted kinds fall back to the gear QueryStatus. For Tridonic, the two bytes go
        /// out as eDaliType, address byte, 0x31.
        /// </summary>
        public QueryResult BusScanQuery(KindOfControl kod, byte address, byte deviceType, byte eDaliType, int retries)
        {
            byte[] cmdbyte = null;
            switch (kod)
            {
                case KindOfControl.ControlGear:
                    cmdbyte = new byte[] { (byte)GearCommand.QueryStatus }; break;
                case KindOfControl.ControlDevice:
                    // 0xFE is the same byte this class passes as instanceType to
                    // ControlDeviceConfig for control devices.
                    cmdbyte = new byte[] { 0xFE, (byte)ControlDeviceCommmand.QueryDeviceStatus }; break;
                case KindOfControl.ControlOsram:
                    cmdbyte = new byte[] { 0xC0, 0x90 }; break;
                case KindOfControl.ControlTridonic:
                    cmdbyte = new byte[] { eDaliType, 0x31 }; break;
               default:
                    cmdbyte = new byte[] { (byte)GearCommand.QueryStatus }; break;

            }
            return QueryCommand(kod, address, deviceType, cmdbyte, retries);
        }

        /// <summary>
        /// Diagnostics counterpart of BusScanQuery, with different command bytes for device and
        /// Tridonic kinds. For ControlDevice, the deviceType argument itself becomes the first
        /// command byte.
        /// </summary>
        public QueryResult BusScanDiagnosticsQuery(KindOfControl kod, byte address, byte deviceType, byte eDaliType, int retries)
        {
            byte[] cmdbyte = null;
            switch (kod)
            {
                case KindOfControl.ControlGear:
                    cmdbyte = new byte[] { (byte)GearCommand.QueryStatus };
                    break;
                case KindOfControl.ControlDevice:
                    cmdbyte = new byte[] { deviceType, 0x30 };
                    break;
                case KindOfControl.ControlOsram:
                    cmdbyte = new byte[] { 0xC0, 0x90 };
                    break;
                case KindOfControl.ControlTridonic:
                    // eDaliType 0x32 is the only case mapped to the fixed pair 0x05, 0x3A. Every
                    // other Tridonic type sends eDaliType with 0xD8.
                    if (eDaliType == 0x32)
                    {
                        cmdbyte = new byte[] { 0x05, 0x3A };
                    }
                    else
                    {
                        cmdbyte = new byte[] { eDaliType, 0xD8 };
                    }
                    break;
                default:
                    cmdbyte = new byte[] { (byte)GearCommand.QueryStatus };
                    break;
            }

            return QueryCommand(kod, address, deviceType, cmdbyte, retries);
        }

        /// <summary>
        /// Writes one DTR register on CommandGear: the GearSpecialCommand value, DTR0 by default,
        /// is followed by value. It does not wait, and many callers send it right before the
        /// command that uses the register.
        /// </summary>
        private bool SendDtrCommandGears(byte value, GearSpecialCommand dtr = GearSpecialCommand.Dtr0)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                ProtocolId pid = ProtocolId.CommandGear;
                byte sid = InkrementSequenceId(pid);
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    (byte)dtr,
                                    value
                                });
                return CommunicationService.Mailbox.SendData(message);
            }
            return false;
        }

        /// <summary>
        /// Calls the overload without waiting; true when the mailbox was active and every send
        /// succeeded.
        /// </summary>
        public bool SceneAssignement(byte address, AddressType adrt, byte scene, byte level, bool add)
        {
            return SceneAssignement(address, adrt, scene, level, add, false) != null;
        }

        /// <summary>
        /// When adding, DTR0 receives the level first and the StoreTheDtrAsScene command follows;
        /// removal sends only RemoveFromScene. The scene number is ORed into the opcode, so scene 3
        /// sets the two lowest bits on top of it.
        /// </summary>
        public QueryResult SceneAssignement(byte address, AddressType adrt, byte scene, byte level, bool add, bool waitForResponse)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                bool result = true;
                if (add)
                {
                    // store dapc value to dtr0 register
                    result = SendDtrCommandGears(level);
                }
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)ProtocolId.CommandGear, 0);
                byte sid = InkrementSequenceId(ProtocolId.CommandGear);
                int opCode = add ? (int)GearCommand.StoreTheDtrAsScene : (int)GearCommand.RemoveFromScene;
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    DaliCommandExtension.GetAddressByte(adrt, address),
                                    (byte)(opCode | scene)
                                });
                IsAwaitingResponse = waitForResponse;
                // &= still sends the scene command after a failed DTR0 write, and the method then
                // returns null because result is false.
                result &= CommunicationService.Mailbox.SendData(message);
                if (!result) return null;
                QueryResult res = waitForResponse ? AwaitResponse(ProtocolId.CommandGear, sid, InternalTimeout) : new QueryResult();
                IsAwaitingResponse = false;
                return res;
            }
            return null;
        }

        public bool GroupAssignementStandard(KindOfControl kod, byte address, AddressType adrt, byte group, bool add)
        {
            return GroupAssignementStandard(kod, address, adrt, group, add, false) != null;
        }

        /// <summary>
        /// Uses the control-command protocol for the given kind but always takes its opcodes from
        /// GearCommand, with the group number ORed into the opcode. When waiting, the reply is
        /// matched on protocol and sequence id only.
        /// </summary>
        public QueryResult GroupAssignementStandard(KindOfControl kod, byte address, AddressType adrt, byte group, bool add, bool waitForResponse)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                ProtocolId pid = DaliCommandExtension.GetControlCommandProtocolIdByKindOfControl(kod);
                byte sid = InkrementSequenceId(pid);
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                int opCode = add ? (int)GearCommand.AddToGroup : (int)GearCommand.RemoveFromGroup;
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    DaliCommandExtension.GetAddressByte(adrt, address),
                                    (byte)(opCode | group)
                                });
                IsAwaitingResponse = waitForResponse;
                if (!CommunicationService.Mailbox.SendData(message)) return null;
                QueryResult result = waitForResponse ? AwaitResponse(pid, sid, InternalTimeout) : new QueryResult();
                IsAwaitingResponse = false;
                return result;
            }
            return null;
        }

        /// <summary>
        /// Versendet ein 3-Byte Kommando im Control-Gear-Datenrahmen
        /// seit V2.9.62
        /// </summary>
        /// <param name="address"></param>
        /// <param name="adrt"></param>
        /// <param name="dataByte"></param>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public bool SendConfigurationCommand(KindOfControl kod, byte address, AddressType adrt, byte dataByte, byte cmd)
        {
            // Calls the overload without waiting; true when the message was sent.
            return SendConfigurationCommand(kod, address, adrt, dataByte, cmd, false) != null;
        }

        public QueryResult SendConfigurationCommand(KindOfControl kod, byte address, AddressType adrt, byte dataByte, byte cmd, bool waitForResponse)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                // Only Tridonic and Osram are handled. Any other kind returns null without sending
                // or consuming a sequence id.
                if ((kod != KindOfControl.ControlTridonic) && (kod != KindOfControl.ControlOsram))
                {
                    return null;
                }
                ProtocolId pid = DaliCommandExtension.GetConfigurationCommandProtocolIdByKindOfControl(kod);
                byte sid = InkrementSequenceId(pid);
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                message.Enqueue(new byte[] { sid, 0x00 });
                // Byte order differs by kind: Tridonic sends dataByte, address byte, cmd, while
                // Osram sends address byte, dataByte, cmd.
                if (kod == KindOfControl.ControlTridonic)
                {
                    message.Enqueue(dataByte);
                    message.Enqueue(DaliCommandExtension.GetAddressByte(adrt, address));
                    message.Enqueue(cmd);
                }
                else
                {
                    message.Enqueue(new byte[]
                                {
                                    DaliCommandExtension.GetAddressByte(adrt, address),
                                    dataByte,
                                    cmd
                                });
                }
                IsAwaitingResponse = waitForResponse;
                if (!CommunicationService.Mailbox.SendData(message)) return null;
                QueryResult result = waitForResponse ? AwaitResponse(pid, sid, InternalTimeout) : new QueryResult();
                IsAwaitingResponse = false;
                return result;
            }
            return null;
        }

        /// <summary>
        /// Switches quiet mode on or off across device families, in order. First an Osram broadcast
        /// configuration command (0xC0 with 0x29 or 0x2A, waiting); then, only when silencing, two
        /// BroadcastConfig macros with controlType 0x40 and 0x41; then a control-device quiescence
        /// start or stop to 0xFF with instance 0xFE. Every step runs even if an earlier one failed,
        /// the result is true only if all succeeded, and a 150 ms pause precedes the return.
        /// </summary>
        public bool BroadcastSilent(bool shutUp)
        {
            bool result = SendConfigurationCommand(KindOfControl.ControlOsram, 0x00, AddressType.BcastAddressCmd, 0xC0, (byte)(shutUp ? 0x29 : 0x2A), true) != null;
            if (shutUp)
            {
                result &= (BroadcastConfig(0xFF, 0x0F, 0xD0, true, 0x40) != null);
                result &= (BroadcastConfig(0xFF, 0x0F, 0xD0, true, 0x41) != null);
            }
            result &= ControlDeviceConfig(0xFF, 0xFE, null, (shutUp ? (byte)ControlDeviceCommmand.StartQuiesenceMode : (byte)ControlDeviceCommmand.StopQuiesenceMode), true);
            Thread.Sleep(150);
            return result;
        }

        /// <summary>
        /// Silences or releases one device without waiting. Osram uses a configuration command;
        /// Tridonic uses a DeviceConfig macro with DTR 0x7F or 0xFF and command byte 0xD0. Other
        /// kinds send nothing and return false.
        /// </summary>
        public bool SingleSilent(KindOfControl kod, byte address, byte eDaliClass, bool shutUp)
        {
            bool result = false;
            if (kod == KindOfControl.ControlOsram)
            {
                result = SendConfigurationCommand(KindOfControl.ControlOsram, address, AddressType.ShortAddressCmd, 0xC0, (byte)(shutUp ? 0x29 : 0x2A));
            }
            else if (kod == KindOfControl.ControlTridonic)
            {
                result = MacroDeviceConfig(KindOfControl.ControlTridonic, 0x00, (byte)(shutUp ? 0x7F : 0xFF), eDaliClass, DaliCommandExtension.GetAddressByte(AddressType.ShortAddressCmd, address), 0xD0);
            }
            return result;
        }

        /// <summary>
        /// Switches indirect mode by broadcast, with neither step waiting. It sends an Osram
        /// configuration command (0xC0 with 0x27 or 0x28), then a BroadcastConfig with DTR 0xFF or
        /// 0xEF and command 0xD0. The 150 ms pauses separate the two broadcasts and precede the
        /// return.
        /// </summary>
        public bool BroadcastEnableIndirectMode(bool enable)
        {
            bool result = SendConfigurationCommand(KindOfControl.ControlOsram, 0x00, AddressType.BcastAddressCmd, 0xC0, (byte)(enable ? 0x27 : 0x28));
            Thread.Sleep(150);
            result &= BroadcastConfig((byte)(enable ? 0xFF : 0xEF), 0x0F, 0xD0);
            Thread.Sleep(150);
            return result;
        }

        /// <summary>
        /// Single-device version of BroadcastEnableIndirectMode; for Tridonic it uses the same DTR
        /// values 0xFF or 0xEF as the broadcast. Other kinds send nothing and return false.
        /// </summary>
        public bool SingleEnableIndirectMode(KindOfControl kod, byte address, byte eDaliClass, bool enable)
        {
            bool result = false;
            if (kod == KindOfControl.ControlOsram)
            {
                result = SendConfigurationCommand(KindOfControl.ControlOsram, address, AddressType.ShortAddressCmd, 0xC0, (byte)(enable ? 0x27 : 0x28));
            }
            else if (kod == KindOfControl.ControlTridonic)
            {
                result = MacroDeviceConfig(KindOfControl.ControlTridonic, 0x00, (byte)(enable ? 0xFF : 0xEF), eDaliClass, DaliCommandExtension.GetAddressByte(AddressType.ShortAddressCmd, address), 0xD0);
            }
            return result;
        }

        /// <summary>
        /// Löscht die Kurzadresse im angegebenen Device
        /// </summary>
        /// <param name="kod"></param>
        /// <param name="address"></param>
        /// <param name="eDaliClass"></param>
        /// <param name="waitForResponse"></param>
        /// <returns></returns>
        public bool DeleteShortAddress(KindOfControl kod, byte address, byte eDaliClass, bool waitForResponse)
        {
            // Each branch sends 0xFF as the DTR value through a path specific to its kind. The
            // ControlGear, Osram and Tridonic outcomes come from IsValid(0) on the returned
            // QueryResult, and kinds not listed return false. For ControlGear the params are the
            // address byte, StoreTheDtrAsShortAddress and 0x00.
            bool result = false;
            if (kod == KindOfControl.ControlGear)
            {
                result = MacroDeviceConfig(kod, 0x00, 0xFF, DaliCommandExtension.GetAddressByte(AddressType.ShortAddressCmd, address), (byte)GearCommand.StoreTheDtrAsShortAddress, 0x00, waitForResponse).IsValid(0);
            }
            else if (kod == KindOfControl.ControlOsram)
            {
                result = MacroDeviceConfig(kod, 0x00, 0xFF, DaliCommandExtension.GetAddressByte(AddressType.ShortAddressCmd, address), 0xC0, 0x80, waitForResponse).IsValid(0);
            }
            else if (kod == KindOfControl.ControlDevice)
            {
                // The one-element DTR array matches no combined pattern, so ControlDeviceConfig
                // writes 0xFF to DTR index 0 on its own before sending SetShortAddress.
                result = ControlDeviceConfig(address, 0xFE, new byte?[] { 0xFF }, (byte)ControlDeviceCommmand.SetShortAddress, waitForResponse);
            }
            else if (kod == KindOfControl.ControlTridonic)
            {
                // For class 0xFA the loop sends the same delete with the class bytes 0x03, 0x04
                // and 0x05 in turn. result is overwritten on each pass, so only the last send
                // decides the return value.
                if (eDaliClass == 0xFA) // wg. PHC, VFC
                {
                    // send three times!
                    for (byte i = 0x03; i < 0x06; i++)
                    {
                        result = MacroDeviceConfig(kod, 0x00, 0xFF, i, DaliCommandExtension.GetAddressByte(AddressType.ShortAddressCmd, address), 0x21, waitForResponse).IsValid(0);
                    }
                }
                else
                {
                    result = MacroDeviceConfig(kod, 0x00, 0xFF, eDaliClass, DaliCommandExtension.GetAddressByte(AddressType.ShortAddressCmd, address), 0x21, waitForResponse).IsValid(0);
                }
            }
            return result;
        }

        /// <summary>
        /// Sends GearCommand.Reset to the given address and address type, and returns after the
        /// send.
        /// </summary>
        public bool SendGearResetCommand(byte address, AddressType adrt)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)ProtocolId.CommandGear, 0);
                byte sid = InkrementSequenceId(ProtocolId.CommandGear);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    DaliCommandExtension.GetAddressByte(adrt, address),
                                    (byte)GearCommand.Reset
                                });

                return CommunicationService.Mailbox.SendData(message);
            }
            return false;
        }

        /// <summary>
        /// Sends a command to a device.
        /// </summary>
        /// <param name="kod"></param>
        /// <param name="address"></param>
        /// <param name="adrt"></param>
        /// <param name="cmd"></param>
        public bool SendDeviceCommand(KindOfControl kod, byte address, AddressType adrt, params byte[] cmd)
        {
            // Uses the same byte layout as QueryCommand without waiting. Tridonic places the
            // address between cmd[0] and cmd[1] and needs at least two bytes; other kinds send the
            // address and then all of cmd. The control-command protocol comes from the kind.
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                ProtocolId pid = DaliCommandExtension.GetControlCommandProtocolIdByKindOfControl(kod);
                byte sid = InkrementSequenceId(pid);
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                message.Enqueue(new byte[] { sid, 0x00 });
                if (kod == KindOfControl.ControlTridonic)
                {
                    if (cmd.Length < 2)
                    {
                        return false;
                    }
                    message.Enqueue(cmd[0]);
                    message.Enqueue(DaliCommandExtension.GetAddressByte(adrt, address));
                    message.Enqueue(cmd[1]);
                }
                else
                {
                    message.Enqueue(DaliCommandExtension.GetAddressByte(adrt, address));
                    foreach (byte data in cmd)
                    {
                        message.Enqueue(data);
                    }
                }
                return CommunicationService.Mailbox.SendData(message);
            }
            return false;
        }

        /// <summary>
        /// SendDaliCommand and SwitchGearOnOff route group numbers above 15 here. The sequence id
        /// is taken before the mailbox check, so the VirtualGroupCommandGear counter advances even
        /// when nothing is sent.
        /// </summary>
        public bool VirtualGroupCommand(byte groupNo, GearCommand cmd)
        {
            ProtocolId pid = ProtocolId.VirtualGroupCommandGear;
            byte sid = InkrementSequenceId(pid);
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                // The trailing byte is 0x00 for a command; VirtualGroupDapcCommand sends 0x01 in
                // that position, with a level in place of the command.
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    groupNo,
                                    (byte)cmd,
                                    0x00
                                });
                return CommunicationService.Mailbox.SendData(message);
            }
            return false;
        }

        /// <summary>
        /// Level variant that DirectArcPowerGear uses for group numbers above 15. The final 0x01
        /// sets it apart from a plain command.
        /// </summary>
        public bool VirtualGroupDapcCommand(byte groupNo, byte level)
        {
            ProtocolId pid = ProtocolId.VirtualGroupCommandGear;
            byte sid = InkrementSequenceId(pid);
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    groupNo,
                                    level,
                                    0x01,
                                });
                return CommunicationService.Mailbox.SendData(message);
            }
            return false;
        }

        public bool SendDaliCommand(byte address, AddressType adrt, byte deviceType, GearCommand cmd)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                // Group numbers above 15 go to the virtual group path, because standard DALI group
                // addressing covers only groups 0 to 15. deviceType is not passed on in that case.
                if ((adrt == AddressType.GroupAddressCmd) || (adrt == AddressType.GroupAddressDapc))
                {
                    if (address > 15)       // Virtuelle Gruppen
                    {
                        return VirtualGroupCommand(address, cmd);
                    }
                }
                ProtocolId pid = ProtocolId.CommandGear;
                byte sid = InkrementSequenceId(pid);
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    deviceType,
                                    DaliCommandExtension.GetAddressByte(adrt, address),
                                    (byte)cmd
                                });
                return CommunicationService.Mailbox.SendData(message);
            }
            return false;
        }

        /// <summary>
        /// Sends RecallMaxLevel for on and Off for off, with the same virtual-group split as
        /// SendDaliCommand. The second byte is always 0x00 here.
        /// </summary>
        public bool SwitchGearOnOff(byte address, AddressType adrt, bool on)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                if ((adrt == AddressType.GroupAddressCmd) || (adrt == AddressType.GroupAddressDapc))
                {
                    if (address > 15)       // Virtuelle Gruppen
                    {
                        return VirtualGroupCommand(address, (on ? GearCommand.RecallMaxLevel : GearCommand.Off));
                    }
                }

                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)ProtocolId.CommandGear, 0);
                byte sid = InkrementSequenceId(ProtocolId.CommandGear);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    DaliCommandExtension.GetAddressByte(adrt, address),
                                    (byte)(on ? GearCommand.RecallMaxLevel : GearCommand.Off)
                                });
                return CommunicationService.Mailbox.SendData(message);
            }
            return false;
        }

        /// <summary>
        /// Sends the level itself as the command byte after the address byte. Group numbers above
        /// 15 go to VirtualGroupDapcCommand.
        /// </summary>
        public bool DirectArcPowerGear(byte address, AddressType adrt, byte level)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                if ((adrt == AddressType.GroupAddressCmd) || (adrt == AddressType.GroupAddressDapc))
                {
                    if (address > 15)       // Virtuelle Gruppen
                    {
                        return VirtualGroupDapcCommand(address, level);
                    }
                }

                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)ProtocolId.CommandGear, 0);
                byte sid = InkrementSequenceId(ProtocolId.CommandGear);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    DaliCommandExtension.GetAddressByte(adrt, address),
                                    level
                                });
                return CommunicationService.Mailbox.SendData(message);
            }
            return false;
        }

        /// <summary>
        /// Sends the bus state request, a single 0x01 byte, on StateBus without waiting. The
        /// overload below can wait for the reply.
        /// </summary>
        public bool QueryBusState()
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)ProtocolId.StateBus, 0);
                byte sid = InkrementSequenceId(ProtocolId.StateBus);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    0x01
                                });
                return CommunicationService.Mailbox.SendData(message);
            }
            return false;
        }

        /// <summary>
        /// Same request as the parameterless overload. When waiting, the reply is matched on
        /// protocol and sequence id, and an empty QueryResult stands for a sent message when not
        /// waiting.
        /// </summary>
        public QueryResult QueryBusState(bool waitForResponse)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)ProtocolId.StateBus, 0);
                byte sid = InkrementSequenceId(ProtocolId.StateBus);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    0x01
                                });
                IsAwaitingResponse = waitForResponse;
                if (!CommunicationService.Mailbox.SendData(message)) return null;
                QueryResult result = waitForResponse ? AwaitResponse(ProtocolId.StateBus, sid, InternalTimeout) : new QueryResult();
                IsAwaitingResponse = false;
                return result;
            }
            return null;
        }

        /// <summary>
        /// Writes DTR0 first, then sends a single-byte gear query with deviceType in the second
        /// byte. If the DTR write fails, the query is not sent and null is returned.
        /// </summary>
        public QueryResult DtrQueryGear(byte deviceType, byte address, byte dtrValue, byte command, int retries, bool retryAtFrameError)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                if (!SendDtrCommandGears(dtrValue))
                {
                    return null;
                }
                return QueryCommand(KindOfControl.ControlGear, address, deviceType, new[] { command }, retries, retryAtFrameError);
            }
            return null;
        }

        /// <summary>
        /// Generic DoubleQuery macro with caller-chosen parameter bytes and the retry rules of
        /// QueryCommand. The reply is matched on protocol and sequence id only, and the mailbox is
        /// not checked again between attempts.
        /// </summary>
        public QueryResult DoubleQuery(KindOfControl kod, byte deviceType, byte address, byte param0, byte param1, byte param2, byte param3, int retries, bool retryAtFrameError)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                ProtocolId pid = DaliCommandExtension.GetMacroProtocolIdByKindOfControl(kod);
                QueryResult result = null;
                do
                {
                    byte sid = InkrementSequenceId(pid);
                    MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                    message.Enqueue(new byte[]
                                    {
                                        sid,
                                        deviceType,
                                        (byte)MacroCode.DoubleQuery,
                                        DaliCommandExtension.GetAddressByte(AddressType.ShortAddressCmd, address),
                                        param0,
                                        param1,
                                        param2,
                                        param3
                                    });

                    IsAwaitingResponse = true;
                    CommunicationService.Mailbox.SendData(message);
                    result = AwaitResponse(pid, sid, InternalTimeout);
                    IsAwaitingResponse = false;
                    if (result != null)
                    {
                        if (retryAtFrameError)
                        {
                            if ((result.ResultCode != 4) && (result.ResultCode != 5))
                            {
                                break;
                            }
                        }
                        else
                        {
                            if (result.ResultCode != 5)
                            {
                                break;
                            }
                        }
                    }
                    retries--;
                    Thread.Sleep(1);
                }
                while (retries > -1);
                return result;
            }
            return null;
        }

        /// <summary>
        /// Sends pairs in order: dtrValue[i] to DTR0, then storeCmd[i] to the short address with
        /// deviceType in the second byte. Both arrays must be non-null and of equal length, or
        /// nothing is sent and false is returned. Any length is accepted, and empty arrays return
        /// true without sending anything.
        /// </summary>
        public bool SendTripleGearConfigCommand(byte deviceType, byte address, byte[] dtrValue, byte[] storeCmd)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                bool result = true;
                if ((dtrValue == null) || (storeCmd == null) || (dtrValue.Length != storeCmd.Length))
                {
                    return false;
                }
                int i = 0;
                foreach (byte memAddress in dtrValue)
                {
                    // result is reassigned at the start of each pair, so the returned value
                    // reflects only the last pair's two sends.
                    result = SendDtrCommandGears(memAddress);
                    MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)ProtocolId.CommandGear, 0);
                    byte sid = InkrementSequenceId(ProtocolId.CommandGear);
                    message.Enqueue(new byte[]
                                    {
                                        sid,
                                        deviceType,
                                        DaliCommandExtension.GetAddressByte(AddressType.ShortAddressCmd, address),
                                        storeCmd[i]
                                    });

                    result &= CommunicationService.Mailbox.SendData(message);
                    i++;
                }
                return result;
            }
            return false;
        }

        public bool GroupAssignmentSensor(byte address, byte group, bool add, bool waitForResponse)
        {
            // group % 16 picks the bit within one half, so group 3 and group 19 both give 0x0008.
            // Values up to 0x80 go into dpt0 and higher bits into dpt1. For example, group 10
            // gives 0x0400, so dpt0 = 0 and dpt1 = 0x04; group 7 gives 0x80, which still goes into
            // dpt0.
            int bitGroup = 1 << (group % 16);
            byte dpt0 = bitGroup > 128 ? (byte)0 : (byte)bitGroup;
            byte dpt1 = bitGroup > 128 ? (byte)(bitGroup >> 8) : (byte)0;
            byte groupCmd;
            // If group # >= 16, use Group-2 part of DT25
            if (group > 15)
            {
                groupCmd = add ? (byte)ControlDeviceCommmand.AddToDeviceGroups16To31 : (byte)ControlDeviceCommmand.RemoveFromDeviceGroups1631;
            }
            else
            {
                groupCmd = add ? (byte)ControlDeviceCommmand.AddToDeviceGroups00To15 : (byte)ControlDeviceCommmand.RemoveFromDeviceGroups0015;
            }
            // The array {null, dpt0, dpt1} matches ControlDeviceConfig's combined DTR2/DTR1
            // pattern, so both bytes go out in one combined message before the group command.
            return ControlDeviceConfig(address, 0xFE, new byte?[] { null, dpt0, dpt1 }, groupCmd, waitForResponse);
        }

        public bool AddSensorGroups(byte address, UInt32 groups, bool waitForResponse)
        {
            // The 32-bit mask is split least significant byte first: bytes[0] and bytes[1] hold
            // groups 0 to 15, and bytes[2] and bytes[3] hold groups 16 to 31. For example,
            // 0x00010005 gives 0x05, 0x00, 0x01, 0x00, so the upper call sends {null, 0x01, 0x00}
            // and the lower call {null, 0x05, 0x00}. A mask of 0 sends nothing and returns true.
            byte[] bytes = { (byte)groups, (byte)(groups >> 8), (byte)(groups >> 16), (byte)(groups >> 24) };
            bool result = true;

            // DPT0_1 if not zero
            if (bytes[2] != 0 || bytes[3] != 0)
            {
                result = ControlDeviceConfig(address, 0xFE, new byte?[] { null, bytes[2], bytes[3] }, (byte)ControlDeviceCommmand.AddToDeviceGroups16To31, waitForResponse);
            }
            // The lower half is sent only when the upper half succeeded or was skipped.
            if (result)
            {
                // DPT0_2 if not zero
                if (bytes[0] != 0 || bytes[1] != 0)
                {
                    result = ControlDeviceConfig(address, 0xFE, new byte?[] { null, bytes[0], bytes[1] }, (byte)ControlDeviceCommmand.AddToDeviceGroups00To15, waitForResponse);
                }
            }
            return result;
        }

        /// <summary>
        /// Sends a combined DTR command with the two values swapped on the wire: data[1] first,
        /// then data[0]. SendDtr0Dtr1Command passes {dtr0, dtr1}, so valueDtr1 travels before
        /// valueDtr0. data needs at least two entries.
        /// </summary>
        private bool SendControlDeviceCombiDtr(ControlDeviceCommmand cmd, byte[] data)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                ProtocolId pid = ProtocolId.ControlCommandDevice;
                byte sid = InkrementSequenceId(pid);
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    (byte)cmd,
                                    data[1],
                                    data[0]
                                });
                return CommunicationService.Mailbox.SendData(message);
            }
            return false;
        }

        /// <summary>
        /// The fourth byte is 0x30 plus dtrIndex, so indexes 0, 1 and 2 give 0x30, 0x31 and 0x32,
        /// followed by the value. ControlDeviceConfig passes the array position as dtrIndex.
        /// </summary>
        public bool SendControlDeviceSingleDtr(byte value, byte dtrIndex = 0x00)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                ProtocolId pid = ProtocolId.ControlCommandDevice;
                byte sid = InkrementSequenceId(pid);
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    0xC1,
                                    (byte)(0x30 + dtrIndex),
                                    value
                                });
                return CommunicationService.Mailbox.SendData(message);
            }
            return false;
        }

        public bool SendDtr0Dtr1Command(KindOfControl controlType, byte valueDtr0, byte valueDtr1)
        {
            switch (controlType)
            {
                case KindOfControl.ControlGear:
                    // The non-short-circuit & sends both DTR writes even when the first fails.
                    // Kinds other than gear and device return false without sending.
                    return (SendDtrCommandGears(valueDtr0, GearSpecialCommand.Dtr0) & SendDtrCommandGears(valueDtr1, GearSpecialCommand.Dtr1));
                case KindOfControl.ControlDevice:
                    return SendControlDeviceCombiDtr(ControlDeviceCommmand.Dtr1Dtr0, new[] { valueDtr0, valueDtr1 });
                default:
                    return false;
            }
        }

        /// <summary>
        /// Gear sends a single command byte, and device sends 0xFE followed by the command, both
        /// with no retries. Other kinds return null without sending.
        /// </summary>
        public QueryResult ReadMemoryLocation(KindOfControl controlType, byte address)
        {
            if (controlType == KindOfControl.ControlGear)
            {
                return QueryCommand(controlType, address, 0x00, new byte[] { (byte)GearCommand.ReadMemoryLocation }, 0);
            }
            if (controlType == KindOfControl.ControlDevice)
            {
                return QueryCommand(controlType, address, 0x00, new byte[] { 0xFE, (byte)ControlDeviceCommmand.ReadMemoryLocation }, 0);
            }
            return null;
        }

        /// <summary>
        /// Same structure as ReadMemoryLocation, using the DTR0 content query for gear and device.
        /// Other kinds return null.
        /// </summary>
        public QueryResult QueryContentDtr0(KindOfControl controlType, byte address)
        {
            if (controlType == KindOfControl.ControlGear)
            {
                return QueryCommand(controlType, address, 0x00, new byte[] { (byte)GearCommand.QueryContentDtr }, 0);
            }
            if (controlType == KindOfControl.ControlDevice)
            {
                return QueryCommand(controlType, address, 0x00, new byte[] { 0xFE, (byte)ControlDeviceCommmand.QueryContentDtr0 }, 0);
            }
            return null;
        }

        /// <summary>
        /// Optionally writes DTR values, then sends a configuration command to a control device.
        /// dtrValues is read by position as indexes 0, 1 and 2, and a null entry means that index
        /// is not written.
        /// </summary>
        public bool ControlDeviceConfig(byte address, byte instanceType, byte?[] dtrValues, byte cmd, bool waitForResponse)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                if (dtrValues != null)
                {
                    // Two three-entry patterns use one combined message: {a, b, null} sends
                    // DTR1/DTR0 and {null, b, c} sends DTR2/DTR1. The results of these combined
                    // sends are not checked.
                    bool combiDtr1Dtr0 = ((dtrValues.Length == 3) && dtrValues[0].HasValue && dtrValues[1].HasValue && (dtrValues[2] == null));
                    bool combiDtr2Dtr1 = ((dtrValues.Length == 3) && (dtrValues[0] == null) && dtrValues[1].HasValue && dtrValues[2].HasValue);
                    if (combiDtr1Dtr0 || combiDtr2Dtr1)
                    {
                        if (combiDtr1Dtr0)
                        {
                            SendControlDeviceCombiDtr(ControlDeviceCommmand.Dtr1Dtr0, new[] { dtrValues[0].Value, dtrValues[1].Value });
                        }
                        else
                        {
                            SendControlDeviceCombiDtr(ControlDeviceCommmand.Dtr2Dtr1, new[] { dtrValues[1].Value, dtrValues[2].Value });
                        }
                    }
                    else
                    {
                        // Any other shape writes each non-null entry separately with its index,
                        // returning false at the first failed write. For example, {5, null, 7}
                        // writes index 0 and index 2, and {null, null, null} writes nothing.
                        for (int i = 0; i < dtrValues.Length; i++)
                        {
                            if (dtrValues[i].HasValue)
                            {
                                if (!SendControlDeviceSingleDtr(dtrValues[i].Value, (byte)i))
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }

                // configure device
                ProtocolId pid = DaliCommandExtension.GetConfigurationCommandProtocolIdByKindOfControl(KindOfControl.ControlDevice);
                byte sid = InkrementSequenceId(pid);
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                // The configuration message itself: sequence id, 0x00, short-address byte,
                // instanceType, cmd.
                message.Enqueue(new byte[]
                                {
                                    sid,
                                    0x00,
                                    DaliCommandExtension.GetAddressByte(AddressType.ShortAddressCmd, address),
                                    instanceType,
                                    cmd
                                });
                IsAwaitingResponse = waitForResponse;
                if (!CommunicationService.Mailbox.SendData(message)) return false;
                QueryResult result = waitForResponse ? AwaitResponse(pid, sid, InternalTimeout) : new QueryResult();
                IsAwaitingResponse = false;
                // True when the message was sent and either no reply was wanted or a matching
                // reply arrived within InternalTimeout. The content of the reply is not inspected.
                return (result != null);
            }
            return false;
        }

        /// <summary>
        /// Sends a fixed terminate sequence on the device control-command protocol, without
        /// waiting.
        /// </summary>
        public bool ControlDeviceTerminate()
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                ProtocolId pid = DaliCommandExtension.GetControlCommandProtocolIdByKindOfControl(KindOfControl.ControlDevice);
                byte sid = InkrementSequenceId(pid);
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                message.Enqueue(new byte[] { sid, 0x00, 0xC1, 0x00, 0x00 });
                return CommunicationService.Mailbox.SendData(message);
            }
            return false;
        }

        /// <summary>
        /// Builds SavePersistentVariables for gear or device; device messages add the 0xFE instance
        /// byte before the command. The defaults send a broadcast with address 0xFF.
        /// </summary>
        public bool SendSavePersistentVariablesCommand(KindOfControl deviceType, byte address = 0xFF, AddressType addressType = AddressType.BcastAddressCmd)
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                ProtocolId pid = DaliCommandExtension.GetConfigurationCommandProtocolIdByKindOfControl(deviceType);
                byte sid = InkrementSequenceId(pid);
                byte? cmd = null;
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)pid, 0);
                switch (deviceType)
                {
                    case KindOfControl.ControlGear:
                        cmd = (byte)GearCommand.SavePersistentVariables;
                        message.Enqueue(new byte[]
                                        {
                                            sid,
                                            0x00,
                                            DaliCommandExtension.GetAddressByte(addressType, address),
                                            cmd.Value
                                        });
                        break;

                    case KindOfControl.ControlDevice:
                        cmd = (byte)ControlDeviceCommmand.SavePersistentVariables;
                        message.Enqueue(new byte[]
                                        {
                                            sid,
                                            0x00,
                                            DaliCommandExtension.GetAddressByte(addressType, address),
                                            0xFE,
                                            cmd.Value
                                        });
                        break;
                    case KindOfControl.ControlOsram:
                        //we don't plan to support Osram controlgears, but we have to implement this case for dedicated firmware release
                        break;
                    case KindOfControl.ControlTridonic:
                        //we don't plan to support Tridonic controlgears, but we have to implement this case for dedicated firmware release
                        break;
                }
                
                // Osram, Tridonic and any other kind leave cmd null and throw
                // NotSupportedException. By then a sequence id has already been taken, but nothing
                // has been sent.
                if (!cmd.HasValue)
                {
                    throw new NotSupportedException("Device type not supported!");
                }
                return CommunicationService.Mailbox.SendData(message);
            }
            return false;
        }

        /// <summary>
        /// Queries the module's own short address with a MacroDevice macro. The reply is matched on
        /// protocol and sequence id only, not on the macro code.
        /// </summary>
        public QueryResult QueryModuleShortAddress()
        {
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                MBX_2_0.MbxMessage message = new MBX_2_0.MbxMessage((UInt32)ProtocolId.MacroDevice, 0);
                byte sid = InkrementSequenceId(ProtocolId.MacroDevice);
                message.Enqueue(new byte[] { sid, 0x00, (byte)MacroCode.QueryModuleShortAddress });
                IsAwaitingResponse = true;
                if (!CommunicationService.Mailbox.SendData(message)) return null;
                QueryResult result = AwaitResponse(ProtocolId.MacroDevice, sid, InternalTimeout);
                IsAwaitingResponse = false;
                return result;
            }
            return null;
        }

        /// <summary>
        /// Ändert den Locking State des angegebenen Gear (DT19)
        /// </summary>
        /// <param name="address"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool SendChangeLockingStateGearDt19(byte address, Int32 value)
        {
            // Splits value into three bytes: bits 8 to 15 go to DTR1, bits 16 to 23 to DTR2, and
            // bits 0 to 7 to DTR0 through SendGearConfigCommand, which then sends 0xE4 with device
            // type 19. For 0x123456 that gives DTR1 0x34, DTR2 0x12 and DTR0 0x56. The
            // non-short-circuit & sends all three even if one fails, and bits 24 to 31 are
            // ignored.
            if ((CommunicationService.Mailbox != null) && CommunicationService.Mailbox.IsActive)
            {
                return SendDtrCommandGears((byte)((value & 0x00ff00) >> 8), GearSpecialCommand.Dtr1) &
                       SendDtrCommandGears((byte)((value & 0xff0000) >> 16), GearSpecialCommand.Dtr2) &
                       SendGearConfigCommand(19, (byte)(value & 0x0000ff), address, 0xE4);
            }
            return false;
        }

        #endregion


        #region IMailbox Members

        /// <summary>
        /// The lock only covers reading or replacing the list reference. Code that searches or
        /// clears the list locks the list object itself, as both await helpers do. The private
        /// setter is used only by the constructor.
        /// </summary>
        public IList<QueryResult> ReceivedMessages
        {
            get
            {
                lock (_receivedMessagesLocker)
                {
                    return _receivedMessages;
                }
            }
            private set
            {
                lock (_receivedMessagesLocker)
                {
                    _receivedMessages = value;
                }
            }
        }

        /// <summary>
        /// Lets outside code see whether a request is pending. The waiting methods set it before
        /// sending and clear it once the wait ends.
        /// </summary>
        public bool IsAwaitingResponse
        {
            get
            {
                lock (_isAwaitingResponseLocker)
                {
                    return _isAwaitingResponse;
                }
            }
            private set
            {
                lock (_isAwaitingResponseLocker)
                {
                    _isAwaitingResponse = value;
                }
            }
        }

        /// <summary>
        /// The shared reply list is replaced here for every instance. The sequence counters must
        /// exist before any send, otherwise InkrementSequenceId hands out 0.
        /// </summary>
        public ModuleCommunicationService(ICommunicationService communicationService)
        {
            CommunicationService = communicationService;
            ReceivedMessages = new List<QueryResult>();
            InitializeSequenceIdCounter();
        }

        /// <summary>
        /// Mailbox is read anew on each access, so a mailbox that becomes null or inactive between
        /// calls makes most methods return false or null without sending.
        /// </summary>
        public ICommunicationService CommunicationService { get; private set; }
        
        #endregion
    }
}
