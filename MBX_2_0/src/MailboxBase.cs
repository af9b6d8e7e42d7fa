using System;
using System.Collections;                  //for BitArray
using System.Collections.Generic;         //for Lists and Queues (FIFOs)
using System.Threading;                    //for Threading
using System.Diagnostics;                  //for Debugging

/// <summary>
///  This is the root namespace for all Mailbox Stuff
/// </summary>
namespace MBX_2_0
{
  #region MailboxBase

  //definition of the most general mailbox object 
  //every type of Mailbox will be derived from this class 
  /// <summary>
  /// Mailbox Base Class; Root for all Mailbox Implementations
  /// </summary>
  public abstract class MailboxBase
  {
    #region private members

    /// <summary>
    /// Starts in MBX_ERROR rather than MBX_INIT. SwitchMBXState ignores a switch to the current
    /// state, so this lets the first switch to MBX_INIT in InitMailbox run and raise its state
    /// event.
    /// </summary>
    private MbxEnumerations.enmMBXState m_MBX_State = MbxEnumerations.enmMBXState.MBX_ERROR;

    private Receiver m_Receiver = null;
    private Sender m_Sender = null;

    //this thread will execute the protocol
    private Thread m_MBXStateMachineThread;
    private ThreadStart m_MBXStateMachineThreadStart;

    private int m_iCurrentReceivePrio = 0;
    private int m_iCurrentSendPrio = 0;

    private bool m_bPrioRequest = false;
    private int m_iPrioRequested = 0;

    /// <summary>
    /// This lock is static, so every mailbox instance in the process shares it. The state machine
    /// holds it for a whole read/handle/write cycle.
    /// </summary>
    static object m_objLockVar = "";
    private volatile bool m_bMBX_Enabled = false;                              //needed for correct shutdown of the MBX thread
    private readonly object mbxEnabledLock = new object();

    /// <summary>
    /// Fallback for ReadInputDataArea when a nibble arrives as zero. It starts as two bytes, so the
    /// substitution has a data byte to return even on the first read.
    /// </summary>
    private byte[] m_lastReadDataBytes = new byte[] { 2, 2 };
    private MbxDebugSupporter m_debuggingSupport = new MbxDebugSupporter();   
    
    #endregion

    #region public members
    public MbxConfig SenderConfig
    {
      get
      {
        if (m_Sender != null)
        {
          return m_Sender.Config;
        }
        else
          return null;
      }
    }

    public MbxConfig ReceiverConfig
    {
      get
      {
        if (m_Receiver != null)
        {
          return m_Receiver.Config;
        }
        else
          return null;
      }
    }
    /// <summary>
    /// informs a client about the internal state of the MBX Thread.
    /// The MBX Thread is started by calling InitMailbox. 
    /// </summary>
    public bool IsMailboxRunning
    {
      get
      {
        return m_bMBX_Enabled;
      }
      // Writes are serialised here. Reads go through the volatile field, so the state machine
      // thread sees a change on its next loop check.
      private set
      {
        // ReSharper disable once InconsistentlySynchronizedField
        lock (this.mbxEnabledLock)
        {
          this.m_bMBX_Enabled = value;
        }
      }
    }

    /// <summary>
    /// Set Debug Output true/false
    /// </summary>
    /// <param name="bState"></param>
    public void SetDebugOutput(bool bState)
    {
      m_debuggingSupport.SetDebugOutput(bState);
    }

    public DLGMBX_EVT on_MBX_Evt;

    /// <summary>
    /// Init the Mailbox with given Configurations. Now a client can start sending messages with SendData
    /// If a Mailbox is already running a reconfiguration takes place without reconnecting to an underlying connection or an existing media
    /// </summary>
    /// <param name="RxConfig">Configuration of the Receiver (Rx)</param>
    /// <param name="TxConfig">Configuration of the Sender (Tx)</param>
    /// <returns>true if MBX could be initiated (is resetted), false if parameters are not valid</returns>
    public bool InitMailbox(MbxConfig RxConfig, MbxConfig TxConfig)
    {

      // Mux and Prio must be at least 1, and both window sizes must be at least MIN_WINDOWSIZE.
      // Any other config is rejected before the running thread is touched.
      if ((RxConfig.Mux <= 0) || (TxConfig.Mux <= 0) || (RxConfig.Prio <= 0) ||
          (TxConfig.Prio <= 0) || (RxConfig.WindowSize < MBX_DEFINES.MIN_WINDOWSIZE) ||
          (TxConfig.WindowSize < MBX_DEFINES.MIN_WINDOWSIZE))
        return false;

      // Stops the running state machine before the Sender and Receiver are replaced, so the thread
      // never works on a half-built pair.
      SuspendMBXThread();

      // An existing connection is reused. A running mailbox is only reconfigured, not reconnected.
      if (!IsConnected())
      {
        if (!Connect())
        {
          // When Connect fails, the thread has already been suspended and is not restarted.
          m_MBX_State = MbxEnumerations.enmMBXState.MBX_CLOSED;
          return false;
        }
      }
        
      m_Sender = new Sender(TxConfig);
      m_Receiver = new Receiver(RxConfig);

      // Switching to MBX_INIT before the thread starts means the first cycle reads a single
      // handshake byte and answers it with PREPARE.
      SwitchMBXState(MbxEnumerations.enmMBXState.MBX_INIT);

      m_Sender.on_Fragment_Send_Evt += new DLGFragment_EVT(this.SendFragmentEvent);
      m_Receiver.on_Fragment_Received_Evt += new DLGFragment_EVT(this.SendFragmentEvent);

      CreateMBXThread();

      return true;
    }

    /// <summary>
    /// Pushes the MbxMessage to the send Queue and transmits it by sending fragments over the wire 
    /// </summary>
    /// <param name="DataToSend">Data that has to be send</param>
    /// <returns>True if ready to send, false if not connected or wrong state are examples of failing</returns>
    public bool SendData(MbxMessage DataToSend)
    {
      // Messages are accepted only in MBX_READY. Otherwise they are refused and never queued.
      if (m_MBX_State != MbxEnumerations.enmMBXState.MBX_READY)
        return false;

      return m_Sender.AddToFIFO(DataToSend);
    }



    #endregion

    #region private methods (Lifecycle)

    /// <summary>
    /// Suspends the internal MBX-Thread by setting IsRunning false
    /// </summary>
    private void SuspendMBXThread()
    {
      // Clearing the flag ends the state machine loop after its current cycle.
      IsMailboxRunning = false;
      int iTimeout = 5000;

      if (m_MBXStateMachineThread != null)
      {
        // Waits up to 5000 ms. If the thread has not finished by then, the method returns anyway;
        // that thread leaves its loop once a new thread has replaced it.
        m_MBXStateMachineThread.Join(iTimeout);
      }
    }

    /// <summary>
    /// Creates the internal MBX-Thread and starts it
    /// </summary>
    private void CreateMBXThread()
    {
      // The flag must be true before Start, or the new thread's while loop would exit at once.
      IsMailboxRunning = true;

      m_MBXStateMachineThreadStart = new ThreadStart(MBX_StateMachine);
      m_MBXStateMachineThread = new Thread(m_MBXStateMachineThreadStart);
      m_MBXStateMachineThread.Name = "MailboxLib_2.0";

      m_MBXStateMachineThread.Start();
    }

    /// <summary>
    /// Immediately Clears the MBX and closes connection (if its a connection based mailbox)
    /// </summary>
    public void CloseMBX()
    {
      // A failure while suspending the thread is swallowed. Disconnect still runs and MBX_CLOSED
      // is still reported.
      try
      {
        try
        {
          SuspendMBXThread();
        }
        catch
        {
        }
      }
      finally
      {
        Disconnect();
      }

      m_MBX_State = MbxEnumerations.enmMBXState.MBX_CLOSED;
      SendMailboxStateEvent(m_MBX_State);
    }

    /// <summary>
    /// Retrieves data from the media conneted to MBX 
    /// </summary>
    /// <param name="cfgData">The configuration is needed in order to determine MUX and Windowsize</param>
    /// <returns>Bytes that represents the HSB and a number of fragment Bytes depending on the MUX</returns>
    private Byte[] ReadInputDataArea(MbxConfig cfgData)
    {
      Byte[] byInData;
      bool result = false;
      //during the INIT Phase we are only interested in the MSB
      //as well definetly not interested in the number of FB
      if (m_MBX_State != MbxEnumerations.enmMBXState.MBX_READY)
      {
        byInData = new Byte[1];
        result = ReadInputBytes(ref byInData);
        if (!result)
          return null;

        //are there more fragment butes available?
        if (((byInData[0] & 0x0f) == (int)MbxEnumerations.enmMBXCommunicationCommand.LEN_REQ) ||
             ((byInData[0] & 0x0f) == (int)MbxEnumerations.enmMBXCommunicationCommand.MUX_REQ) ||
            ((byInData[0] & 0x0f) == (int)MbxEnumerations.enmMBXCommunicationCommand.PRIO_REQ))
        {
          // The second read replaces the first byte, so the returned array is two bytes read after
          // the first one.
          byInData = new Byte[2];
          result = ReadInputBytes(ref byInData);
          if (!result)
            return null;
        }
      }
      //work with the standard windowsize
      else
      {
        byInData = new Byte[cfgData.WindowSize];
        result = ReadInputBytes(ref byInData);
        if (!result)
          return null;
      }

      //2015-01-22: BugfixLastReadDataLostLowerPriority
      if ((byInData[0] & 0x0f) == 0)
      {
        int newSettedPriorityByte = byInData[0];
        int oldPriorityByte = m_lastReadDataBytes[0];
        byInData = m_lastReadDataBytes;
        byInData[0] = (byte)((newSettedPriorityByte & 0xF0) | (oldPriorityByte & 0x0F));
      }
      //2015-01-22: BugfixLastReadDataLostLowerPriority
      if (((byInData[0] & 0xF0) >> 4) == 0)
      {
        int newSettedPriorityByte = byInData[0];
        int oldPriorityByte = m_lastReadDataBytes[0];
        byInData[0] = (byte)((newSettedPriorityByte & 0x0F) | (oldPriorityByte & 0xF0));
      }

      m_debuggingSupport.RemoteDebugOutput(byInData);

      // The array is kept by reference as the fallback for the next read.
      m_lastReadDataBytes = byInData;
      
      //returns the data bytes from the wire
      return byInData;
    }


    /// <summary>
    /// evaluates the passed MBX-State and assignes an HSB byte
    /// </summary>
    /// <param name="newState">New MBX-State</param>
    /// <returns> not to be sure HOLD_ACK (0x00) </returns>
    private byte SwitchMBXState(MbxEnumerations.enmMBXState newState)
    {
      // Returns HOLD_ACK when nothing needs signalling. This includes a switch to the state
      // already active, which also raises no state event.
      byte HSB = (byte)MbxEnumerations.enmMBXCommunicationCommand.HOLD_ACK;

      if (m_MBX_State == newState)
        return HSB;

      switch (newState)
      {
        case MbxEnumerations.enmMBXState.MBX_ERROR:
          SendErrorEvent(MbxEnumerations.enmMBXError.MBX_ERROR);

          //reset communication state
          HSB = (byte)MbxEnumerations.enmMBXCommunicationCommand.RESET_ACK;
          break;

        case MbxEnumerations.enmMBXState.MBX_INIT:
          //at the moment nothing to do
          break;

        case MbxEnumerations.enmMBXState.MBX_READY:
          //prepare for ready to send..
          m_Sender.AfterInit();
          m_Receiver.AfterInit();
          break;

        case MbxEnumerations.enmMBXState.MBX_SYNC:
          //prepare for new Synchronistation
          m_Sender.PrepareForNewInitialization();
          m_Receiver.PrepareForNewInitialization();

          HSB = (byte)MbxEnumerations.enmMBXCommunicationCommand.PREPARE;
          break;

        case MbxEnumerations.enmMBXState.MBX_WAIT_RESET:
          break;

      }//switch

      // The state is stored before the event is raised, so listeners see the new state.
      m_MBX_State = newState;

      SendMailboxStateEvent(m_MBX_State);

      return HSB;
    }



    /// <summary>
    /// Finite Statemachine which
    /// tries to execute Fragmentation and defragmentation of MbxMessage`s
    /// until the Sendbuffer is empty and all Messages has been receivd
    /// 
    /// Communication Info:
    /// Called by its own Thread in which this lib is running in, polled by
    /// a cycle delay defined in see(MBX_DEFINES.ComThreadCycle)
    /// </summary>
    private void MBX_StateMachine()
    {
      MbxConfig receiverConfig, senderConfig;
      Byte[] arrReadData, arrWriteData = null;

      while (IsMailboxRunning && m_MBXStateMachineThread == Thread.CurrentThread)
      {
        //lock some thread related variables for atomic updating 
        lock (m_objLockVar)
        {
          // Outside MBX_READY, placeholder configs are used with a one-byte window. Any pending
          // priority request is dropped.
          if (m_MBX_State != MbxEnumerations.enmMBXState.MBX_READY)
          {
            receiverConfig = new MbxConfig(1, 1, 1);
            senderConfig = new MbxConfig(1, 1, 1);
            m_bPrioRequest = false;                                             //if reset occurs we might be not in the prio request state
            // -1 matches no sub-buffer index returned by SendFragment, so after a resync the first
            // fragment of a multi-priority sender always sends a PRIO_REQ first.
            m_iCurrentSendPrio = -1;                                            //-1 forces sending of priv higher prio message
          }
          else
          {
            receiverConfig = m_Receiver.Config;
            senderConfig = m_Sender.Config;
          }

          arrWriteData = new Byte[senderConfig.WindowSize];

          bool bWriteResult = false;

          arrReadData = ReadInputDataArea(receiverConfig);
          // On a failed read, nothing is written this cycle and the loop tries again.
          if (arrReadData == null)
          {
            SendErrorEvent(MbxEnumerations.enmMBXError.READ_ERROR);
            continue;
          }

          //Reset
          if (arrReadData[0] == (int)MbxEnumerations.enmMBXCommunicationCommand.RESET_ACK)
          {
            SwitchMBXState(MbxEnumerations.enmMBXState.MBX_INIT);
          }//Reset
          else if (arrReadData[0] == (int)MbxEnumerations.enmMBXCommunicationCommand.PREPARE)
          {
            SwitchMBXState(MbxEnumerations.enmMBXState.MBX_SYNC);
          }
          else if (((m_MBX_State == MbxEnumerations.enmMBXState.MBX_READY) || (m_MBX_State == MbxEnumerations.enmMBXState.MBX_WAIT_RESET)) &&
                    ((arrReadData[0] & 0x0F) == (int)MbxEnumerations.enmMBXCommunicationCommand.HOLD_REQ))
          {
            SwitchMBXState(MbxEnumerations.enmMBXState.MBX_INIT);     //2014-12-21: BugfixHoldReqInReadyState  will lead to erroneous reaction otherwise (restart log!)
          }

          // dispatch into state handlers
          switch (m_MBX_State)
          {
            case MbxEnumerations.enmMBXState.MBX_ERROR:
              arrWriteData[0] = HandleErrorState();
              break;

            case MbxEnumerations.enmMBXState.MBX_INIT:
              arrWriteData[0] = HandleInitState(arrReadData[0]);
              break;

            case MbxEnumerations.enmMBXState.MBX_SYNC:
              {
                Byte syncData = 0;
                // In sync, a second byte exists only after a LEN_REQ, MUX_REQ or PRIO_REQ read.
                // Otherwise 0 is passed.
                if (arrReadData.Length > 1)
                {
                  syncData = arrReadData[1];
                }
                arrWriteData = HandleSyncState(arrReadData[0], syncData);
              }
              break;

            case MbxEnumerations.enmMBXState.MBX_READY:
              arrWriteData = HandleReadyState(arrReadData);
              break;
          }

          //just small output for debugging. Possible to e.g. trace handshake bytes manually in debug mode
          m_debuggingSupport.LocalDebugOutput(arrWriteData);

          // write this bytes to the line
          bWriteResult = WriteOutputBytes(arrWriteData);
          // A failed write only raises an event. The loop goes on with the next cycle.
          if (!bWriteResult)
          {
            SendErrorEvent(MbxEnumerations.enmMBXError.WRITE_ERROR);
          }
        }//lock
      }//while

    }

    #endregion

    #region private methods (MbxStateHandling)

    /// <summary>
    /// In this MBX-State Sync-Commands will be exchanged to force both 
    /// Mailbox partners open/close MUX channels
    /// </summary>
    /// <param name="byHSB">HSB from MBX partner</param>
    /// <param name="bySyncData">supporting Fragment Byte</param>
    /// <returns>long enough to host the HSB and evtl the syncData</returns>
    private byte[] HandleSyncState(byte byHSB, byte bySyncData)
    {
      byte byReceiverInNibble, byReceiverOutNibble;
      byte[] byRetData = new byte[1];
      byte bySterSyncData = 0;

      byte bySterHSB = 1;
      byte byRecHSB = 1;

      // The high nibble of the partner's byte goes to the sender side, and the low nibble goes to
      // the receiver side.
      MbxHelper.SplitIntoNibbles(byHSB, out byReceiverOutNibble, out byReceiverInNibble);

      if (!m_Sender.SyncDone)
      {
        bySterHSB = m_Sender.GetNextSyncCMD(byReceiverOutNibble, out bySterSyncData);
      }

      if (!m_Receiver.SyncDone)
      {
        byRecHSB = m_Receiver.GetNextSyncACK(byReceiverInNibble, bySyncData);
      }

      //fill retData
      if (bySterSyncData > 0)
      {
        byRetData = new byte[2];                        //get length for sure
        byRetData[1] = bySterSyncData;
      }

      //error detected?
      if ((m_Sender.GetState() == MbxSenderSyncStateHandler.enmSyncronisationState.TX_ERROR) ||
          (m_Receiver.GetState() == MbxReceiverSyncStateHandler.enmSyncronisationState.RX_ERROR))
      {
        // On a sync error, the reply is RESET_ACK, taken from the MBX_ERROR switch.
        byRetData[0] = SwitchMBXState(MbxEnumerations.enmMBXState.MBX_ERROR);
      }
      else
      {
        if (m_Sender.SyncDone && m_Receiver.SyncDone)
        {
          // Switching to READY here makes the next cycle read full windows. The sync reply is
          // still sent this cycle.
          SwitchMBXState(MbxEnumerations.enmMBXState.MBX_READY);
        }

        byRetData[0] = MbxHelper.CreateByteFromNibbles(byRecHSB, bySterHSB);
      }

      return byRetData;
    }


    /// <summary>
    /// 
    /// </summary>
    /// <param name="ReadData"></param>
    /// <returns></returns>
    private byte[] HandleReadyState(byte[] ReadData)
    {
      //dummy assignment is overwritten if succeding...
      byte[] arrWriteData = new Byte[m_Sender.Config.WindowSize];
      arrWriteData[0] = (byte)MbxEnumerations.enmMBXCommunicationCommand.RESET_ACK;

      // The partner's high nibble answers our sender, and its low nibble is the partner's sender
      // command for our receiver.
      byte byReceiverInNibble = (byte)((ReadData[0] & 0xF0) >> 4);
      byte bySenderInNibble = (byte)(ReadData[0] & 0x0F);

      byte bySenderOutNibble = 0;
      byte byReceiverOutNibble = 0;

      // handle the MbxReceiver
      bool retVal = HandleMBXReceiver(ReadData, bySenderInNibble, ref byReceiverOutNibble);
      if (!retVal)
      {
        // Once the state is already MBX_ERROR, SwitchMBXState returns HOLD_ACK instead of
        // RESET_ACK.
        arrWriteData[0] = SwitchMBXState(MbxEnumerations.enmMBXState.MBX_ERROR);
        return arrWriteData;
      }

      // handle the MbxSender
      retVal = HandleMBXSender(ref arrWriteData, byReceiverInNibble, ref bySenderOutNibble);
      if (!retVal)
      {
        arrWriteData[0] = SwitchMBXState(MbxEnumerations.enmMBXState.MBX_ERROR);
        return arrWriteData;
      }

      // The receiver's answer goes in the high nibble and the sender's command in the low nibble.
      arrWriteData[0] = MbxHelper.CreateByteFromNibbles(byReceiverOutNibble, bySenderOutNibble);
      return arrWriteData;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="ReadData"></param>
    /// <returns></returns>
    private byte HandleInitState(byte ReadData)
    {
      // In INIT, the code waits until the partner's low nibble is 0x02, and keeps sending PREPARE
      // until then.
      if ((int)MbxEnumerations.enmSyncCommand.RESET_REQ == (ReadData & 0x0F))
      {
        SwitchMBXState(MbxEnumerations.enmMBXState.MBX_SYNC);
      }

      return (byte)MbxEnumerations.enmMBXCommunicationCommand.PREPARE;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <returns></returns>
    private byte HandleErrorState()
    {
      SendErrorEvent(MbxEnumerations.enmMBXError.MBX_ERROR);
      return (byte)MbxEnumerations.enmMBXCommunicationCommand.RESET_ACK;
    }

    #endregion

    #region private methods (MbxComponentHandling)
    /// <summary>
    /// 
    /// </summary>
    /// <param name="ReadData"></param>
    /// <param name="byReceiverInNibble"></param>
    /// <param name="byReceiverOutNibble"></param>
    /// <returns></returns>
    private bool HandleMBXReceiver(byte[] ReadData, byte byReceiverInNibble, ref byte byReceiverOutNibble)
    {
      BitArray nibbleBits = new BitArray(new byte[] { byReceiverInNibble });

      // Bit 3 of the nibble marks a data fragment. Anything without that bit must be PRIO_REQ or
      // ACK_0, or the cycle fails.
      if (nibbleBits[3]) //data bit set
      {
        List<MbxMessage> MessageList = m_Receiver.ReceiveFragment(ReadData, m_iCurrentReceivePrio, out byReceiverOutNibble);
        if (MessageList.Count > 0)
        {
          foreach (MbxMessage message in MessageList)
          {
            SendMessageEvent(MbxEnumerations.enmDirection.RECEIVED, message);
          }
        }
      }
      else
      {
        //special case HSB is 7, Sender wants to swich priority
        if (byReceiverInNibble == (byte)MbxEnumerations.enmMBXCommunicationCommand.PRIO_REQ)
        {
          if (ReadData.Length > 1)
          {
            // The new priority is kept as sent by the partner and is not range-checked here.
            m_iCurrentReceivePrio = ReadData[1];

            byReceiverOutNibble = m_Receiver.SwitchPrio(ReadData[1]);
          }
          else
          {
            // A PRIO_REQ without its value byte is treated as an error.
            return false;
          }

        }
        else if (byReceiverInNibble == (byte)MbxEnumerations.enmMBXCommunicationCommand.ACK_0)
        {
          //Sender asks for a priority change -> response with ACK_0
          byReceiverOutNibble = (byte)MbxEnumerations.enmMBXCommunicationCommand.ACK_0;
        }
        else
        {

          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="DataToWrite"></param>
    /// <param name="bySenderInNibble"></param>
    /// <param name="bySenderOutNibble"></param>
    /// <returns></returns>
    private bool HandleMBXSender(ref byte[] DataToWrite, byte bySenderInNibble, ref byte bySenderOutNibble)
    {

      bool bCheckHandshakeByteResult = false;
      MbxMessage retMessage;
      // While a priority switch is pending, no fragments are sent. The partner's nibble is checked
      // only for confirmation of the switch.
      if (!m_bPrioRequest)
      {
        bCheckHandshakeByteResult = false;
        retMessage = null;
        bCheckHandshakeByteResult = m_Sender.CheckReceivedHandshakeByte(bySenderInNibble, out retMessage);

        if (bCheckHandshakeByteResult && retMessage != null)                  //star break event 
        {
          //exchange message is done...
          SendMessageEvent(MbxEnumerations.enmDirection.SENT, retMessage);
        }
      }
      else
      {
        if (m_Sender.IsPrioSwitched(bySenderInNibble, m_iPrioRequested))
        {
          m_bPrioRequest = false;
          m_iCurrentSendPrio = m_iPrioRequested;
        }
        else
        {
          // If the partner answers with 5 or with PRIO_REQ itself instead of confirming, the cycle
          // fails and the mailbox goes to error.
          if ((bySenderInNibble == MBX_DEFINES.SYNC_ACK_ERROR_ACK0)
              || (bySenderInNibble == (int)MbxEnumerations.enmMBXCommunicationCommand.PRIO_REQ))
          {
            return false;
          }
          
          // Until confirmed, PRIO_REQ is repeated with the requested priority in the data byte.
          DataToWrite[1] = (byte)m_iPrioRequested;

          bySenderOutNibble = (byte)MbxEnumerations.enmMBXCommunicationCommand.PRIO_REQ;
          m_bPrioRequest = true;
        }

      }

      if (!m_bPrioRequest)
      {
        //send newFragment
        int iSubBuffer;
        byte[] fragmentData;
        // A negative result means nothing is queued. The sender then answers with ACK_0.
        iSubBuffer = m_Sender.SendFragment(out fragmentData);

        if (iSubBuffer >= 0)
        {
          //change prio...
          if ((iSubBuffer != m_iCurrentSendPrio) && (m_Sender.Config.Prio != 1))
          {
            DataToWrite[1] = (byte)iSubBuffer;
            bySenderOutNibble = (byte)MbxEnumerations.enmMBXCommunicationCommand.PRIO_REQ;
            m_bPrioRequest = true;
            m_iPrioRequested = iSubBuffer;

          }
          else
          {
            //Fix at the beginning of every new message the Sendpriority is switched back to 0 so that
            //we can assume that being in sendpriority 0 is always the beginning of a new transmission
            if (m_Sender.Config.Prio == 1)
            {
              m_iCurrentSendPrio = 0;
              //normal send
              DataToWrite = fragmentData;
              bySenderOutNibble = DataToWrite[0];
            }
            else
            {

              //normal send
              DataToWrite = fragmentData;
              bySenderOutNibble = DataToWrite[0];
            }
          }
        }
        else
        {
          //HOLD_ACK...
          bySenderOutNibble = (byte)MbxEnumerations.enmMBXCommunicationCommand.ACK_0;
        }
      }

      return true;
    }

    #endregion

    #region private EVENTS
    private void SendErrorEvent(MbxEnumerations.enmMBXError MBX_Error)
    {
      if (on_MBX_Evt != null)
      {
        on_MBX_Evt(new MailboxEvent(MbxEnumerations.enmMBXEventID.ERROR, (int)MBX_Error, null));
      }
    }

    private void SendMailboxStateEvent(MbxEnumerations.enmMBXState MBX_State)
    {
      if (on_MBX_Evt != null)
      {
        on_MBX_Evt(new MailboxEvent(MbxEnumerations.enmMBXEventID.STATE, (int)MBX_State, null));
      }
    }

    private void SendMessageEvent(MbxEnumerations.enmDirection Direction,
                                  MbxMessage Message)
    {
      if (on_MBX_Evt != null)
      {
        on_MBX_Evt(new MailboxEvent(MbxEnumerations.enmMBXEventID.MESSAGE, (int)Direction, Message));
      }
    }

    /// <summary>
    /// Copies the fragment bytes into a new MbxMessage(0, 0), so listeners never hold the Fragment
    /// itself. A null fragment gives an empty message.
    /// </summary>
    private void SendFragmentEvent(MbxEnumerations.enmDirection Direction, Fragment Fragment)
    {
      if (on_MBX_Evt != null)
      {
        MbxMessage msg;
        if(Fragment != null && Fragment.FragmentBytes != null)
        {
          msg = new MbxMessage(0, 0);
          foreach (byte b in Fragment.FragmentBytes)
          {
            msg.Enqueue(b);
          }
        }
        else
        {
          msg = new MbxMessage(0, 0);
        }
        on_MBX_Evt(new MailboxEvent(MbxEnumerations.enmMBXEventID.FRAGMENT, (int)Direction, msg));
      }
    }

    #endregion

    #region methods needed for connector interface impl

    /// <summary>
    /// receiving symbols from outside world
    /// </summary>
    /// <param name="Bytes">received Bytes from the underlying Channel</param>
    /// <returns>true if successful, false if not</returns>
    protected abstract bool ReadInputBytes(ref Byte[] Bytes);

    /// <summary>
    /// transmitting symbols to outside world
    /// </summary>
    /// <param name="Bytes">Bytes that has to be transmitted over the underlying Channel</param>
    /// <returns>true if successful, false if not</returns>
    protected abstract bool WriteOutputBytes(Byte[] Bytes);


    /// <summary>
    /// Establishes a connection to a server using the derived connection partner
    /// </summary>
    /// <returns>valid connection true, could not be established false </returns>
    protected abstract bool Connect();

    /// <summary>
    /// Disconnects from a server using the derived connection partner
    /// </summary>
    protected abstract void Disconnect();

    /// <summary>
    /// Checks whether the channel is already connected or if not
    /// </summary>
    /// <returns>true channel is connected, false channel is not connected </returns>
    protected abstract bool IsConnected();

    #endregion

  }//class mailboxBase

  #endregion

}
