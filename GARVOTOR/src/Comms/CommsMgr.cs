/*
 * CommsMgr hands out connections over USB HID, serial or network links, and packs and unpacks
 * little-endian values in byte buffers. It keeps a static list of shared connections. The USB and
 * serial getters return an entry from that list when one matches, so a connection is reused only
 * after it has been passed to ShareConnection. UnShareConnection removes one entry and closes the
 * connection once none is left. The pack and unpack helpers move a caller's offset by ref, so
 * calls made one after another read or write fields that follow each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using Comms.USB;
using Comms.Serial;
using Comms.Network;
using Comms.Packet;
using Comms.Framing;

namespace Comms
{
    public static class CommsMgr
    {
        /// <summary>
        /// Starts at 1, so the first source address handed out is 2.
        /// </summary>
        static int deviceCreateCount;
        /// <summary>
        /// Duplicates are allowed, and UnShareConnection treats the number of entries as the number
        /// of sharers.
        /// </summary>
        static List<Connection> sharedConnections;

        static CommsMgr()
        {
            sharedConnections = new List<Connection>();
            deviceCreateCount = 1;
        }

        public static int GetNextSrcAddress()
        {
            // Pre-increment returns the counter after the step, so calls return 2, 3, 4 in turn.
            return ++deviceCreateCount;
        }

        public static int GetFirstPortNum()
        {
            string[] portNames;

            portNames = SerialPort.GetPortNames();
            // With no serial ports present the result is 0, and that is also what a name without
            // digits gives.
            if (portNames.Length > 0)
            {
                // Takes only the digits, so "COM3" gives 3.
                return CommsMgr.StrToInt(portNames[0]);
            }
            return 0;
        }

        public static Connection GetUsbConnection(int vid, int pid)
        {
            // Returns a shared connection for the same VID and PID if one exists; otherwise a new,
            // unshared, unopened one.
            foreach (Connection conn in sharedConnections)
            {
                // The type tag is checked first, so only interfaces tagged USB are cast.
                if (conn.phyInterface.type == PhyType.USB)
                {
                    USBInterface usbIface = (USBInterface)conn.phyInterface;
                    if (usbIface.vid == vid && usbIface.pid == pid)
                        return conn;
                }
            }
            // Later calls find this connection only once it has been passed to ShareConnection.
            return new Connection(new USBInterface(vid, pid));
        }

        /// <summary>
        /// Network connections are never looked up among shared ones; each call makes a new one.
        /// </summary>
        public static Connection GetNetworkConnection()
        {
            return new Connection(new NetworkInterface(new CobsProtocol()));
        }

        public static Connection GetSerialConnection(int port, int baudrate, Parity parity, int dataBits, StopBits stopBits, FramingType protocol)
        {
            SerialInterface iface;

            foreach(Connection conn in sharedConnections)
            {
                if (conn.phyInterface.type == PhyType.SERIAL)
                {
                    iface = (SerialInterface)conn.phyInterface;
                    // A shared serial connection is matched by port number only, so its baud rate
                    // and format win over the arguments given.
                    if (iface.port == port)
                        return conn;
                }
            }
            // Any FramingType other than COBS or NMEA passes null as the framer.
            switch(protocol)
            {
                case FramingType.COBS:
                    iface = new SerialInterface(port, baudrate, new CobsProtocol());
                    break;
                case FramingType.NMEA:
                    iface = new SerialInterface(port, baudrate, new NmeaProtocol());
                    break;
                default:
                    iface = new SerialInterface(port, baudrate, null);
                    break;
            }
            // The format is set only on a newly built interface, never on a shared one returned
            // above.
            iface.SetFormat(parity, dataBits, stopBits);
            return new Connection(iface);
        }

        public static void ShareConnection(Connection connection)
        {
            sharedConnections.Add(connection);
        }

        public static bool IsConnectionShared(Connection connection)
        {
            return sharedConnections.Contains(connection);
        }

        /// <summary>
        /// The connection is closed only once no shared entry for it remains; if it was added more
        /// than once it stays open.
        /// </summary>
        public static bool UnShareConnection(Connection connection)
        {
            // Remove takes out only the first matching entry and returns false when there was
            // none. Close still runs in that case. Example: a connection shared twice stays open
            // after the first call and closes on the second.
            bool retVal = sharedConnections.Remove(connection);

            if(!sharedConnections.Contains(connection))
            {
                connection.Close();
                Console.WriteLine("Connection closed");
            }

            return retVal;
        }

        public static int GetConnectionBaudrate(Connection connection)
        {
            // A null connection and a non-serial one both give 0, so 0 also means "no serial
            // connection".
            if (connection != null && connection.phyInterface.type == PhyType.SERIAL)
            {
                return ((SerialInterface)connection.phyInterface).baudrate;
            }
            return 0;
        }

        public static int GetConnectionPort(Connection connection)
        {
            if (connection != null && connection.phyInterface.type == PhyType.SERIAL)
            {
                return ((SerialInterface)connection.phyInterface).port;
            }
            return 0;
        }

        public static int StrToInt(string str)
        {
            int val = 0;

            // Null, empty or whitespace input gives 0.
            if (!String.IsNullOrWhiteSpace(str))
            {
                string num = "";

                // All non-digit characters are dropped, so "A1B2" gives 12; too many digits make
                // Int32.Parse throw.
                foreach(char ch in str.ToCharArray())
                {
                    if (ch >= '0' && ch <= '9')
                        num += ch;
                }

                if(num.Length > 0)
                    val = Int32.Parse(num);
            }
            return val;
        }

        /// <summary>
        /// Values are little endian: bytes 0x34, 0x12 give 0x1234.
        /// </summary>
        public static int Get16BitValue(byte[] data, ref int offset)
        {
            int val;

            // No sign extension happens here, so the result ranges from 0 to 65535 and the offset
            // advances by 2.
            val = data[offset++];
            val |= data[offset++] << 8;
            return val;
        }

        public static int Get32BitValue(byte[] data, ref int offset)   //unpack a 32bit value from encoded message
        {
            int val;

            // The byte shifted by 24 sets the sign bit, so bytes FF FF FF FF give -1.
            val = data[offset++];
            val |= data[offset++] << 8;
            val |= data[offset++] << 16;
            val |= data[offset++] << 24;
            return val;
        }

        /// <summary>
        /// Reads the eight bytes that Pack64BitValue writes.
        /// </summary>
        public static Int64 Get64BitValue(byte[] data, ref int offset)
        {
            Int64 val;

            val = data[offset++];
            // Each byte is cast to Int64 before the shift because an int shift uses only the low
            // five bits of the count. Without the cast, << 32 would act as << 0.
            val |= (Int64)data[offset++] << 8;
            val |= (Int64)data[offset++] << 16;
            val |= (Int64)data[offset++] << 24;
            val |= (Int64)data[offset++] << 32;
            val |= (Int64)data[offset++] << 40;
            val |= (Int64)data[offset++] << 48;
            val |= (Int64)data[offset++] << 56;
            return val;
        }

        public static float GetfloatValue(byte[] data, ref int offset)
        {
            // A one-element array is used because Buffer.BlockCopy copies only between arrays of
            // primitive types.
            float[] retVal = new float[1];

            // Copies the raw bytes in machine byte order; NaN and infinity are read as 0.
            Buffer.BlockCopy(data, offset, retVal, 0, 4);
            offset += 4;
            if(float.IsNaN(retVal[0]) || float.IsInfinity(retVal[0]))
                retVal[0] = 0;
            return retVal[0];
        }

        public static double GetdoubleValue(byte[] data, ref int offset)
        {
            double[] retVal = new double[1];

            // This works like GetfloatValue over eight bytes: machine byte order, and NaN or
            // infinity read as 0.
            Buffer.BlockCopy(data, offset, retVal, 0, 8);
            offset += 8;
            if (Double.IsNaN(retVal[0]) || Double.IsInfinity(retVal[0]))
                retVal[0] = 0;
            return retVal[0];
        }

        public static void Pack16BitValue(int val, byte[] data, ref int offset)
        {
            // Only the low 16 bits are kept, so 0x12345 writes 0x45 and then 0x23.
            data[offset++] = (byte)(val);
            data[offset++] = (byte)(val >> 8);
        }

        public static void Pack32BitValue(int val, byte[] data)
        {
            // The offset starts at 0 and is local, so the caller never sees where writing ended.
            int offset = 0;
            Pack32BitValue(val, data, ref offset);
        }

        public static void Pack32BitValue(int val, byte[] data, ref int offset)
        {
            data[offset++] = (byte)(val);
            data[offset++] = (byte)(val >> 8);
            data[offset++] = (byte)(val >> 16);
            data[offset++] = (byte)(val >> 24);
        }

        public static void Pack64BitValue(Int64 val, byte[] data, ref int offset)
        {
            // The bytes are written low first, in the same order Get64BitValue reads them.
            data[offset++] = (byte)(val);
            data[offset++] = (byte)(val >> 8);
            data[offset++] = (byte)(val >> 16);
            data[offset++] = (byte)(val >> 24);
            data[offset++] = (byte)(val >> 32);
            data[offset++] = (byte)(val >> 40);
            data[offset++] = (byte)(val >> 48);
            data[offset++] = (byte)(val >> 56);
        }

        public static void PackFloat(float val, byte[] data, ref int offset)
        {
            // The bytes go out in machine byte order, matching GetfloatValue. A NaN or infinity
            // written here reads back as 0.
            float[] source = new float[] {val};

            Buffer.BlockCopy(source, 0, data, offset, 4);
            offset += 4;
        }
    }
}
