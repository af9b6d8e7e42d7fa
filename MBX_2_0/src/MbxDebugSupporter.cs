/*
 * Turns the handshake bytes the mailbox writes and reads into readable text and sends it to the
 * debug trace, but only while output is switched on through SetDebugOutput. Each first byte is
 * decoded twice: its high nibble as the receiver side and its low nibble as the sender side. The
 * following byte is shown as the data value for length, mux and priority requests. An array equal
 * to the last one logged in the same direction is skipped, so a handshake repeated on every cycle
 * is printed only once until it changes.
 */
using System;
using System.Collections;
using System.Diagnostics;

namespace MBX_2_0
{
  //internal class for stuff that is needed for debugging purposes
  //like debug output and evaluation of binary content into readable handshake commands
  //that are used within the MBX  
  internal class MbxDebugSupporter
  {
    private byte[] m_lastDebugWrittenBytes = new byte[0];
    private byte[] m_lastDebugReadBytes = new byte[0];
    private bool m_bDebugOutput = false;

    public MbxDebugSupporter()
    {

    }
    public void SetDebugOutput(bool bNewState)
    {
      m_bDebugOutput = bNewState;
    }

    private string GetHandShakeByteReceiver(byte bval)
    {
      BitArray ba = new BitArray(new Byte[] { bval });

      string Output = "";

      // Bit 7 marks a data handshake, with bit 6 as the toggle and bits 4 to 5 as the channel; for
      // example, 0xB0 gives "Toggle: 0 Channel: 3".
      if (ba[7])
      {
        var toggle = ((bval & 0x40) >> 6);
        Output = "Toggle: " + toggle.ToString();
        Output = Output + " Channel: " + ((bval & 0x30) >> 4).ToString();
      }
      else
      {
        // Otherwise bits 4 to 6 select a command, and all eight possible values have a case.
        var Command = ((bval & 0x70) >> 4);
        string CommandStr = "";

        switch (Command)
        {
          case (0x00):
            CommandStr = "INVALID";
            break;
          case (0x01):
            CommandStr = "HOLD_ACK";
            break;
          case (0x02):
            CommandStr = "RESET_ACK";
            break;
          case (0x03):
            CommandStr = "PREPARE";
            break;
          case (0x04):
            CommandStr = "ACK_0";
            break;
          case (0x05):
            CommandStr = "NACK_0";
            break;
          case (0x06):
            CommandStr = "ACK_1";
            break;
          case (0x07):
            CommandStr = "NACK_1";
            break;
        }

        Output = "Command: " + CommandStr;
      }

      return Output;
    }

    private string GetHandShakeByteSender(byte bval, byte data)
    {
      BitArray ba = new BitArray(new Byte[] { bval });

      string Output = "";


      // Bit 3 marks data in the low nibble, with bit 2 as the toggle and bits 0 to 1 as the
      // channel; for example, 0x0D gives "Toggle: 1 Channel: 1".
      if (ba[3])
      {
        var toggle = ((bval & 0x04) >> 2);
        Output = "Toggle: " + toggle.ToString();
        Output = Output + " Channel: " + (bval & 0x03).ToString();
      }
      else
      {

        var Command = ((bval & 0x07));
        string CommandStr = "";

        switch (Command)
        {
          case (0x00):
            CommandStr = "INVALID";
            break;
          case (0x01):
            CommandStr = "HOLD_REQ";
            break;
          case (0x02):
            CommandStr = "RESET_REQ";
            break;
          case (0x03):
            CommandStr = "ERROR_REQ";
            break;
          // Only the length, mux and priority requests append the data byte to the text.
          case (0x04):
            CommandStr = "LEN_REQ";
            CommandStr = CommandStr + ": " + data.ToString();
            break;
          case (0x05):
            CommandStr = "NO_DATA_REQ";
            break;
          case (0x06):
            CommandStr = "MUX_REQ";
            CommandStr = CommandStr + ": " + data.ToString();
            break;
          case (0x07):
            CommandStr = "PRIO_REQ";
            CommandStr = CommandStr + ": " + data.ToString();
            break;
        }

        Output = "Command: " + CommandStr;
      }

      return Output;
    }

    private void MbxOutput(string strOutString)
    {

      // Configure trace output: create and register the text writer listener if not done yet 
      if (Debug.Listeners.Count == 0)   //we might have more because of other sw
      {
        // A console listener is added only when no listener is registered at all, so listeners set
        // up by other software are kept and repeated calls add no second one.
        Debug.Listeners.AddRange(new[] { new TextWriterTraceListener(Console.Out) });
      }

      string callerName = System.Reflection.Assembly.GetCallingAssembly().GetName().Name;

      Debug.WriteLine(callerName + ": " + strOutString);
    }

    public void LocalDebugOutput(byte [] WriteData)
    {
      if (!m_bDebugOutput)
        return;

      if (WriteData.Length <= 0)
        return;

      // Compared with the last written array through MbxHelper.ArrayEqual, so an unchanged
      // handshake is not logged again.
      if (MbxHelper.ArrayEqual(WriteData, m_lastDebugWrittenBytes))
        return;

      string localReceiver = GetHandShakeByteReceiver(WriteData[0]);
      string localSender = GetHandShakeByteSender(WriteData[0], 0);

      // With a single byte the sender text uses 0 as its data value.
      if (WriteData.Length > 1)
        localSender = GetHandShakeByteSender(WriteData[0], WriteData[1]);

      MbxOutput(String.Format("--> loc. Sender: {0}  || loc. Receiver {1}", localSender, localReceiver));

      m_lastDebugWrittenBytes = WriteData;
    }

    public void RemoteDebugOutput(byte [] ReadData)
    {
      if (!m_bDebugOutput)
        return;

      if (ReadData.Length <= 0)
        return;

      if (MbxHelper.ArrayEqual(ReadData, m_lastDebugReadBytes))
        return;


      string remoteSender = "";
      string remoteReceiver = "";

      if (ReadData.Length > 1)        
      {
        remoteSender = GetHandShakeByteSender(ReadData[0], ReadData[1]);
      }
      else
      {
        // Without a second byte, 0xFF is passed as the data value.
        remoteSender = GetHandShakeByteSender(ReadData[0], 0xFF);
      }

      remoteReceiver = GetHandShakeByteReceiver(ReadData[0]);
      
      MbxOutput(String.Format("<--rem. Sender: {0}  || rem. Receiver {1}", remoteSender, remoteReceiver));
      
      m_lastDebugReadBytes = ReadData;

    }


  }
}
