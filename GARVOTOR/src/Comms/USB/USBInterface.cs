/*
 * Adapts a HID device, found by vendor and product id, as a physical interface. It splits outgoing
 * frames into reports and rebuilds incoming frames from them. Each report carries a header byte
 * whose low 6 bits give the fragment length (at most 63); bit 6 marks the first fragment and bit 7
 * the last. Reassembly state lives in rxFrame and waitForSof across DataReceived calls, and
 * connect and disconnect notifications are passed on as events.
 */
using System;
using System.Collections.Generic;
using UsbHid;
using UsbHid.USB.Classes.Messaging;

namespace Comms.USB
{
    public class USBInterface : IphyInterface
    {
        UsbHidDevice usbHidDevice;
        bool waitForSof = true;
        List<byte> rxFrame;
        public event FrameReceivedDelegate FrameReceived;
        public delegate void DeviceConnectedDelegate();
        public delegate void DeviceDisconnectedDelegate();
        public event DeviceConnectedDelegate DeviceConnected;
        public event DeviceDisconnectedDelegate DeviceDisconnected;
        public int vid { get; private set; }
        public int pid { get; private set; }
        public PhyType type { get; set; }

        public USBInterface(int vid, int pid)
        {
            this.type = PhyType.USB;
            this.vid = vid;
            this.pid = pid;
            usbHidDevice = new UsbHidDevice(vid, pid);
            usbHidDevice.DataReceived += this.DataReceived;
            usbHidDevice.OnConnected += this.OnConnected;
            usbHidDevice.OnDisConnected += this.OnDisConnected;
        }

        ~USBInterface()
        {
            usbHidDevice.DataReceived -= this.DataReceived;
            usbHidDevice.OnConnected -= this.OnConnected;
            usbHidDevice.OnDisConnected -= this.OnDisConnected;
            usbHidDevice.Disconnect();
        }

        public bool Open()
        {
            return usbHidDevice.Connect();
        }

        public void Close()
        {
            usbHidDevice.Disconnect();
        }

        void OnConnected()
        {
            if(DeviceConnected != null)
            {
                DeviceConnected();
            }
        }

        void OnDisConnected()
        {
            if (DeviceDisconnected != null)
            {
                DeviceDisconnected();
            }
        }

        void DataReceived(byte[] data)
        {
            byte[] frame = GetFrame(data);
            if (frame != null)
            {
                if(FrameReceived != null)
                    FrameReceived(frame, frame.Length);
            }
        }

        /// <summary>
        /// A 150-byte frame goes out as three reports with headers 0x7F (first, 63 bytes), 0x3F (63
        /// bytes) and 0x98 (last, 24 bytes). A frame of 63 bytes or less is a single report with
        /// both flags, and a length of 0 sends nothing. The 63-byte buffer is reused for every
        /// fragment.
        /// </summary>
        public void SendFrame(byte[] data, int length)
        {
            int index = 0;
            int cnt = length;
            byte[] msg = new byte[64 - 1];
            int fragLength;
            byte hdr = 0x40;

            while(cnt > 0)
            {
                if(cnt > 63)
                {
                    hdr |= (63);
                    fragLength = 63;
                }
                else
                {
                    hdr |= (byte)(0x80 | cnt);
                    fragLength = cnt;
                }
                Array.Copy(data, index, msg, 0, fragLength);
                index += fragLength;
                cnt -= fragLength;
                usbHidDevice.SendMessage(new CommandMessage(hdr, msg));
                hdr = 0;
            }
        }

        /// <summary>
        /// Expects the header at index 1 and fragment data from index 2. A report flagged first
        /// starts a new buffer, discarding any partial frame, and continuation reports are ignored
        /// until a first one arrives. The assembled bytes are returned when the last fragment is
        /// added; a report flagged both first and last yields a frame on its own.
        /// </summary>
        byte[] GetFrame(byte[] data)
        {
            int len = data[1] & 0x3F;
            bool isSOF = false, isEOF = false;

            // A length larger than the report holds is logged and the report dropped, leaving any
            // partial frame in place.
            if (len + 2 > data.Length)
            {
                DebugLog.SysLog.log(DebugLog.Severity.Error, "USB packet error");
                return null;
            }
            if ((data[1] & 0x40) == 0x40)
            {
                isSOF = true;
            }
            if ((data[1] & 0x80) == 0x80)
            {
                isEOF = true;
            }
            
            if(isSOF)
            {
                rxFrame = new List<byte>();
                for(int i = 0; i < len; i ++)
                {
                    rxFrame.Add(data[i + 2]);
                }
                waitForSof = false;
            }
            else
            {
                if(!waitForSof)
                {
                    for (int i = 0; i < len; i++)
                    {
                        rxFrame.Add(data[i + 2]);
                    }
                }
            }

            if(isEOF && !waitForSof)
            {
                waitForSof = true;
                return rxFrame.ToArray();
            }
            return null;
        }
    }
}
