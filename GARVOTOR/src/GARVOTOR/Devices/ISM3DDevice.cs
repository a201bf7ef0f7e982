/*
 * Drives an ISM3D attitude sensor over the packet protocol of GarvotorDevice: it sends commands
 * that request status or settings or write settings, and decodes the replies into the public
 * status and settings objects. Initialise wires the base class's ReplyReceived and ReplyTimeOut
 * events to this class's handlers. For an ISM3D that is not in bootloader mode, the reply handler
 * passes each reply to the Ahrs helper, parses status and settings payloads at fixed byte offsets,
 * and raises NewInfoReceived. The settings object is shared state: a settings reply,
 * LoadSettingFromFile and LoadDefaultSettings fill it. SetSettings writes a Settings instance in
 * the reply's layout minus its final byte. Status can be appended to a CSV log, with GPS position
 * when there is a fix, once NewLog has chosen a folder.
 */
using System;
using System.Text;
using System.IO;
using System.Windows;
using System.Globalization;
using Comms.Packet;

using GARVOTOR.core;

namespace GARVOTOR.Devices
{
    // ISM charactistics
    public class ISM3DDevice : GarvotorDevice
    {
        // This mirrors inertial attitude AHRS fuled pitch/roll/heading
        // uses north east down to define the heading/pitch/roll orientation
        // [0, 360/+180 - -180, +-90 straight up = 90]
        public class Status
        {
            /// <summary>
            /// Written only by a getStatus reply of the expected length; all seven values start at
            /// 0 in Initialise.
            /// </summary>
            public float heading;
            public float pitch;
            public float roll;
            public float q0;
            public float q1;
            public float q2;
            public float q3;
        }
        /// <summary>
        /// Replaced only in Initialise; the reply handler updates its fields in place.
        /// </summary>
        public Status status { get; private set; }

        /// <summary>
        /// Field order here matches the byte order used by SetSettings and by the getSettings reply
        /// parser.
        /// </summary>
        public class Settings
        {
            public int baudrate;

            public enum SerialParity
            {
                None,
                Odd,
                Even,
                Mark,
                Space
            }
            /// <summary>
            /// Sent and received as one byte holding the enum's ordinal value, so None = 0 through
            /// Space = 4.
            /// </summary>
            public SerialParity parity;
            public int wordLength;
            public int stopBits;
            public enum SerialMode
            {
                RS232,
                RS485,
                RS485Term
            }
            /// <summary>
            /// Sent as one byte: RS232 = 0, RS485 = 1, RS485Term = 2.
            /// </summary>
            public SerialMode serialMode;

            // Device mode 32bit
            public int mode;

            public float headingOffset;
            public float pitchOffset;
            public float rollOffset;

            public bool inertialMode;
            public bool orientationHorizontal;
            public bool orientationInverted;

            public bool ahrsUseAutoInterval;
            public bool ahrsUseString;
            public int ahrsAutoIntervalMs;
            public string ahrsInterrogationStr; // Max length = 20
            public int ahrsOutputStr;
            public int ahrsOutputStrCount;
        }
        /// <summary>
        /// The device's current configuration, filled from a reply, a file or the defaults;
        /// SetSettings takes its own argument, so this object is not sent unless the caller passes
        /// it.
        /// </summary>
        public Settings settings { get; private set; }

        /// <summary>
        /// Passed to NewInfoReceived to tell listeners which part of the device state has just
        /// changed; undefined is reported for replies that carry no parsed data.
        /// </summary>
        public enum DataType
        {
            undefined,
            loadedSettings,
            status,
            imuData,
            imuCal,
            settings,
            descriptor
        }

        /// <summary>
        /// Created in Initialise with this device's IMU command codes; it receives every reply and
        /// the decoded attitude of each status reply.
        /// </summary>
        public Ahrs ahrs;

        // Specific command for this device
        enum Command
        {
            /// <summary>
            /// Each value is the byte placed in the packet header's command field, and replies are
            /// matched against the same byte.
            /// </summary>
            getStatus = 10,
            getImuData = 11,
            getSettings = 12,
            setSettings = 13,
            getImuCal = 14,
            setGyroBias = 15,
            setAccelBias = 16,
            setMagBias = 17,
            autoAccelBias = 18,
            autoGyroBias = 19,
            testUart = 30
        }

        #region Members

        /// <summary>
        /// Fixed to en-GB so the log formats numbers with a '.' decimal separator, which keeps the
        /// comma-separated columns intact.
        /// </summary>
        private CultureInfo culture;

        private string logPath;
        /// <summary>
        /// Set by NewLog and cleared by the first AddToLog call that follows, which creates the log
        /// file.
        /// </summary>
        private bool newLog;

        // public output strings that the end user can enable in the unit
        public string[] outputString { get; private set; } = new string[] {
                    "No string output",                             // 0
                    "Deepline Marine -> Heading, pitch, roll",        // 1
                    "Deepline Marine -> Quaternion",                  // 2
                    "Deepline Marine -> accelerometer, gyro, magnetometer", // 3
                    "TCM2 -> compass, pitch, roll",                 // 4
                    "$HEHDT -> compass",                            // 5
                    "$PRDID -> pitch, roll, heading",               // 6
                    "TSS1",                                         // 7
                    "Deepline Marine -> heading, pitch, roll, accelerometer, gyro, magnetometer", // 8
                    "Deepline Marine -> w,x,y,z, accelerometer, gyro, magnetometer", // 9
                    "Mini TOG -> AHh.hh AP+p.pp AR+r.rr M9 E18000 S0 Cxxxx<CRLF>", // 10
                    "Micro tilt -> P+pp.ppR+rr.rr", // 11
                    "EM3000", // 12
                };

        #endregion
        public void GetStatus()
        {
            SendMsg((byte)Command.getStatus, stdTimeout, null);
        }

        public void GetSettings()
        {
            SendMsg((byte)Command.getSettings, stdTimeout, null);
        }

        /// <summary>
        /// The payload is exactly 52 bytes: 4 baud + 4 single bytes + 4 mode + 12 for three floats
        /// + 2 flag bytes + 4 interval + 1 length + a 20-byte string field + 1 output-string byte.
        /// The getSettings reply uses the same layout plus one trailing count byte, 53 in all.
        /// </summary>
        public void SetSettings(Settings settings, bool confirm = true)
        {
            int payLen = 0;
            byte[] data = new byte[52];

            Comms.CommsMgr.Pack32BitValue(settings.baudrate, data, ref payLen);
            data[payLen++] = (byte)settings.parity;
            data[payLen++] = (byte)settings.wordLength;
            data[payLen++] = (byte)settings.stopBits;
            data[payLen++] = (byte)settings.serialMode;

            Comms.CommsMgr.Pack32BitValue(settings.mode, data, ref payLen);

            Comms.CommsMgr.PackFloat(settings.headingOffset, data, ref payLen);
            Comms.CommsMgr.PackFloat(settings.pitchOffset, data, ref payLen);
            Comms.CommsMgr.PackFloat(settings.rollOffset, data, ref payLen);

            // The flag for inertial mode is inverted: bit 0x01 is set when inertialMode is false.
            // For example, inertial on, horizontal on and inverted off give 0x02.
            data[payLen] = 0;
            if (settings.inertialMode == false)
                data[payLen] |= 0x01;
            if (settings.orientationHorizontal == true)
                data[payLen] |= 0x02;
            if (settings.orientationInverted == true)
                data[payLen] |= 0x04;
            payLen += 1;

            // Only bits 0x04 and 0x08 are used in this second flag byte; the lower two bits are
            // always sent as zero.
            data[payLen] = 0;
            if (settings.ahrsUseAutoInterval == true)
                data[payLen] |= 0x04;
            if (settings.ahrsUseString == true)
                data[payLen] |= 0x08;
            payLen += 1;

            Comms.CommsMgr.Pack32BitValue(settings.ahrsAutoIntervalMs, data, ref payLen);
            // The length byte lets the device know how much of the fixed 20-byte field holds text;
            // unused bytes stay zero because the array was just allocated.
            data[payLen++] = (byte)settings.ahrsInterrogationStr.Length;
            Buffer.BlockCopy(Encoding.UTF8.GetBytes(settings.ahrsInterrogationStr), 0, data, payLen, settings.ahrsInterrogationStr.Length);
            // Advances past the whole 20-byte field whatever the string's length, so the
            // output-string byte always lands at offset 51.
            payLen += 20;
            data[payLen++] = (byte)settings.ahrsOutputStr;

            if (confirm == true)
                SendMsg((byte)Command.setSettings, stdTimeout, data);
            else
                SendMsg((byte)Command.setSettings, 0, data);// no confirm required
        }

        // Send string
        public void TestUart()
        {
            SendMsg((byte)Command.testUart, stdTimeout, null);
        }

        /// <summary>
        /// Raised at the end of each ISM3D reply and after settings are loaded from a file or from
        /// the defaults.
        /// </summary>
        public delegate void NewInfoReceivedDelegate(DataType dataType);

        public event NewInfoReceivedDelegate NewInfoReceived;

        public event CmdFailedDelegate CmdFailed;
        public delegate void CmdFailedDelegate();

        public GARVOTOR.core.GPS gps { get; set; }
        /// <summary>
        /// Created in Initialise with the getStatus command code; the reply handler tells it when a
        /// valid status reply has arrived.
        /// </summary>
        public GarvotorDevice.AutoPoller statusPoller;

        /// <summary>
        /// The default destination address has every bit set.
        /// </summary>
        public ISM3DDevice(uint dstAddress = 0xFFFFFFFF) : base(dstAddress)
        {
            Initialise();
        }

        public ISM3DDevice(GarvotorDevice device)
            : base(device)
        {
            Initialise();
        }

        /// <summary>
        /// Shared by both constructors, so each instance gets fresh status and settings, its Ahrs
        /// helper, its poller and its event handlers no matter how it was built.
        /// </summary>
        void Initialise()
        {
            newLog = false;

            culture = new CultureInfo("en-GB");

            status = new Status();
            settings = new Settings();

            ahrs = new Ahrs(this, (int)Command.getImuData, (int)Command.getImuCal, (int)Command.setGyroBias, (int)Command.setAccelBias, (int)Command.setMagBias, (int)Command.autoAccelBias, (int)Command.autoGyroBias);

            // Without these subscriptions no reply would update status or settings, and a settings
            // timeout would go unreported.
            ReplyReceived += new ReplyReceivedDelegate(ISM3DReplyReceived);
            ReplyTimeOut += new ReplyTimeOutDelegate(ISM3DReplyTimeOut);

            status.heading = 0.0f;
            status.pitch = 0.0f;
            status.roll = 0.0f;
            status.q0 = 0.0f;
            status.q1 = 0.0f;
            status.q2 = 0.0f;
            status.q3 = 0.0f;

            statusPoller = new GarvotorDevice.AutoPoller(this, (int)Command.getStatus);
        }

        /// <summary>
        /// Only a setSettings timeout is reported; a timeout on any other command is silently
        /// ignored here.
        /// </summary>
        void ISM3DReplyTimeOut(Ipacket packetx, int timeout)
        {
            PacketV1 packet = (PacketV1)packetx;

            // Settings reply not received
            if (packet.header.command == (byte)Command.setSettings)
            {
                Log.AddLine("Warning: settings failed to update");
            }

        }

        private void ISM3DReplyReceived(Ipacket packetx)
        {
            // Replies received while in bootloader mode are dropped before any parsing, and no
            // event is raised.
            if (mode == GarvotorDevice.DeviceMode.Bootloader)
            {
                return;
            }

            PacketV1 packet = (PacketV1)packetx;
            Command cmd = (Command)packet.header.command;
            DataType dataType = DataType.undefined;
            int i = 0;

            // Replies are handled only when the device identifies as an ISM3D; otherwise nothing
            // is parsed and NewInfoReceived is not raised.
            if (pid == DevicePid.ISM3D)
            {
                // Each reply reaches the Ahrs helper before the switch, whatever its command.
                this.ahrs.ProcessReply(packet.header.command, packet.payload);

                switch (cmd)
                {
                    // Uses the generic descriptor command value, cast so it can share this switch
                    // with the device commands.
                    case (Command)GarvotorDevice.GenericCommand.GetDescriptor:
                        dataType = DataType.descriptor;
                        break;
                    case Command.getStatus:
                        // Expects 28 bytes: seven 4-byte floats. The fields are read only when
                        // PayloadLengthWrong returns false, so a reply of the wrong size leaves
                        // status unchanged and reports undefined.
                        if (PayloadLengthWrong(packet, 7 * sizeof(float)) == false)
                        {
                            // The device sends pitch, roll and then heading, which differs from
                            // the heading, pitch, roll order of the Status fields and of the
                            // SetImu call.
                            status.pitch = Comms.CommsMgr.GetfloatValue(packet.payload, ref i);
                            status.roll = Comms.CommsMgr.GetfloatValue(packet.payload, ref i);
                            status.heading = Comms.CommsMgr.GetfloatValue(packet.payload, ref i);

                            status.q0 = Comms.CommsMgr.GetfloatValue(packet.payload, ref i);
                            status.q1 = Comms.CommsMgr.GetfloatValue(packet.payload, ref i);
                            status.q2 = Comms.CommsMgr.GetfloatValue(packet.payload, ref i);
                            status.q3 = Comms.CommsMgr.GetfloatValue(packet.payload, ref i);

                            ahrs.SetImu(status.heading, status.pitch, status.roll, status.q0, status.q1, status.q2, status.q3);

                            dataType = DataType.status;
                            // The poller is notified only after a status reply of the right length
                            // has been decoded.
                            statusPoller.ReplyReceived();
                        }
                        break;
                    case Command.getImuData:
                        dataType = DataType.imuData;
                        break;
                    case Command.getSettings:
                        if (PayloadLengthWrong(packet, 53) == false)
                        {
                            // Reads the same offsets SetSettings writes, with i advanced by each
                            // helper call.
                            settings.baudrate = Comms.CommsMgr.Get32BitValue(packet.payload, ref i);
                            settings.parity = (Settings.SerialParity)packet.payload[i++];
                            settings.wordLength = packet.payload[i++];
                            settings.stopBits = packet.payload[i++];
                            settings.serialMode = (Settings.SerialMode)packet.payload[i++];

                            settings.mode = Comms.CommsMgr.Get32BitValue(packet.payload, ref i);

                            settings.headingOffset = Comms.CommsMgr.GetfloatValue(packet.payload, ref i);
                            settings.pitchOffset = Comms.CommsMgr.GetfloatValue(packet.payload, ref i);
                            settings.rollOffset = Comms.CommsMgr.GetfloatValue(packet.payload, ref i);

                            // Bit 0x01 set means inertial mode is off, the mirror of the encoding
                            // in SetSettings.
                            settings.inertialMode = !((packet.payload[i] & 0x01) == 0x01);
                            settings.orientationHorizontal = (packet.payload[i] & 0x02) == 0x02;
                            settings.orientationInverted = (packet.payload[i] & 0x04) == 0x04;
                            i += 1;

                            settings.ahrsUseAutoInterval = (packet.payload[i] & 0x04) == 0x04;
                            settings.ahrsUseString = (packet.payload[i] & 0x08) == 0x08;
                            i += 1;

                            settings.ahrsAutoIntervalMs = Comms.CommsMgr.Get32BitValue(packet.payload, ref i);
                            // The length byte gives how many bytes of the 20-byte field are
                            // decoded as UTF-8; for example, a length of 3 decodes only the first
                            // three bytes.
                            int length = packet.payload[i++];
                            settings.ahrsInterrogationStr = Encoding.UTF8.GetString(packet.payload, i, length);
                            // Skips the whole fixed field so the next two bytes are read at
                            // offsets 51 and 52.
                            i += 20;
                            settings.ahrsOutputStr = packet.payload[i++];
                            // This count byte appears only in the reply; SetSettings does not send
                            // it.
                            settings.ahrsOutputStrCount = packet.payload[i++];

                            dataType = DataType.settings;
                        }
                        break;
                    // The reply is logged but carries no data, so listeners receive
                    // DataType.undefined.
                    case Command.setSettings:
                        Log.AddLine("Settings updated");
                        break;
                    case Command.getImuCal:
                        dataType = DataType.imuCal;
                        break;
                    case Command.setGyroBias:
                    case Command.setAccelBias:
                    case Command.setMagBias:
                    case Command.autoAccelBias:
                    case Command.autoGyroBias:
                        break;
                }

                // Raised for every ISM3D reply, including those whose dataType is still undefined.
                if (NewInfoReceived != null)
                    NewInfoReceived(dataType);
            }
        }

        /// <summary>
        /// Counts bytes from offset up to the first zero byte or the end of the array. For example,
        /// {0x41, 0x42, 0x00} from offset 0 gives 2.
        /// </summary>
        private int StrLen(byte[] data, int offset)
        {
            int length = offset;
            while (length < data.Length && data[length] != 0)
                length++;
            return length - offset;
        }

        // Prepare log
        public void NewLog(string path)
        {
            // Stores only the base folder; the actual file is created on the next AddToLog call.
            logPath = path;
            newLog = true;
        }

        // Add to log if reqired
        public void AddToLog()
        {
            // The first call after NewLog builds the file path, creates the folder if needed and
            // writes the header. Later calls only append rows.
            if (newLog)
            {
                newLog = false;

                // logPath is overwritten with the full file path here, so each new log needs a
                // fresh NewLog call with the base folder.
                logPath = logPath + @"\" + AddressToString();
                if (Directory.Exists(logPath) == false)
                    Directory.CreateDirectory(logPath);
                // The file name comes from the UTC time, for example 05_03_24-9_07_41.csv, so each
                // new log gets its own file unless two start within the same second.
                logPath = logPath + @"\" + DateTime.UtcNow.ToString("dd_MM_yy-H_mm_ss") + ".csv";

                string logStr = "Date, Time, Heading, Pitch, Roll, Longitude, Latitude, Altitude (meters)\r\n";
                File.WriteAllText(logPath, logStr);
            }

            // With no log file, as when NewLog has not been called, nothing is written.
            if (File.Exists(logPath))
            {
                String line = String.Format(culture, "{0:dd/MM/yy}, {1:H:mm:ss}, {2:0.00}, {3:0.00}, {4:0.00}", DateTime.UtcNow, DateTime.UtcNow, status.heading, status.pitch, status.roll);
                // Without a GPS object or with an invalid fix, the position columns are filled
                // with zeros so every row keeps eight columns.
                if ((gps != null) && (gps.fixQuality != GARVOTOR.core.GPS.FixQuality.invalid))
                    line += String.Format(culture, ", {0:0.000000}, {1:0.000000}, {2:0.000}\r\n", gps.Longitude, gps.Latitude, gps.MSLAltitude);
                else
                    line += ", 0.000000, 0.000000, 0.000\r\n";
                File.AppendAllText(logPath, line);
            }
        }

        /// <summary>
        /// Writes the comms and ahrs fields to a config file tagged as device ISM3D, version 1.0,
        /// which LoadSettingFromFile checks for; ahrsOutputStrCount is not saved.
        /// </summary>
        public void SaveSettingToFile(string fileName, Settings current)
        {
            System.ConfigFile configFile = new System.ConfigFile();

            configFile.Add("info", "serial number", AddressToString(), true);
            configFile.Add("info", "firmware version", FirmwareVersionToString(), true);

            configFile.Add("comms", "baudrate", current.baudrate, true);
            configFile.Add("comms", "parity", current.parity.ToString(), true);
            configFile.Add("comms", "data bits", current.wordLength, true);
            configFile.Add("comms", "stop bits", current.stopBits, true);
            configFile.Add("comms", "serial mode", current.serialMode.ToString(), true);

            configFile.Add("ahrs", "mode", current.mode, true);
            configFile.Add("ahrs", "heading offset", current.headingOffset, true);
            configFile.Add("ahrs", "pitch offset", current.pitchOffset, true);
            configFile.Add("ahrs", "roll offset", current.rollOffset, true);
            configFile.Add("ahrs", "inertial mode", current.inertialMode, true);
            configFile.Add("ahrs", "horizontal", current.orientationHorizontal, true);
            configFile.Add("ahrs", "inverted", current.orientationInverted, true);
            configFile.Add("ahrs", "output string id", current.ahrsOutputStr, true);
            configFile.Add("ahrs", "enable autonomos output", current.ahrsUseAutoInterval, true);
            configFile.Add("ahrs", "autonomos output rate", current.ahrsAutoIntervalMs, true);
            configFile.Add("ahrs", "enable interrogation string", current.ahrsUseString, true);
            // Escaped so control characters such as the carriage return in "#o\r" are stored as
            // percent codes; LoadSettingFromFile reverses this.
            configFile.Add("ahrs", "interrogation string", Uri.EscapeUriString(current.ahrsInterrogationStr), true);

            configFile.Save(fileName, "ISM3D", 1.0);
        }

        /// <summary>
        /// Maps an enum member name to its integer value and returns 0 for a name that is not
        /// defined. The name check is case-sensitive, so "Even" gives 2 but "even" falls back to 0,
        /// which is None for parity and RS232 for serial mode.
        /// </summary>
        private int GetEnumValue(Type enumType, string str)
        {
            if (Enum.IsDefined(enumType, str))
            {
                return Convert.ToInt32(Enum.Parse(enumType, str) as Enum);
            }
            else
                return 0;
        }

        /// <summary>
        /// Fills the shared settings object only if the file loads and its device, type and version
        /// match; otherwise settings stay unchanged and a log line is written. A key that is
        /// missing from the file takes the default given in its GetValue call.
        /// </summary>
        public void LoadSettingFromFile(string fileName)
        {
            System.ConfigFile configFile = new System.ConfigFile();

            if (configFile.LoadFromFile(fileName) == true
                && configFile.xmlDevice == "ISM3D"
                && configFile.xmlType == "settings"
                && configFile.xmlVersion == 1.0)
            {
                settings.baudrate = configFile.GetValue("comms", "baudrate", 9600);

                string str = configFile.GetValue("comms", "parity", Settings.SerialParity.None.ToString());
                settings.parity = (Settings.SerialParity)GetEnumValue(typeof(Settings.SerialParity), str);

                settings.wordLength = configFile.GetValue("comms", "data bits", 8);
                settings.stopBits = configFile.GetValue("comms", "stop bits", 1);

                str = configFile.GetValue("comms", "serial mode", Settings.SerialMode.RS232.ToString());
                settings.serialMode = (Settings.SerialMode)GetEnumValue(typeof(Settings.SerialMode), str);

                settings.mode = configFile.GetValue("ahrs", "mode", 0x00);
                settings.headingOffset = configFile.GetValue("ahrs", "heading offset", 0.0f);
                settings.pitchOffset = configFile.GetValue("ahrs", "pitch offset", 0.0f);
                settings.rollOffset = configFile.GetValue("ahrs", "roll offset", 0.0f);

                settings.inertialMode = configFile.GetValue("ahrs", "inertial mode", true);
                settings.orientationHorizontal = configFile.GetValue("ahrs", "horizontal", false);
                settings.orientationInverted = configFile.GetValue("ahrs", "inverted", false);

                settings.ahrsOutputStr = configFile.GetValue("ahrs", "output string id", 1);
                settings.ahrsUseAutoInterval = configFile.GetValue("ahrs", "enable autonomos output", false);
                settings.ahrsAutoIntervalMs = configFile.GetValue("ahrs", "autonomos output rate", 1000);
                settings.ahrsUseString = configFile.GetValue("ahrs", "enable interrogation string", false);
                // Unescaping restores the control characters written by SaveSettingToFile.
                settings.ahrsInterrogationStr = Uri.UnescapeDataString(configFile.GetValue("ahrs", "interrogation string", "o"));

                // With no connected device to report the count, the count is taken from the local
                // table: 13 entries give 12.
                if (!connected)
                    settings.ahrsOutputStrCount = outputString.Length - 1;


                // Listeners receive loadedSettings rather than settings, so they can tell a local
                // load apart from a device reply.
                if (NewInfoReceived != null)
                    NewInfoReceived(DataType.loadedSettings);
            }
            else
                Log.AddLine("Invalid Settings file");
        }

        /// <summary>
        /// Resets the shared settings to fixed values and raises loadedSettings; nothing is sent to
        /// the device. ahrsOutputStr is not changed here.
        /// </summary>
        public void LoadDefaultSettings()
        {
            settings.baudrate = 9600;
            settings.parity = Settings.SerialParity.None;
            settings.wordLength = 8;
            settings.stopBits = 1;
            settings.serialMode = Settings.SerialMode.RS232;

            settings.mode = 0x00;
            settings.headingOffset = 0.0f;
            settings.pitchOffset = 0.0f;
            settings.rollOffset = 0.0f;

            settings.inertialMode = true;
            settings.orientationHorizontal = false;
            settings.orientationInverted = false;

            settings.ahrsUseAutoInterval = false;
            settings.ahrsUseString = true;
            settings.ahrsAutoIntervalMs = 1000;
            settings.ahrsInterrogationStr = "#o\r";

            // As in LoadSettingFromFile, the count comes from the local table only when no device
            // is connected.
            if (!connected)
                settings.ahrsOutputStrCount = outputString.Length - 1;

            if (NewInfoReceived != null)
                NewInfoReceived(DataType.loadedSettings);
        }
    }
}
