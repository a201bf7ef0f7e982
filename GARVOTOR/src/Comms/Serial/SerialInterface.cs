/*
 * Wraps a System.IO.Ports serial port as a physical interface that sends and receives frames. Port
 * number, baud rate and format are held in properties and applied on each Open. The setters reopen
 * the port when it is already open, so changes take effect at once. Received bytes are cut into
 * frames by the optional framing protocol and raised through FrameReceived, and outgoing frames
 * are wrapped by the same protocol before writing.
 */
using System;
using System.IO.Ports;
using Comms.Framing;

namespace Comms.Serial
{
    public static class SerialUtil
    {
        public static string[] GetPortNames()
        {
            return SerialPort.GetPortNames();
        }
    }

    public class SerialInterface : IphyInterface
    {
        SerialPort comPort;
        byte[] rxBuf;
        public event FrameReceivedDelegate FrameReceived;
        public int port { get; private set; }
        public int baudrate { get; private set; }
        public Parity parity { get; private set; }
        public int dataBits { get; private set; }
        public StopBits stopBits { get; private set; }
        public PhyType type { get; set; }
        public IframingProtocol framingProtocol { get; set; }

        public SerialInterface(int port, int baudrate, IframingProtocol protocol)
        {
            this.port = port;
            this.baudrate = baudrate;
            rxBuf = new byte[1024];
            parity = Parity.None;
            this.dataBits = 8;
            this.stopBits = StopBits.One;
            this.framingProtocol = protocol;
            this.type = PhyType.SERIAL;
            comPort = new SerialPort();
        }

        ~SerialInterface()
        {
            this.Close();
        }

        /// <summary>
        /// Closes first if already open, then applies the settings; port 3 becomes "COM3". A
        /// failure to open is logged and reported only by the false return, and the data handler is
        /// attached only after a successful open.
        /// </summary>
        public bool Open()
        {
            if(comPort.IsOpen)
            {
                this.Close();
            }
            comPort.BaudRate = baudrate;
            comPort.DataBits = dataBits;
            comPort.Parity = parity;
            comPort.StopBits = stopBits;
            comPort.PortName = "COM" + port.ToString();
            try
            {
                comPort.Open();
                comPort.DataReceived += new SerialDataReceivedEventHandler(DataReceived);
            }
            catch(Exception ex)
            {
                Console.WriteLine("serial port exception source: {0}", ex.Source);
            }
            return comPort.IsOpen;
        }

        public void Close()
        {
            // A new delegate over the same method compares equal, so this removes the handler
            // added in Open.
            comPort.DataReceived -= new SerialDataReceivedEventHandler(DataReceived);
            comPort.Close();
        }

        public bool SetPort(int portNum)
        {
            this.port = portNum;

            if(comPort.IsOpen)
                return Open();
            return true;
        }

        public bool SetBaudrate(int baud)
        {
            this.baudrate = baud;

            if (comPort.IsOpen)
                return Open();
            return true;
        }

        public void SetFormat(Parity parity, int dataBits, StopBits stopBits)
        {
            this.parity = parity;
            this.dataBits = dataBits;
            this.stopBits = stopBits;
            if (comPort.IsOpen)
            {
                this.Open();
            }
        }

        /// <summary>
        /// Runs on the serial port's own event thread. Reads up to 1024 bytes; after an IOException
        /// num stays 0 and nothing is raised.
        /// </summary>
        void DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            int num = 0, cnt = 0;
            Frame frame;

            try
            {
                num = comPort.Read(rxBuf, 0, rxBuf.Length);
            }
            catch (System.IO.IOException except)
            {
                Console.WriteLine("IOException source: {0}", except.Source);
            }
            if (framingProtocol != null)
            {
                // GetFrame advances cnt through the read bytes, and a zero-length result means no
                // complete frame was found in what it consumed. Without a protocol the raw chunk
                // is raised as one frame.
                while (cnt < num)
                {
                    frame = framingProtocol.GetFrame(rxBuf, ref cnt, num);
                    if (frame.length > 0)
                    {
                        if (FrameReceived != null)
                            FrameReceived(frame.data, frame.length);
                    }
                }
            }
            else
            {
                if(FrameReceived != null)
                    FrameReceived(rxBuf, num);
            }
        }

        /// <summary>
        /// Frames are dropped silently while the port is closed.
        /// </summary>
        public void SendFrame(byte[] bytes, int length)
        {
            Frame frame;
            if (comPort.IsOpen)
            {
                if (framingProtocol != null)
                {
                    frame = framingProtocol.BuildFrame(bytes, length);
                    comPort.Write(frame.data, 0, frame.length);
                }
                else
                {
                    comPort.Write(bytes, 0, length);
                }
            }
        }
    }
}
