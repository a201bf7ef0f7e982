using System;

namespace Comms.Framing
{
  /// <summary>
  /// Consistent Overhead Byte Stuffing: each frame is sent without zero bytes and ends with a zero
  /// delimiter. GetFrame returns the decoded packet; a partial frame carries over to the next call.
  /// </summary>
  public class CobsProtocol : IframingProtocol
  {
    private const Int32 maxPacket = 2048;

    private Frame    rxFrame;
    private Frame    txFrame;
    private byte[]   rxBuf;
    private Int32    rxLength;

    public FramingType framingType
    {
      get;
    }

    public CobsProtocol()
    {
      framingType = FramingType.COBS;

      rxBuf = new byte[maxPacket + maxPacket / 254 + 2];
      rxFrame.data = new byte[rxBuf.Length];
      rxFrame.length = 0;

      txFrame.data = new byte[rxBuf.Length];
      txFrame.length = 0;

      rxLength = 0;
    }

    // Returns at each delimiter; an empty or corrupt frame, or no delimiter yet, gives length 0
    public Frame GetFrame(byte[] data, ref Int32 offset, Int32 length)
    {
      while (offset < length)
      {
        byte b = data[offset++];
        if (b == 0)
        {
          rxFrame.length = Decode(rxBuf, rxLength, rxFrame.data);
          rxLength = 0;
          return rxFrame;
        }
        if (rxLength >= rxBuf.Length)
        {
          rxLength = 0;
        }
        rxBuf[rxLength++] = b;
      }

      rxFrame.length = 0;
      return rxFrame;
    }

    public Frame BuildFrame(byte[] bytes, Int32 length)
    {
      Int32 codeIdx = 0;
      Int32 o = 1;
      byte code = 1;

      for (Int32 i = 0; i < length; i++)
      {
        if (bytes[i] == 0)
        {
          txFrame.data[codeIdx] = code;
          codeIdx = o++;
          code = 1;
        }
        else
        {
          txFrame.data[o++] = bytes[i];
          code++;
          if (code == 0xFF)
          {
            txFrame.data[codeIdx] = code;
            codeIdx = o++;
            code = 1;
          }
        }
      }
      txFrame.data[codeIdx] = code;
      txFrame.data[o++] = 0;
      txFrame.length = o;
      return txFrame;
    }

    // Returns the decoded length, or 0 if a code byte points past the end of the frame
    private Int32 Decode(byte[] src, Int32 length, byte[] dst)
    {
      Int32 i = 0;
      Int32 o = 0;

      while (i < length)
      {
        Int32 code = src[i++];
        if (i + code - 1 > length)
        {
          return 0;
        }
        for (Int32 k = 1; k < code; k++)
        {
          dst[o++] = src[i++];
        }
        if (code < 0xFF && i < length)
        {
          dst[o++] = 0;
        }
      }
      return o;
    }
  }
}
