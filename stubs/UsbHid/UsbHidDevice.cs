// Stand-in for the USB HID library that Comms.USB.USBInterface uses, which can't be had here.
// It holds only the members that the project calls and hands the HID reports on to HidSharp.
using System;
using System.Linq;
using System.Threading;
using HidSharp;
using UsbHid.USB.Classes.Messaging;

namespace UsbHid
{
    /// <summary>
    /// One HID device found by vendor and product id. Received input reports are raised whole:
    /// data[0] is the report id.
    /// </summary>
    public class UsbHidDevice
    {
        public delegate void DataReceivedDelegate(byte[] data);
        public delegate void ConnectionDelegate();

        public event DataReceivedDelegate DataReceived;
        public event ConnectionDelegate OnConnected;
        public event ConnectionDelegate OnDisConnected;

        readonly int vid;
        readonly int pid;
        HidDevice device;
        HidStream stream;

        public UsbHidDevice(int vid, int pid)
        {
            this.vid = vid;
            this.pid = pid;
        }

        public bool Connect()
        {
            if (stream != null)
                return true;
            device = DeviceList.Local.GetHidDevices(vid, pid).FirstOrDefault();
            if (device == null || !device.TryOpen(out stream))
                return false;
            stream.ReadTimeout = Timeout.Infinite;
            new Thread(Read) { IsBackground = true }.Start(stream);
            OnConnected?.Invoke();
            return true;
        }

        public void Disconnect()
        {
            HidStream s = Interlocked.Exchange(ref stream, null);
            if (s == null)
                return;
            s.Close();
            OnDisConnected?.Invoke();
        }

        public bool SendMessage(CommandMessage message)
        {
            HidStream s = stream;
            if (s == null)
                return false;
            byte[] report = new byte[Math.Max(device.GetMaxOutputReportLength(), message.MessageData.Length)];
            Array.Copy(message.MessageData, report, message.MessageData.Length);
            try
            {
                s.Write(report);
                return true;
            }
            catch (Exception)
            {
                Disconnect();
                return false;
            }
        }

        void Read(object state)
        {
            HidStream s = (HidStream)state;
            byte[] buf = new byte[device.GetMaxInputReportLength()];
            try
            {
                while (true)
                {
                    int n = s.Read(buf, 0, buf.Length);
                    if (n > 0)
                        DataReceived?.Invoke(buf.Take(n).ToArray());
                }
            }
            catch (Exception)
            {
                // The device was unplugged or the stream closed.
                if (stream == s)
                    Disconnect();
            }
        }
    }
}
