/*
 * Converts a header plus raw payload to and from a frame with a 10-byte header, the layout the
 * connection sends and expects. Byte 0 is the protocol version, and byte 1 packs the 6-bit command
 * with SendReply in bit 6 and isReply in bit 7. Bytes 2 to 5 hold the destination address and
 * bytes 6 to 9 the source address, least significant byte first, and the payload follows from byte
 * 10.
 */
using System;

namespace Comms.Packet
{
    public class PacketV1 : Ipacket
    {
        public struct Header
        {
            public int protocolVersion;
            public uint dstAddress;
            public uint srcAddress;
            public int command;
            public bool SendReply;  //flag
            public bool isReply;    //flag
        }

        public PacketV1()
        {
            header.protocolVersion = 1;
            header.dstAddress = 0;
            header.srcAddress = 0;
            header.command = 0;
            header.SendReply = false;
            header.isReply = false;
        }

        public Header header;
        public byte[] payload;

        /// <summary>
        /// maxLength is not consulted; the frame must hold 10 bytes plus the payload. Example:
        /// command 5 with SendReply set gives byte 1 = 0x45, and destination 0x12345678 is written
        /// as 78 56 34 12. Returns the number of bytes filled.
        /// </summary>
        public int Serialise(ref byte[] frame, int maxLength)
        {
            frame[0] = (byte)header.protocolVersion;
            frame[1] = (byte)(header.command & 0x3F);
            if (header.SendReply)
            {
                frame[1] |= (0x40);
            }
            if (header.isReply)
            {
                frame[1] |= (0x80);
            }
            frame[2] = (byte)header.dstAddress;
            frame[3] = (byte)(header.dstAddress >> 8);
            frame[4] = (byte)(header.dstAddress >> 16);
            frame[5] = (byte)(header.dstAddress >> 24);
            frame[6] = (byte)(header.srcAddress);
            frame[7] = (byte)(header.srcAddress >> 8);
            frame[8] = (byte)(header.srcAddress >> 16);
            frame[9] = (byte)(header.srcAddress >> 24);

            if(payload != null)
            {
                Array.Copy(payload, 0, frame, 10, payload.Length);
                return payload.Length + 10;
            }
            else
            {
                return 10;
            }
        }

        /// <summary>
        /// Fails for frames under 10 bytes or with a version other than 1, although the version
        /// field has already been overwritten by then. The payload is a new array of the remaining
        /// bytes, empty for an exact 10-byte frame.
        /// </summary>
        public bool Deserialise(byte[] frame, int length)
        {
            if (length < 10)
                return false;

            header.protocolVersion = frame[0];
            if (header.protocolVersion == 1)
            {
                header.command = frame[1] & 0x3F;
                if ((frame[1] & 0x40) == 0x40)
                {
                    header.SendReply = true;
                }
                else
                {
                    header.SendReply = false;
                }
                if ((frame[1] & 0x80) == 0x80)
                {
                    header.isReply = true;
                }
                else
                {
                    header.isReply = false;
                }
                header.dstAddress = (uint)frame[2];
                header.dstAddress |= ((uint)frame[3] << 8);
                header.dstAddress |= ((uint)frame[4] << 16);
                header.dstAddress |= ((uint)frame[5] << 24);
                header.srcAddress = (uint)frame[6];
                header.srcAddress |= ((uint)frame[7] << 8);
                header.srcAddress |= ((uint)frame[8] << 16);
                header.srcAddress |= ((uint)frame[9] << 24);
                payload = new byte[length - 10];
                Array.Copy(frame, 10, payload, 0, payload.Length);
                return true;
            }
            return false;
        }
    }
}
