/*
 * Wraps a list of fragment bytes together with an optional reference to the message it belongs to,
 * which stays null until it is set.
 */
using System;
using System.Collections.Generic;


namespace MBX_2_0
{

  internal class Fragment
  {
    /* Private Members*/
    private List<byte> m_arrBytes;
    private MbxMessage m_ParentMessage = null;

    public MbxMessage ParentMessage {
      get { return  m_ParentMessage; }
      set { m_ParentMessage = value; }
    }

    internal List<byte> FragmentBytes {
      get { return m_arrBytes; }
      set { m_arrBytes = value; }
    }

    public Fragment()
    {
      m_arrBytes = new List<byte>();
    }

    public Fragment(List<byte> Bytes)
    {
      // Keeps the caller's list itself, so changes made through either reference show up in both.
      m_arrBytes = Bytes;
    }

    public Fragment(Byte[] arrBytes)
    {
      m_arrBytes = new List<byte>(arrBytes);
    }

    /// <summary>
    /// Copy Constructor
    /// </summary>
    public Fragment(Fragment otherFragment)
    {
      // Builds a new list so the copy shares no bytes with the source; the parent message is not
      // carried over.
      m_arrBytes = new List<byte>();
      foreach (byte by in otherFragment.FragmentBytes)
      {
        FragmentBytes.Add(by);
      }

    }

  }
}
