/*
 * Drives a test jig over the packet link inherited from GarvotorDevice. Request and setter methods
 * send numbered commands with the standard timeout, and replies come back through
 * TestJigReplyReceived. That handler decodes status, settings and client-description payloads into
 * the status, settings and client objects, then raises NewInfoReceived with the kind of data
 * decoded. The status poller is created at initialisation and is told of each well-formed status
 * reply. Replies are handled only outside bootloader mode and only when the device's product id is
 * TestJig.
 */
using System;
using Comms.Packet;
using Comms;
using DebugLog;

namespace GARVOTOR.Devices
{
    public class TestJigDevice : GarvotorDevice
    {
        /* Commands */
        private enum Command { getDescriptor = 2, getStatus = 10, getSettings, setInterface, setPower, setTrigger, setAnalogueMode, findClient };
        /* Data types available */
        public enum DataType { undefined = 0, loadedSettings, status, settings, descriptor, client };

        /* Status information */
        public class Status
        {
            /// <summary>
            /// Taken from bit 0 of the first status byte, so any other bits in that byte are
            /// ignored.
            /// </summary>
            public bool button;
            /// <summary>
            /// Read from payload bytes 1–4 of the status reply.
            /// </summary>
            public float temperature;
            /// <summary>
            /// Read from payload bytes 5–8 of the status reply, straight after temperature.
            /// </summary>
            public float analogueValue;
        }
        public Status status { get; private set; }

        /* Settings Information */
        public class Settings
        {
            /// <summary>
            /// These byte values are sent by SetInterface and read back from the getSettings reply.
            /// </summary>
            public enum SerialMode { RS232 = 0, RS485 };
            public enum AnalogueMode { voltage = 0, current };
            public int baudrate;
            public SerialMode serialMode;
            public AnalogueMode analogueMode;
            /// <summary>
            /// Holds the last value from SetPower or from a getSettings reply, whichever came
            /// later.
            /// </summary>
            public bool power;
            public bool triggerLevel;
        }
        public Settings settings { get; private set; }

        /* Client Information */
        public class Client
        {
            public int sn;
            public int pn;
            /// <summary>
            /// Cast from a 16-bit field without a range check, so it can hold a value DevicePid
            /// does not name.
            /// </summary>
            public DevicePid pid;
            public int config;
            public int firmwarePn;
            public int firmwareVersion;
        }
        public Client client { get; private set; }

        /* Documentation: All delegates should be defined in one place for enhanced code clarity */
        /* Delegate for Command Failed */
        public delegate void CmdFailedDelegate();
        public event CmdFailedDelegate CmdFailed;

        /* New Info Received Delegate */
        public delegate void NewInfoReceivedDelegate(DataType dataType);
        public event NewInfoReceivedDelegate NewInfoReceived;

        /* Auto pollers */
        public AutoPoller statusPoller;

        /// <summary>
        /// Both constructors run Initialise, so the status, settings and client objects and the
        /// reply handler exist whichever base constructor is used.
        /// </summary>
        public TestJigDevice(UInt32 dstAddress = 0x50BFFFF) : base(dstAddress)
        {
            Initialise();
        }
        public TestJigDevice(GarvotorDevice device) : base(device)
        {
            Initialise();
        }
        private void Initialise()
        {
            status = new Status();
            settings = new Settings();
            client = new Client();
            // No timeout handler is attached, unlike the ISS360 class.
            ReplyReceived += TestJigReplyReceived;
            // Keyed on getStatus. Only a status reply of the correct length calls
            // statusPoller.ReplyReceived.
            statusPoller = new AutoPoller(this, (int)Command.getStatus);
        }
        /* Action a reply */
        private void TestJigReplyReceived(Comms.Packet.Ipacket p)
        {
            // Bootloader replies are not decoded and no event is raised.
            if (mode == DeviceMode.Bootloader)
            {
                return;
            }
            int index = 0;
            DataType type = DataType.undefined;
            // A reply that is not a PacketV1 makes this cast throw.
            PacketV1 packet = (PacketV1)p;
            Command cmd = (Command)packet.header.command;

            // Replies from any other product id are ignored, and NewInfoReceived is not raised for
            // them.
            if (pid == DevicePid.TestJig)
            {
                switch (cmd)
                {
                    case Command.getDescriptor:
                        // No payload is read for a descriptor. Only the type is reported.
                        type = DataType.descriptor;
                        break;
                    case Command.getStatus:
                        // 9 bytes: one flags byte plus temperature and analogue floats.
                        if (PayloadLengthWrong(packet, 9))
                        {
                            // On a wrong length, type stays undefined and the poller is not
                            // notified.
                            Log.AddLine("Failed to read status, firmware version " + FirmwareVersionToString() + " is not compatabled with this software version");
                        }
                        else
                        {
                            // Cleared first, so a reply with bit 0 clear reads as not pressed.
                            status.button = false;
                            // Bit 0 of the first byte is the button.
                            if((packet.payload[index++] & 1) == 1)
                            {
                                status.button = true;
                            }
                            status.temperature = CommsMgr.GetfloatValue(packet.payload, ref index);
                            status.analogueValue = CommsMgr.GetfloatValue(packet.payload, ref index);
                            type = DataType.status;
                            statusPoller.ReplyReceived();
                        }
                        break;
                    case Command.getSettings:
                        // 8 bytes: baud 4, then serial mode, analogue mode, power and trigger.
                        if(packet.payload.Length >= 8)
                        {
                            settings.baudrate = CommsMgr.Get32BitValue(packet.payload, ref index);
                            // Mode bytes are cast without a check, so an unknown value becomes an
                            // unnamed enum value.
                            settings.serialMode = (TestJigDevice.Settings.SerialMode)packet.payload[index++];
                            settings.analogueMode = (TestJigDevice.Settings.AnalogueMode)packet.payload[index++];
                            // Any nonzero byte reads as true.
                            settings.power = packet.payload[index++] == 0?false:true;
                            settings.triggerLevel = packet.payload[index++] == 0?false:true;
                            type = DataType.settings;
                        }
                        break;
                    case Command.findClient:
                        // 14 bytes: sn, pn and pid at 16 bits, config at 32, then firmware part
                        // number and version at 16. Shorter replies leave client unchanged and
                        // report undefined.
                        if(packet.payload.Length >= (2 + 2 + 2 + 4 + 2 + 2))
                        {
                            // All six reads share index, so the field order must match the reply
                            // layout exactly.
                            client.sn = CommsMgr.Get16BitValue(packet.payload, ref index);
                            client.pn = CommsMgr.Get16BitValue(packet.payload, ref index);
                            client.pid = (DevicePid)CommsMgr.Get16BitValue(packet.payload, ref index);
                            client.config = CommsMgr.Get32BitValue(packet.payload, ref index);
                            client.firmwarePn = CommsMgr.Get16BitValue(packet.payload, ref index);
                            client.firmwareVersion = CommsMgr.Get16BitValue(packet.payload, ref index);
                            type = DataType.client;
                        }
                        break;
                }
                // Raised for every reply from a TestJig, including unrecognised commands, which
                // report undefined.
                if(NewInfoReceived != null)
                {
                    NewInfoReceived(type);
                }
            }
        }
        /* Request status packet */
        public void GetStatus()
        {
            SendMsg((int)Command.getStatus, stdTimeout, null);
        }
        /* Set power */
        public void SetPower(bool onOff)
        {
            byte[] data = new byte[1];

            data[0] = 0;
            // The local setting is updated before sending, so it shows the request even if the
            // command fails.
            settings.power = onOff;
            // On sends 1 and off sends 0.
            if(onOff)
            {
                data[0] = 1;
            }
            SendMsg((int)Command.setPower, stdTimeout, data);
        }
        /* Set mode */
        public void SetAnalogueMode(Settings.AnalogueMode mode)
        {
            byte[] data = new byte[1];
            // The enum value is sent as one byte: voltage 0, current 1.
            data[0] = (byte)mode;
            settings.analogueMode = mode;
            SendMsg((int)Command.setAnalogueMode, stdTimeout, data);
        }
        /* Set trigger */
        public void SetTrigger(bool onOff)
        {
            byte[] data = new byte[1];

            data[0] = 0;
            settings.triggerLevel = onOff;
            if (onOff)
            {
                data[0] = 1;
            }
            SendMsg((int)Command.setTrigger, stdTimeout, data);
        }

        /* Set interface */
        public void SetInterface(Settings.SerialMode mode, int baudrate)
        {
            // One mode byte plus a 4-byte baud rate.
            byte[] data = new byte[5];
            // Byte 0 is the mode and bytes 1–4 the baud rate.
            int index = 1;
            data[0] = (byte)mode;
            settings.serialMode = mode;
            settings.baudrate = baudrate;
            // Pack32BitValue moves index from 1 to 5, filling the 5-byte buffer exactly.
            CommsMgr.Pack32BitValue(baudrate, data, ref index);

            SendMsg((int)Command.setInterface, stdTimeout, data);
        }

        /* Find client */
        public void FindClient()
        {
            // The reply to this empty request is decoded into client by the findClient case.
            SendMsg((int)Command.findClient, stdTimeout, null);
        }

        /* Request Settings packet */
        public void GetSettings()
        {
            SendMsg((int)Command.getSettings, stdTimeout, null);
        }

        /* Load default settings */
        public void LoadDefaultSettings()
        {
            // Only baud rate and serial mode are reset. Analogue mode, power and trigger keep
            // their values.
            settings.baudrate = 9600;
            settings.serialMode = Settings.SerialMode.RS232;
            /* Flag new data */
            if (NewInfoReceived != null)
            {
                // Signals a local change only. Nothing is sent to the jig.
                NewInfoReceived(DataType.loadedSettings);
            }
        }
    }
}
