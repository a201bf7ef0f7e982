/*
 * Drives a sonar head over the packet link. Public methods build command payloads and hand them to
 * SendMsg, and ISS360ReplyReceived decodes each reply into the status, settings, setup, image line
 * or ADC objects held here, then raises NewInfoReceived with the kind of data that changed.
 * Initialise, run by both constructors, creates these holders, hooks the reply and timeout
 * handlers, and builds the AHRS helper and the status and image pollers from the command codes. A
 * sonar line may arrive over several packets and is stitched into one reused buffer until its byte
 * count is reached. Settings can also be saved to or loaded from a config file, or reset to
 * defaults, and these only change the local object.
 */
using System;
using System.Collections.Generic;
using DebugLog;
namespace GARVOTOR.Devices
{
    public class ISS360Device : GarvotorDevice
    {
        /* Commands */
        private enum Command {getDescriptor = 2, getStatus = 10, getImuData, getSettings, setSettings, getImuCal, setGyroBias, setAccelBias, setMagBias,
                /// <summary>
                /// Members after an explicit value take the next number, so getImuData is 11
                /// through homeHead at 22 and getSonarData at 23, and setMotorPower is 28;
                /// inserting or reordering a member changes the codes sent on the wire.
                /// </summary>
                autoAccelBias, autoGyroBias, getSetup, setSetup, homeHead, getSonarData, getAdcBuf = 27, setMotorPower}
        /* Data types available */
        public enum DataType {undefined = 0, loadedSettings, status, imuData, imuCal, settings, descriptor, setup, adcWaveForm, getSonarData, xcData, energyData};

        /// <summary>
        /// Bytes of the current sonar line received so far; it is reset by a packet flagged first
        /// and compared against imageLine.length to decide when the line is complete.
        /// </summary>
        int bytesSaved;
        /// <summary>
        /// Used both to decode ranges in a getSetup reply and to encode them in SetSetup, so
        /// changing it between the two changes the range sent back to the device.
        /// </summary>
        public float speedOfSound;

        /* Status information */
        public class Status
        {
            /// <summary>
            /// Only the quaternion and buffer level are filled by a status reply; heading, pitch
            /// and roll are zeroed in Initialise and not written by the reply decoder.
            /// </summary>
            public float heading, pitch, roll;
            public float q0, q1, q2, q3;
            public int bufferLevel;
        }
        public Status status {get; private set;}

        /* Settings Information */
        public class Settings
        {
            public enum SerialMode {RS232 = 0, RS485, RS485Term};
            public int baudrate;
            public SerialMode serialMode;
            public uint ipAddress;
            public uint netMask;
            public bool useDhcp;
            public bool orientationHorizontal;
            public bool orientationInverted;
            public float headingOffset;
            public float pitchOffset;
            public float rollOffset;
        }
        public Settings settings {get; private set;}

        /* Setup Information */
        public class Setup
        {
            public bool running;
            public int id;
            public float maxRange;
            public float minRange;
            public int startFrequency;
            public int endFrequency;
            public int txPulseWidthUs;
            public int txPulseAmplitude;
            public bool stepClockwies;
            /// <summary>
            /// These three angles hold the raw 32-bit count times 0.028125, and SetSetup divides
            /// them by the same factor when sending.
            /// </summary>
            public double stepSize;
            public double sectorStart;
            public double sectorSize;
            public bool flybackMode;
            public int imageDataPoint;
            public int compressionMode;
            public int compressionMax;
            public int compressionMin;
        }
        public Setup setup { get; private set; }

        /* Image Line */
        /* this message will be sent by the device with every line of sonar image */
        public class ImageLine
        {
            public float angle;
            public int dataType;
            public int timeMs;		/* Time taken to capture data from TX pulse */
            public int length;		/* Actual length in bytes */
            public float minRange;
            public float maxRange;
            /// <summary>
            /// Holds one byte per element for data type 1, otherwise one 16-bit sample per element;
            /// Initialise sizes it at 1000 elements and the sonar decoder refuses packets that
            /// would run past that.
            /// </summary>
            public int[] data;
        }
        /// <summary>
        /// The same object and array are reused for every line, so a NewInfoReceived handler sees
        /// data that the next getSonarData reply overwrites.
        /// </summary>
        public ImageLine imageLine;

        /* TVG Capture */
        public List<Int16> adcData;
        public List<Int32> xcData;
        public List<float> energyData;

        /* Ahrs object */
        public Ahrs ahrs;

        /* Documentation: All delegates should be defined in one place for enhanced code clarity */
        /* Delegate for Command Failed */
        public delegate void CmdFailedDelegate();
        public event CmdFailedDelegate CmdFailed;

        /* New Info Received Delegate */
        public delegate void NewInfoReceivedDelegate(DataType dataType);
        /// <summary>
        /// Raised after each reply decoded for an ISS360 and after loading or defaulting settings,
        /// with the DataType that changed or undefined.
        /// </summary>
        public event NewInfoReceivedDelegate NewInfoReceived;

        /* Auto pollers */
        public AutoPoller statusPoller, imagePoller;

        /// <summary>
        /// Both constructors run Initialise, so every holder, poller and reply handler exists
        /// before any reply is processed.
        /// </summary>
        public ISS360Device(UInt32 dstAddress = 0xFFFFFFFF) : base(dstAddress)
        {
            Initialise();
        }
        public ISS360Device(GarvotorDevice device) : base(device)
        {
            Initialise();
        }
        private void Initialise()
        {
            speedOfSound = 1482F;
            status = new Status();
            settings = new Settings();
            setup = new Setup();
            imageLine = new ImageLine();
            imageLine.data = new int[1000];
            adcData = new List<Int16>();
            xcData = new List<Int32>();
            energyData = new List<float>();
            // The AHRS helper receives this device's command codes so it can build and recognise
            // its own IMU requests and replies.
            ahrs = new Ahrs(this, (int)Command.getImuData, (int)Command.getImuCal, (int)Command.setGyroBias, (int)Command.setAccelBias, (int)Command.setMagBias, (int)Command.autoAccelBias, (int)Command.autoGyroBias);
            ReplyReceived += ISS360ReplyReceived;
            ReplyTimeOut += ISS360ReplyTimeOut;
            /* Initiliase vars */
            status.heading = 0; status.pitch = 0; status.roll = 0;
            status.q0 = 0; status.q1 = 0; status.q2 = 0; status.q3 = 0;
            // Each poller is given the command it repeats; the reply decoder calls ReplyReceived
            // on it when that command's reply arrives.
            statusPoller = new AutoPoller(this, (int)Command.getStatus);
            imagePoller = new AutoPoller(this, (int)Command.getSonarData);
       }
        private void ISS360ReplyTimeOut(Comms.Packet.Ipacket packetx, int timeout)
        {
            /* Flag if failed loading settings */
            Comms.Packet.PacketV1 packet = (Comms.Packet.PacketV1)packetx;
            // Only a timed-out setSettings is logged; timeouts for every other command pass
            // silently here.
            if (packet.header.command == (int)Command.setSettings)
            {
                Log.AddLine("Warning: settings failed to update");
            }
        }
        /* Action a reply */
        private void ISS360ReplyReceived(Comms.Packet.Ipacket packetx)
        {
            // In bootloader mode every reply is ignored, so no data is updated and NewInfoReceived
            // is not raised.
            if(mode == DeviceMode.Bootloader)
            {
                return;
            }
            int n;
            // Stays undefined for replies that change nothing here, and is still passed to
            // NewInfoReceived.
            DataType type = DataType.undefined;
            // Read cursor into the payload, advanced by each Get call through ref so fields are
            // read in sequence.
            int index = 0;

            Comms.Packet.PacketV1 packet = (Comms.Packet.PacketV1)packetx;
            Command cmd = (Command)packet.header.command;

            // Replies are only decoded when the device reports the ISS360 product identifier.
            if (pid == DevicePid.ISS360)
            {
                /* Process AHRS replys */
                ahrs.ProcessReply(packet.header.command, packet.payload);

                // Every reply is passed to the AHRS helper first, including those also handled
                // below; the switch then decodes this device's own commands.
                switch (cmd)
                {
                case Command.getDescriptor:
                    type = DataType.descriptor;
                    break;
                case Command.getStatus:
                    // 18 bytes is four 4-byte quaternion floats plus one 16-bit buffer level; a
                    // wrong length leaves status untouched and the poller is not told.
                    if (!PayloadLengthWrong(packet, 18))
                    {
                        status.q0 = Comms.CommsMgr.GetfloatValue(packet.payload, ref index);
                        status.q1 = Comms.CommsMgr.GetfloatValue(packet.payload, ref index);
                        status.q2 = Comms.CommsMgr.GetfloatValue(packet.payload, ref index);
                        status.q3 = Comms.CommsMgr.GetfloatValue(packet.payload, ref index);
                        status.bufferLevel = Comms.CommsMgr.Get16BitValue(packet.payload, ref index);
                        type = DataType.status;
                        statusPoller.ReplyReceived();
                    }
                    break;
                case Command.getImuData:
                    type = DataType.imuData;
                    break;
                case Command.getSettings:
                    // 26 bytes is baud rate 4, serial mode 1, IP 4, netmask 4, flags 1 and three
                    // 4-byte offsets.
                    if (!PayloadLengthWrong(packet, 26))
                    {
                        settings.baudrate = Comms.CommsMgr.Get32BitValue(packet.payload, ref index);
                        settings.serialMode = (ISS360Device.Settings.SerialMode)packet.payload[index++];
                        settings.ipAddress = (uint)Comms.CommsMgr.Get32BitValue(packet.payload, ref index);
                        settings.netMask = (uint)Comms.CommsMgr.Get32BitValue(packet.payload, ref index);
                        // One flags byte: bit 0 DHCP, bit 1 horizontal, bit 2 inverted, the same
                        // bits SetSettings packs; index moves past it only after all three are
                        // read.
                        settings.useDhcp = ((packet.payload[index] & 1) == 1) ? true : false;
                        settings.orientationHorizontal = ((packet.payload[index] & 2) == 2) ? true : false;
                        settings.orientationInverted = ((packet.payload[index] & 4) == 4) ? true : false;
                        index++;
                        settings.headingOffset = Comms.CommsMgr.GetfloatValue(packet.payload, ref index);
                        settings.pitchOffset = Comms.CommsMgr.GetfloatValue(packet.payload, ref index);
                        settings.rollOffset = Comms.CommsMgr.GetfloatValue(packet.payload, ref index);
                        type = DataType.settings;
                    }
                    break;
                case Command.setSettings:
                    // The acknowledgement only logs, so type stays undefined.
                    Log.AddLine("Settings updated");
                    break;
                case Command.getImuCal:
                    type = DataType.imuCal;
                    break;
                case Command.getSetup:
                    // Fields are read in the 42-byte order SetSetup packs them.
                    setup.running = packet.payload[index++] == 0 ? false : true;
                    setup.id = packet.payload[index++];
                    // The 32-bit value is scaled by a millionth and by half the speed of sound;
                    // for example 20000 gives 0.02 × 741 = 14.82 with the default 1482.
                    setup.maxRange = speedOfSound * 0.5f * (Comms.CommsMgr.Get32BitValue(packet.payload, ref index) / 1000000.0f);
                    setup.minRange = speedOfSound * 0.5f * (Comms.CommsMgr.Get32BitValue(packet.payload, ref index) / 1000000.0f);
                    setup.startFrequency = Comms.CommsMgr.Get32BitValue(packet.payload, ref index);
                    setup.endFrequency = Comms.CommsMgr.Get32BitValue(packet.payload, ref index);
                    setup.txPulseWidthUs = Comms.CommsMgr.Get16BitValue(packet.payload, ref index);
                    setup.txPulseAmplitude = packet.payload[index++];
                    setup.stepClockwies = packet.payload[index++] == 0 ? false : true;
                    // 0.028125 is the reciprocal of 400/11.25 used in SetSetup; a count of 320
                    // gives 9.0.
                    setup.stepSize = 0.028125 * Comms.CommsMgr.Get32BitValue(packet.payload, ref index);
                    setup.sectorStart = 0.028125 * Comms.CommsMgr.Get32BitValue(packet.payload, ref index);
                    setup.sectorSize = 0.028125 * Comms.CommsMgr.Get32BitValue(packet.payload, ref index);
                    setup.flybackMode = packet.payload[index++] == 0 ? false : true;
                    setup.imageDataPoint = Comms.CommsMgr.Get16BitValue(packet.payload, ref index);
                    setup.compressionMode = packet.payload[index++];
                    setup.compressionMax = Comms.CommsMgr.Get16BitValue(packet.payload, ref index);
                    setup.compressionMin = Comms.CommsMgr.Get16BitValue(packet.payload, ref index);
                    type = DataType.setup;
                    break;

                case Command.getSonarData:
                    // A payload shorter than the 6-byte header is not decoded, but the image
                    // poller is still told a reply came.
                    if(packet.payload.Length >= 6)
                    {
                        // The first header word carries the data type in its top two bits and the
                        // angle count in its low 14 bits.
                        int angle = Comms.CommsMgr.Get16BitValue(packet.payload, ref index);
                        int dataType = angle >> 14;
                        angle &= 0x3fff;
                        // Bit 14 flags the first packet of a line; the low 14 bits are the line's
                        // total byte count on a first packet and this packet's byte offset
                        // otherwise, halved into the element index ptr. For example offset 201
                        // gives ptr 100 and odd 1.
                        int lineLength = Comms.CommsMgr.Get16BitValue(packet.payload, ref index);
                        int first = (lineLength >> 14)&1;
                        lineLength &= 0x3fff;
                        imageLine.timeMs = Comms.CommsMgr.Get16BitValue(packet.payload, ref index);
                        imageLine.angle = angle * 0.028125f;
                        imageLine.dataType = dataType;
                        // Data bytes in this packet after the 6-byte header.
                        int length = packet.payload.Length - 6;
                        // Ranges come from the last decoded setup, so they are only meaningful
                        // once a getSetup reply has been processed.
                        imageLine.minRange = setup.minRange;
                        imageLine.maxRange = setup.maxRange;
                        int ptr = lineLength/2;
                        if (first != 0)
                        {
                            bytesSaved = 0;
                            imageLine.length = lineLength;
                            ptr = 0;
                        }
                        // A 16-bit packet that starts at an odd byte offset first completes the
                        // high byte of the element the last packet left half filled.
                        int odd = (first != 0) ? 0 : (lineLength & 1);
                        // Elements this packet fills. Type 1 uses one per byte; otherwise two
                        // bytes per element, rounded up and counting a half-filled first one, so
                        // 201 bytes need 101 elements.
                        int needed = (imageLine.dataType == 1) ? length : ((length + odd) / 2) + ((length + odd) & 1);
                        // An overflowing packet is dropped and its bytes are not added to
                        // bytesSaved, so that line is not reported complete.
                        if (ptr + needed > imageLine.data.Length)
                        {
                            Log.AddLine("Warning: sonar image line exceeds buffer size");
                        }
                        else if(imageLine.dataType == 1)
                        {
                            // Array.Copy widens each byte into its own int element.
                            Array.Copy(packet.payload, 6, imageLine.data, ptr, length);
                            bytesSaved += length;
                        }
                        else
                        {
                            if(odd == 1)
                            {
                                // ORs the high byte into an element whose low byte the previous
                                // packet stored.
                                imageLine.data[ptr++] |= packet.payload[index++]<<8;
                            }
                            // Each whole byte pair after any leading odd byte fills one element.
                            for (n = 0; n < (length - odd) / 2; n++)
                            {
                                imageLine.data[n + ptr] =  (UInt16)Comms.CommsMgr.Get16BitValue(packet.payload, ref index);
                            }
                            // A trailing unpaired byte is stored as the low part of the next
                            // element, which the following packet's odd step completes.
                            if (((length - odd) & 1) == 1 && index < packet.payload.Length)
                            {
                                imageLine.data[ptr + ((length - odd) / 2)] = packet.payload[index++];
                            }
                            bytesSaved += length;
                        }

                        // The line is complete when the bytes counted reach the total from the
                        // first packet, for example 300 then 100 bytes for a 400-byte line.
                        if(imageLine.length == bytesSaved)
                        {
                            /* Was 8bit so move to half the size since they will be stored in bytes */
                            if (imageLine.dataType == 0)
                            {
                                // For data type 0 the byte count becomes an element count, so 400
                                // bytes give length 200; other types keep the byte count.
                                imageLine.length /= 2;
                            }
                            type = DataType.getSonarData;
                        }
                    }
                    // The poller is told on every getSonarData reply, whether or not the line is
                    // complete.
                    imagePoller.ReplyReceived();
                    break;
                case Command.getAdcBuf:
                    // The buffer is replaced on each reply with payload length / 2 signed 16-bit
                    // samples; a 9-byte payload gives 4 samples and drops the last byte.
                    adcData.Clear();
                    for (n = 0; n < packet.payload.Length / 2; n++)
                    {
                        Int16 val = (Int16)Comms.CommsMgr.Get16BitValue(packet.payload, ref index);
                        adcData.Add(val);
                    }
                    type = DataType.adcWaveForm;
                    break;
                }
                if (NewInfoReceived != null)
                {
                    NewInfoReceived(type);
                }
            }
        }
        /* Test motor */
        public void TestMotor()
        {
            // The single payload byte selects the operation on the getAdcBuf command; this one
            // sends 8 with a zero timeout, as SetSettings does when no confirmation is wanted.
            byte [] data = new byte[1];
            data[0] = 8;
            SendMsg((int)Command.getAdcBuf, 0, data);
        }
        /* Ping test */
        public void Ping()
        {
            // Same getAdcBuf command with selector byte 1 and zero timeout.
            byte [] data = new byte[1];
            data[0] = 1;
            SendMsg((int)Command.getAdcBuf, 0, data);
        }
        /* TVG test */
        public void TestTvg()
        {
            // Same getAdcBuf command with selector byte 2 and zero timeout.
            byte[] data = new byte[1];
            data[0] = 2;
            SendMsg((int)Command.getAdcBuf, 0, data);
        }
        /* Grab one set of ADC data */
        public void GetAdcBuf()
        {
            // Selector 4 with a 2000 timeout; the reply is decoded into adcData and reported as
            // adcWaveForm.
            byte[] data = new byte[1];
            data[0] = 4;
            SendMsg((int)Command.getAdcBuf, 2000, data);
        }
        /* Set power of test motor */
        public void SetMotorPower(int power)
        {
            byte[] data = new byte[1];
            // The cast keeps only the low 8 bits, so 300 is sent as 44.
            data[0] = (byte)power;
            SendMsg((int)Command.setMotorPower, 0, data);
        }
        /* Setup DAC - used to test gain */
        public void SetDac(double voltage, int mode)
        {
            // Five bytes: the voltage packed as a 4-byte float, then the mode byte, sent on the
            // getAdcBuf command.
            byte[] data = new byte[5];
            int index = 0;
            Comms.CommsMgr.PackFloat((float)voltage, data, ref index);
            data[4] = (byte)mode;
            SendMsg((int)Command.getAdcBuf, 0, data);
        }
        /* Request status packet */
        public void GetStatus()
        {
            SendMsg((int)Command.getStatus, stdTimeout, null);
        }
        /* Request Settings packet */
        public void GetSettings()
        {
            SendMsg((int)Command.getSettings, stdTimeout, null);
        }
        /* Request setup packet */
        public void GetSetup()
        {
            SendMsg((int)Command.getSetup, stdTimeout, null);
        }
        /* Home head */
        public void HomeHead(bool indexesOnly)
        {
            // Asking for indexes only adds a one-byte payload of 1; otherwise the command goes
            // with no payload.
            if (indexesOnly)
            {
                byte [] data = new byte[1];
                data[0] = 1;
                SendMsg((int)Command.homeHead, stdTimeout, data);
            }
            else
            {
                SendMsg((int)Command.homeHead, stdTimeout, null);
            }
        }

        /* Send settings packet */
        public void SetSettings(Settings settings, bool confirm = true)
        {

            int index = 0;
            // Only the first 26 bytes are written, in the same layout the getSettings reply
            // decoder reads.
            byte[] data = new byte[4 * 13];
            Comms.CommsMgr.Pack32BitValue(settings.baudrate, data, ref index);
            data[index++] = (byte)settings.serialMode;
            Comms.CommsMgr.Pack32BitValue((int)settings.ipAddress, data, ref index);
            Comms.CommsMgr.Pack32BitValue((int)settings.netMask, data, ref index);
            // Flags byte built from the same bits the reply decoder tests.
            data[index] = 0;
            if(settings.useDhcp)
            {
                data[index] |= 1;
            }
            if (settings.orientationHorizontal)
            {
                data[index] |= 2;
            }
            if (settings.orientationInverted)
            {
                data[index] |= 4;
            }
            index++;
            Comms.CommsMgr.PackFloat(settings.headingOffset, data, ref index);
            Comms.CommsMgr.PackFloat(settings.pitchOffset, data, ref index);
            Comms.CommsMgr.PackFloat(settings.rollOffset, data, ref index);
            // With confirm false the timeout is 0, and the timeout handler's settings warning is
            // meant for the confirmed send.
            if (confirm)
            {
                SendMsg((int)Command.setSettings, stdTimeout, data);
            }
            else
            {
                /* no confirmation requested */
                SendMsg((int)Command.setSettings, 0, data);
            }
        }
        /* Update settings */
        public void SetSetup(Setup setup)
        {
            int index = 0;
            // Only the first 42 bytes are written, in the same order the getSetup reply decoder
            // reads.
            byte[] data = new byte[47];
            data[index] = 0;
            if(setup.running)
            {
                data[index] = 1;
            }
            index++;
            // The second byte, read as id in the reply, is always sent as 0.
            data[index++] = 0;
            // Inverse of the reply decoding: range × 2 / speed of sound × 1,000,000, so 14.82 at
            // 1482 gives 20000; the int cast truncates any fraction.
            Comms.CommsMgr.Pack32BitValue((int)((setup.maxRange * 2 / speedOfSound) * 1000000), data, ref index);
            Comms.CommsMgr.Pack32BitValue((int)((setup.minRange * 2 / speedOfSound) * 1000000), data, ref index);
            Comms.CommsMgr.Pack32BitValue(setup.startFrequency, data, ref index);
            Comms.CommsMgr.Pack32BitValue(setup.endFrequency, data, ref index);
            Comms.CommsMgr.Pack16BitValue(setup.txPulseWidthUs, data, ref index);
            data[index++] = (byte)setup.txPulseAmplitude;
            if (setup.stepClockwies)
            {
                data[index++] = 1;
            }
            else
            {
                data[index++] = 0;
            }
            // Multiplying by 400/11.25 divides by 0.028125, so 9.0 becomes 320.
            Comms.CommsMgr.Pack32BitValue((int)(setup.stepSize * (400/11.25f)), data, ref index);
            Comms.CommsMgr.Pack32BitValue((int)(setup.sectorStart * (400 / 11.25f)), data, ref index);
            Comms.CommsMgr.Pack32BitValue((int)(setup.sectorSize * (400 / 11.25f)), data, ref index);
            if (setup.flybackMode)
            {
                data[index++] = 1;
            }
            else
            {
                data[index++] = 0;
            }
            Comms.CommsMgr.Pack16BitValue(setup.imageDataPoint, data, ref index);
            data[index++] = (byte)setup.compressionMode;
            Comms.CommsMgr.Pack16BitValue(setup.compressionMax, data, ref index);
            Comms.CommsMgr.Pack16BitValue(setup.compressionMin, data, ref index);

            // SetSetup then calls GetSetup, so the reply decoder refreshes setup from the device
            // and raises NewInfoReceived with setup.
            SendMsg((int)Command.setSetup, stdTimeout, data);

            /* Read back */
            GetSetup();
        }

        /* Save settings to file */
        public void SaveSettingToFile(string fileName, Settings current)
        {
            // Writes serial number, firmware version, baud rate, serial mode and the AHRS offsets
            // and flags; IP address, netmask and DHCP are not saved.
            ConfigFile config = new ConfigFile();

            config.Add("info", "serial number", AddressToString(), true);
            config.Add("info", "firmware version", FirmwareVersionToString(), true);
            /* comms */
            config.Add("comms", "baudrate", current.baudrate, true);
            config.Add("comms", "serial mode", current.serialMode.ToString(), true);
            config.Add("ahrs", "heading offset", current.headingOffset, true);
            config.Add("ahrs", "pitch offset", current.pitchOffset, true);
            config.Add("ahrs", "roll offset", current.rollOffset, true);
            config.Add("ahrs", "horizontal", current.orientationHorizontal, true);
            config.Add("ahrs", "inverted", current.orientationInverted, true);
            // Device name and version here match what LoadSettingFromFile checks.
            config.Save(fileName, "ISS360", 1.0);
        }

        private int GetEnumValue(Type enumType, string str)
        {
            // Names not defined in the enum give 0, which is RS232 for the serial mode;
            // Enum.IsDefined compares strings case-sensitively.
            if (Enum.IsDefined(enumType, str))
            {
                return Convert.ToInt32(Enum.Parse(enumType, str) as Enum);
            }
            else
            {
                return 0;
            }
        }

        /* Load setting from file */
        public void LoadSettingFromFile(string fileName)
        {
            ConfigFile config = new ConfigFile();
            // The file is used only when it loads and names device ISS360, type settings and
            // version 1.0; anything else just logs a message.
            if (config.LoadFromFile(fileName) && (config.xmlDevice == "ISS360") && (config.xmlType == "settings") && (config.xmlVersion == 1.0))
            {
                /* Load settings from file */
                settings.baudrate = config.GetValue("comms", "baudrate", 9600);
                // A missing key falls back to RS232's name, which GetEnumValue turns back into 0.
                string mode = config.GetValue("comms", "serial mode", Settings.SerialMode.RS232.ToString());
                settings.serialMode = (ISS360Device.Settings.SerialMode)GetEnumValue(typeof(ISS360Device.Settings.SerialMode), mode);

                settings.headingOffset = config.GetValue("ahrs", "heading offset", 0.0F);
                settings.pitchOffset = config.GetValue("ahrs", "pitch offset", 0.0F);
                settings.rollOffset = config.GetValue("ahrs", "roll offset", 0.0F);
                settings.orientationHorizontal = config.GetValue("ahrs", "horizontal", false);
                settings.orientationInverted = config.GetValue("ahrs", "inverted", false);

                /* Flag new data */
                if(NewInfoReceived != null)
                {
                    // Only the local settings object changes; SetSettings must be called to send
                    // them to the device.
                    NewInfoReceived(DataType.loadedSettings);
                }
            }
            else
            {
                Log.AddLine("Invalid Settings file");
            }
        }

        /* Load default settings */
        public void LoadDefaultSettings()
        {
            // Resets only the local object and raises loadedSettings; netMask is left as it was.
            settings.baudrate = 9600;
            settings.serialMode = Settings.SerialMode.RS232;
            settings.ipAddress = 0x6401A8C0;
            settings.useDhcp = true;
            settings.orientationHorizontal = false;
            settings.orientationInverted = false;
            settings.headingOffset = 0.0F;
            settings.pitchOffset = 0.0F;
            settings.rollOffset = 0.0F;
            /* Flag new data */
            if (NewInfoReceived != null)
            {
                NewInfoReceived(DataType.loadedSettings);
            }
        }
    }
}
