/*
 * Drives one echo-ranging device with an IMU over the packet link. Public methods build request
 * payloads and send them with SendMsg. ISA500ReplyReceived decodes each reply into the shared
 * status, settings, echoData and EchoWaveform objects, then raises NewInfoReceived with the kind
 * of data that changed. Settings exist in three forms that must stay in step field for field: the
 * binary layout read from the getSettings reply and written by SetSettings, the config file
 * written by SaveSettingToFile and read by LoadSettingFromFile, and the fixed values in
 * LoadDefaultSettings. Loading from a file or from defaults only changes the local object, so
 * SetSettings must be called to send it. AddToLog appends the latest status, plus an optional GPS
 * fix, to a CSV file once NewLog or SetLogFile has set its path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Comms.Packet;
using Comms;

namespace GARVOTOR.Devices
{
    public class ISA500Device : GarvotorDevice
    {
        /// <summary>
        /// dstAddress is passed unchanged to the base constructor, and its default has every bit
        /// set.
        /// </summary>
        public ISA500Device(UInt32 dstAddress = 0xFFFFFFFF)
            : base(dstAddress)
        {
            Initialise();
        }

        /// <summary>
        /// Hands the existing device to the base constructor, then runs the same Initialise so this
        /// new object gets its own data holders and reply handlers.
        /// </summary>
        public ISA500Device(GarvotorDevice device)
            : base(device)
        {
            Initialise();
        }

        /// <summary>
        /// Gets every reply from this device pid before the command switch runs, and is given the
        /// decoded attitude from each valid status reply.
        /// </summary>
        public Ahrs ahrs;
        /// <summary>
        /// Sends getStatus requests; ISA500ReplyReceived notifies it only after a status reply that
        /// passed the length check.
        /// </summary>
        public GarvotorDevice.AutoPoller statusPoller;

        /// <summary>
        /// Shared by both constructors. It creates empty data holders so handlers and AddToLog
        /// never meet a null status or settings before the first reply, and it attaches the reply
        /// and timeout handlers once per instance. The en-GB culture gives a '.' decimal separator,
        /// which keeps numbers in the comma-separated log from splitting into extra columns.
        /// HasImuSensor starts true and is overwritten from the config bit on the first reply.
        /// </summary>
        void Initialise()
        {
            newLog = false;
            logInitialised = false;
            culture = new System.Globalization.CultureInfo("en-GB");
            pingResult = new PingResult();
            status = new Status();
            settings = new Settings();
            // An empty array rather than null lets readers use Length before any echo data
            // arrives.
            echoData = new EchoData[0];
            // Gives the helper the command codes it works with, cast to int because the Command
            // enum is private to this class.
            ahrs = new Ahrs(this, (int)Command.getImuData, (int)Command.getImuCal, (int)Command.setGyroBias, (int)Command.setAccelBias, (int)Command.setMagBias, (int)Command.autoAccelBias, (int)Command.autoGyroBias);
            ReplyReceived += ISA500ReplyReceived;
            ReplyTimeOut += ISA500ReplyTimeOut;
            HasImuSensor = true;
            statusPoller = new GarvotorDevice.AutoPoller(this, (int)Command.getStatus);
        }

        #region Device Commands

        /// <summary>
        /// Each value is the command byte in the packet header. Replies are matched by casting
        /// header.command back to this enum, so changing a value breaks both sending and decoding.
        /// </summary>
        enum Command
        {
            descriptor = 2,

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
            ping = 20,
            getEchoData = 21,
            getWaveform = 22,

            setAnalogueOutDac = 23,
            setTvgDac = 24,

            testPing = 25,
            testUart = 26,
        }

        /// <summary>
        /// Passed to NewInfoReceived. loadedSettings comes from LoadSettingFromFile and
        /// LoadDefaultSettings, not from the device. undefined is passed for replies that decode
        /// nothing, such as setSettings, ping or a waveform chunk that asks for more.
        /// </summary>
        public enum DataType
        {
            undefined = 0,

            loadedSettings,
            status,
            imuData,
            imuCal,
            settings,

            echoData,

            waveForm,

            descriptor
        };

        public delegate void NewInfoReceivedDelegate(DataType dataType);
        public event NewInfoReceivedDelegate NewInfoReceived;

        public delegate void CmdFailedDelegate();
        public event CmdFailedDelegate CmdFailed;
        #endregion

        public class PingResult
        {
            public float echoTotalTof;
            public float echoTotalDistance;
        }
        public PingResult pingResult
        { get; private set; }

        /// <summary>
        /// A valid getStatus reply overwrites this object in place, so anyone holding the reference
        /// sees the new values without reading the property again.
        /// </summary>
        public class Status
        {
            /// <summary>
            /// Bits 0 and 1 of the first status byte.
            /// </summary>
            public bool newEchoData;
            public bool echoValid;

            public int echoCount;

            public float echoTotalTof;
            public float echoTotalDistance;
            public float echoCorrolation;
            public float echoEnergy;

            public float temperature;
            public float power12V;

            public bool triggerInputLevel;
            public bool usbCableConnected;

            public float pitch;
            public float roll;
            public float heading;

            public float q0;
            public float q1;
            public float q2;
            public float q3;
        }
        public Status status
        { get; private set; }

        /// <summary>
        /// The device keeps one instance, filled by getSettings replies, file loads and defaults.
        /// SetSettings accepts any instance.
        /// </summary>
        public class Settings
        {
            //------ comms ------
            public enum SerialParity
            {
                none,
                odd,
                even,
                mark,
                space
            }

            public enum SerialMode
            {
                RS232,
                RS485,
                RS485Term
            }

            public int baudrate;
            public SerialParity parity;
            public int wordLength;
            public int stopBits;
            public SerialMode serialMode;

            //------ accoustic ------
            public float speedOfSound;
            public float minRange;
            public float maxRange;
            public float distanceOffset;
            public int frequency;
            public int txPulseWidthUs;
            public int txPulseAmplitude;

            /// <summary>
            /// Sent in the low nibble of a byte it shares with DetectionMode, so at most 16 values
            /// fit.
            /// </summary>
            public enum EchoAnalyseMode
            {
                first,
                strongest,
                tracking,
            }
            public EchoAnalyseMode echoAnalyseMode;

            /// <summary>
            /// Sent in the high nibble of the byte shared with EchoAnalyseMode.
            /// </summary>
            public enum DetectionMode
            {
                correlation,
                filter,
            }
            public DetectionMode detectionMode;

            //------ accoustic advanced ------
            public float correlationThreasholdLow;
            public float correlationThreasholdHigh;

            //------ ahrs ------
            public float headingOffset;
            public float pitchOffset;
            public float rollOffset;

            public bool useTiltCorrection;
            public bool orientationHorizontal;
            public bool orientationInverted;

            //------ altitude ------
            public bool useMaxValueOnMissedPing;
            public bool pingUseTrigger;
            public bool pingTriggerEdge;
            public bool pingUseAutoInterval;
            public bool pingUseString;
            public int pingAutoIntervalMs;
            /// <summary>
            /// Carried on the wire in a fixed 20-byte slot, and SetSettings sends at most 20 UTF-8
            /// bytes of it.
            /// </summary>
            public string pingInterrogationStr;

            //------ ahrs ------
            public bool ahrsUseTrigger;
            public bool ahrsTriggerEdge;
            public bool ahrsUseAutoInterval;
            public bool ahrsUseString;
            public int ahrsAutoIntervalMs;
            public string ahrsInterrogationStr;

            //------ output strings ------
            public int pingOutputStr;
            public int pingOutputStrCount;
            public int ahrsOutputStr;
            public int ahrsOutputStrCount;

            //------ analogue ------
            public enum AnalogueMode
            {
                off,
                voltage,
                current
            }

            /// <summary>
            /// Sent as a single byte after the two output-string ids.
            /// </summary>
            public AnalogueMode aOutMode;
            public float aOutMinRange;
            public float aOutMaxRange;
            public float aOutMinVal;
            public float aOutMaxVal;

            /// <summary>
            /// Empty strings instead of null let SetSettings take the UTF-8 byte count without an
            /// ArgumentNullException when the strings were never set.
            /// </summary>
            public Settings()
            {
                pingInterrogationStr = "";
                ahrsInterrogationStr = "";
            }
        }
        public Settings settings
        { get; private set; }

        /// <summary>
        /// One entry per echo in a getEchoData reply, read as three floats.
        /// </summary>
        public class EchoData
        {
            public float echoTotalTof;
            public float correlation;
            public float signalEnergy;
        }
        public EchoData[] echoData
        { get; private set; }

        /// <summary>
        /// X is the absolute sample number, that is the chunk's start number plus the sample's
        /// position in the chunk. Y is the raw 16-bit sample.
        /// </summary>
        public class Point
        {
            public int X { get; set; }
            public short Y { get; set; }
        }

        /// <summary>
        /// Optional. AddToLog writes its position only when it is set and its fix quality is not
        /// invalid.
        /// </summary>
        public GARVOTOR.core.GPS gps { get; set; }

        /// <summary>
        /// Null until GetWaveForm creates it. The getWaveform reply case appends to it across
        /// several request and reply rounds.
        /// </summary>
        public List<Point> EchoWaveform;
        #region MSPv1 IMU support

        /// <summary>
        /// Only a timed-out setSettings is logged. Other commands time out without any action here.
        /// </summary>
        void ISA500ReplyTimeOut(Ipacket packetx, int timeout)
        {
            PacketV1 packet = packetx as PacketV1;
            Command cmd = (Command)packet.header.command;
            if (cmd == Command.setSettings)
            {
                Log.AddLine("Warning: settings failed to update");
            }
        }

        /// <summary>
        /// Recomputed from bit 1 of config on every reply from this pid. It decides whether the
        /// status attitude is kept and whether the log gets heading, pitch and roll columns.
        /// </summary>
        public bool HasImuSensor
        { get; private set; }
        /// <summary>
        /// Handles every reply. In bootloader mode, or from another pid, nothing is decoded and no
        /// event fires. Otherwise the Ahrs helper sees the reply first, the switch decodes it by
        /// command into the shared objects, and NewInfoReceived fires once at the end. It carries
        /// the chosen DataType, or undefined when the case set none, as it does after a failed
        /// length check.
        /// </summary>
        void ISA500ReplyReceived(Ipacket packetx)
        {
            if (mode == DeviceMode.Bootloader)
            {
                return;
            }

            PacketV1 packet = packetx as PacketV1;
            Command cmd = (Command)packet.header.command;

            DataType dataType = DataType.undefined;
            // Read cursor into the payload. The CommsMgr getters advance it by ref, so fields must
            // be read in exact wire order.
            int i = 0;

            if (pid == DevicePid.ISA500)
            {
                ahrs.ProcessReply(packet.header.command, packet.payload);

                // Bit 1 of config: a config of 0x02 or 0x03 gives true, and 0x01 gives false.
                HasImuSensor = ((this.config & (1 << 1)) == (1 << 1));
                switch (cmd)
                {
                    case Command.descriptor:
                        {
                            dataType = DataType.descriptor;
                        }
                        break;

                    case Command.getStatus:
                        // 55 is the sum of the fields read below, taking each float as four bytes:
                        // 1 flag byte, 1 count byte, six floats (24), 1 flag byte, three angles
                        // (12) and four quaternion parts (16).
                        if (this.PayloadLengthWrong(packet, 55))
                        {
                            Log.AddLine("Failed to read status, firmware version " + FirmwareVersionToString() + " is not compatabled with this software version");
                        }
                        else
                        {
                            // The flags are cleared first because the object is reused, so a bit
                            // that is 0 in this reply must not keep a true from the last one. For
                            // example, 0x03 sets both flags and 0x02 sets only echoValid.
                            status.newEchoData = false;
                            status.echoValid = false;
                            if ((packet.payload[i] & (1 << 0)) == (1 << 0))
                                status.newEchoData = true;
                            if ((packet.payload[i] & (1 << 1)) == (1 << 1))
                                status.echoValid = true;
                            i++;

                            // A single byte, so the count ranges from 0 to 255.
                            status.echoCount = packet.payload[i++];

                            status.echoTotalTof = CommsMgr.GetfloatValue(packet.payload, ref i);
                            status.echoTotalDistance = CommsMgr.GetfloatValue(packet.payload, ref i);
                            status.echoCorrolation = CommsMgr.GetfloatValue(packet.payload, ref i);
                            status.echoEnergy = CommsMgr.GetfloatValue(packet.payload, ref i);

                            status.temperature = CommsMgr.GetfloatValue(packet.payload, ref i);
                            status.power12V = CommsMgr.GetfloatValue(packet.payload, ref i);

                            // Cleared for the same reason as the first flag byte: bit 0 is the
                            // trigger input level and bit 1 is the USB cable.
                            status.triggerInputLevel = false;
                            status.usbCableConnected = false;
                            if ((packet.payload[i] & (1 << 0)) == (1 << 0))
                                status.triggerInputLevel = true;
                            if ((packet.payload[i] & (1 << 1)) == (1 << 1))
                                status.usbCableConnected = true;
                            i++;

                            status.pitch = CommsMgr.GetfloatValue(packet.payload, ref i);
                            status.roll = CommsMgr.GetfloatValue(packet.payload, ref i);
                            status.heading = CommsMgr.GetfloatValue(packet.payload, ref i);

                            status.q0 = CommsMgr.GetfloatValue(packet.payload, ref i);
                            status.q1 = CommsMgr.GetfloatValue(packet.payload, ref i);
                            status.q2 = CommsMgr.GetfloatValue(packet.payload, ref i);
                            status.q3 = CommsMgr.GetfloatValue(packet.payload, ref i);

                            // The helper gets the raw attitude before the zeroing below, so it
                            // sees what the device sent even when the IMU bit is clear.
                            ahrs.SetImu(status.heading, status.pitch, status.roll, status.q0, status.q1, status.q2, status.q3);

                            // Without an IMU the attitude fields are forced to 0, so readers of
                            // status and the log see zeros.
                            if (!HasImuSensor)
                            {
                                status.pitch = status.roll = status.heading = 0;
                                status.q0 = status.q1 = status.q2 = status.q3 = 0;
                            }

                            dataType = DataType.status;
                            // Only a status reply that passed the length check reaches the poller.
                            statusPoller.ReplyReceived();
                        }
                        break;

                    case Command.getImuData:
                        dataType = DataType.imuData;
                        break;

                    case Command.getSettings:
                        // 127 is the layout read below. It is 8 bytes of serial fields, 20 for the
                        // four range floats and the frequency, 2 for pulse width, 1 for amplitude
                        // and 1 mode byte. Then come 20 for five threshold and offset floats, 3
                        // flag bytes, 25 for the ping interval, length byte and 20-byte string
                        // slot, and 26 for the ahrs flags, interval, length and slot. The last 21
                        // are 4 output-string bytes, 1 analogue mode and 16 for its floats.
                        if (this.PayloadLengthWrong(packet, 127))
                        {
                            Log.AddLine("Failed to read settings, firmware version " + FirmwareVersionToString() + " is not compatabled with this software version");
                        }
                        else
                        {
                            // This read order must match the write order in SetSettings field for
                            // field, up to the output strings.
                            settings.baudrate = CommsMgr.Get32BitValue(packet.payload, ref i);
                            settings.parity = (Settings.SerialParity)packet.payload[i++];
                            settings.wordLength = packet.payload[i++];
                            settings.stopBits = packet.payload[i++];
                            settings.serialMode = (Settings.SerialMode)packet.payload[i++];

                            settings.speedOfSound = CommsMgr.GetfloatValue(packet.payload, ref i);
                            settings.minRange = CommsMgr.GetfloatValue(packet.payload, ref i);
                            settings.maxRange = CommsMgr.GetfloatValue(packet.payload, ref i);
                            settings.distanceOffset = CommsMgr.GetfloatValue(packet.payload, ref i);
                            settings.frequency = CommsMgr.Get32BitValue(packet.payload, ref i);
                            settings.txPulseWidthUs = CommsMgr.Get16BitValue(packet.payload, ref i);
                            settings.txPulseAmplitude = packet.payload[i++];
                            // One byte holds both modes, with echoAnalyseMode in the low nibble
                            // and detectionMode in the high nibble, so 0x12 decodes as tracking
                            // and filter. Only the second read advances i.
                            settings.echoAnalyseMode = (Settings.EchoAnalyseMode)(packet.payload[i] & 0x0F);
                            settings.detectionMode = (Settings.DetectionMode)((packet.payload[i++] >> 4) & 0x0F);
                            settings.correlationThreasholdLow = CommsMgr.GetfloatValue(packet.payload, ref i);
                            settings.correlationThreasholdHigh = CommsMgr.GetfloatValue(packet.payload, ref i);
                            settings.headingOffset = CommsMgr.GetfloatValue(packet.payload, ref i);
                            settings.pitchOffset = CommsMgr.GetfloatValue(packet.payload, ref i);
                            settings.rollOffset = CommsMgr.GetfloatValue(packet.payload, ref i);
                            settings.useTiltCorrection = ((packet.payload[i] & (1 << 0)) == (1 << 0));
                            settings.orientationHorizontal = ((packet.payload[i] & (1 << 1)) == (1 << 1));
                            settings.orientationInverted = ((packet.payload[i] & (1 << 2)) == (1 << 2));
                            i++;

                            settings.useMaxValueOnMissedPing = false;
                            // Any non-zero byte counts as true, not only 1.
                            if (packet.payload[i++] != 0)
                            {
                                settings.useMaxValueOnMissedPing = true;
                            }
                            settings.pingUseTrigger = ((packet.payload[i] & (1 << 0)) == (1 << 0));
                            settings.pingTriggerEdge = ((packet.payload[i] & (1 << 1)) == (1 << 1));
                            settings.pingUseAutoInterval = ((packet.payload[i] & (1 << 2)) == (1 << 2));
                            settings.pingUseString = ((packet.payload[i] & (1 << 3)) == (1 << 3));
                            i++;
                            settings.pingAutoIntervalMs = CommsMgr.Get32BitValue(packet.payload, ref i);
                            // The length byte says how many bytes of the slot are text. The cursor
                            // then skips the whole 20-byte slot, so the next field sits at a fixed
                            // offset whatever the length. A three-byte string gives count 3, three
                            // bytes are decoded, and i still moves by 20.
                            int count = packet.payload[i++];
                            settings.pingInterrogationStr = Encoding.UTF8.GetString(packet.payload, i, count);
                            i += 20;

                            settings.ahrsUseTrigger = ((packet.payload[i] & (1 << 0)) == (1 << 0));
                            settings.ahrsTriggerEdge = ((packet.payload[i] & (1 << 1)) == (1 << 1));
                            settings.ahrsUseAutoInterval = ((packet.payload[i] & (1 << 2)) == (1 << 2));
                            settings.ahrsUseString = ((packet.payload[i] & (1 << 3)) == (1 << 3));
                            i++;
                            settings.ahrsAutoIntervalMs = CommsMgr.Get32BitValue(packet.payload, ref i);
                            // Uses the same length byte and fixed 20-byte slot as the ping string.
                            count = packet.payload[i++];
                            settings.ahrsInterrogationStr = Encoding.UTF8.GetString(packet.payload, i, count);
                            i += 20;

                            // Each output id is followed by the number of ids the device offers.
                            // SetSettings sends only the ids, so its payload is two bytes shorter
                            // than this one.
                            settings.pingOutputStr = packet.payload[i++];
                            settings.pingOutputStrCount = packet.payload[i++];
                            settings.ahrsOutputStr = packet.payload[i++];
                            settings.ahrsOutputStrCount = packet.payload[i++];

                            settings.aOutMode = (Settings.AnalogueMode)packet.payload[i++];
                            settings.aOutMinRange = CommsMgr.GetfloatValue(packet.payload, ref i);
                            settings.aOutMaxRange = CommsMgr.GetfloatValue(packet.payload, ref i);
                            settings.aOutMinVal = CommsMgr.GetfloatValue(packet.payload, ref i);
                            settings.aOutMaxVal = CommsMgr.GetfloatValue(packet.payload, ref i);

                            dataType = DataType.settings;
                        }
                        break;

                    // There is no data to decode. A missing reply is reported by
                    // ISA500ReplyTimeOut instead.
                    case Command.setSettings:
                        Log.AddLine("Settings updated");
                        break;

                    case Command.getImuCal:
                        dataType = DataType.imuCal;
                        break;

                    case Command.getEchoData:
                        // count is one byte, so a reply holds 0 to 255 echoes of three floats
                        // each, and two echoes need 1 + 24 = 25 payload bytes. The array is
                        // replaced on each reply, so earlier references keep the old data.
                        if (!this.PayloadTooShort(packet, 1))
                        {
                            int count = packet.payload[i++];
                            echoData = new EchoData[count];
                            for (int j = 0; j < count; j++)
                            {
                                echoData[j] = new EchoData();
                                echoData[j].echoTotalTof = CommsMgr.GetfloatValue(packet.payload, ref i);
                                echoData[j].correlation = CommsMgr.GetfloatValue(packet.payload, ref i);
                                echoData[j].signalEnergy = CommsMgr.GetfloatValue(packet.payload, ref i);
                            }
                            dataType = DataType.echoData;
                        }
                        break;

                    // A chunked transfer driven by the replies. A reply longer than 4 bytes holds
                    // a 32-bit start sample number followed by 16-bit samples; these are appended,
                    // and the next request carries the new total as the resume point. A reply of 4
                    // bytes or fewer ends the transfer and raises waveForm.
                    case Command.getWaveform:
                        if (packet.payload.Length > 4)
                        {
                            int sampleNumber = CommsMgr.Get32BitValue(packet.payload, ref i);
                            // A trailing odd byte is dropped by the integer division. A 205-byte
                            // payload gives (205 - 4) / 2 = 100 samples, numbered sampleNumber to
                            // sampleNumber + 99.
                            int sampleCount = (packet.payload.Length - 4) / 2;
                            for (int j = 0; j < sampleCount; j++)
                            {
                                // The cast to short makes Y signed, so a raw value of 65535 is
                                // stored as -1.
                                EchoWaveform.Add(new Point
                                {
                                    X = sampleNumber + j,
                                    Y = (short)CommsMgr.Get16BitValue(packet.payload, ref i)
                                });
                            }

                            // The request payload is the sample total, low byte first, so only
                            // totals up to 65535 fit. After 100 samples it sends 0x64, 0x00.
                            byte[] output = new byte[2];
                            output[0] = (byte)EchoWaveform.Count;
                            output[1] = (byte)(EchoWaveform.Count >> 8);
                            SendMsg((byte)Command.getWaveform, 1000, output);
                        }
                        else
                        {
                            dataType = DataType.waveForm;
                        }

                        break;

                    case Command.setGyroBias:
                        break;

                    case Command.setAccelBias:
                        break;

                    case Command.setMagBias:
                        break;

                    case Command.autoAccelBias:
                        break;

                    case Command.autoGyroBias:
                        break;

                    case Command.ping:
                        break;
                }

                // Raised for every reply from this pid, including replies that set no DataType.
                if (NewInfoReceived != null)
                {
                    NewInfoReceived(dataType);
                }
            }
        }
        #endregion

        #region Public commands

        /// <summary>
        /// The index is the output string id stored in pingOutputStr. With 22 entries, the highest
        /// index, 21, becomes pingOutputStrCount when not connected.
        /// </summary>
        public string[] outputString { get; private set; } = {
                "No string output",                               // 0
                "Northwind Sonar -> distance, temperature",                               // 1
                "Northwind Sonar -> distance, energy, correlation, temperature",       // 2
                "Northwind Sonar -> temperature, multi echo output",                      // 3
                "Northwind Sonar -> temperature, multi echo output with energy and correlation",      // 4
                "Tritech 3P3 -> 000.000m",                        // 5
                "Tritech 2P3 -> 00.000m",                         // 6
                "Tritech 3P2 -> 000.00m",                         // 7
                "Tritech mulitdrop -> x000.000m",                 // 8
                "Benthos -> R00.00",                              // 9
                "Valeport -> $PRVAT",                             // 10
                "NMEA $SDDBT, meters only",                       // 11
                "Tritech PA500 Bathy mode",                       // 12
                "Teledyne PSA 900",                               // 13
                "Ulvertech Bathy",                                // 14
                "Northwind Sonar -> time, temperature",                     // 15
                "Northwind Sonar -> time, energy, correlation, temperature",           // 16
                "Northwind Sonar -> temperature, multi echo (time)",                          // 17
                "Northwind Sonar -> temperature, multi echo (time) with energy and correlation",          // 18
                "NMEA $SDDBT",                              // 19
                "NMEA $SDDPT",                              // 20
                "NMEA $GPSSS"                              // 21
            };

        /// <summary>
        /// Indexed by ahrsOutputStr. Five entries give a count of 4 when not connected.
        /// </summary>
        public string[] ahrsOutputString { get; private set; } = {
                "No string output",                               // 0
                "Northwind Sonar -> heading, pitch, roll",                                // 1
                "Northwind Sonar -> quaternion",                                          // 2
                "TCM2 -> compass, pitch, roll",                   // 3
                "Northwind Sonar -> accelerometer, gyro, magnetometer"                    // 4
            };

        /// <summary>
        /// Each value is sent as the first byte of the setAnalogueOutDac payload. SetAnalogueOutDac
        /// has a scale only for the 0 to 5.5 V, 0 to 11 V, 0 to 20 mA and 0 to 24 mA modes.
        /// </summary>
        public enum DacMode
        {
            dac0to5v5 = 0,
            dac0to11v = 1,
            dac4to20ma = 5,
            dac0to20ma = 6,
            dac0to24ma = 7,
            dacoff = 8,
        }

        /// <summary>
        /// Set by NewLog and cleared by the next AddToLog, which then builds the file name and
        /// writes the header once.
        /// </summary>
        bool newLog;
        /// <summary>
        /// Set by either NewLog or SetLogFile given a non-blank path; nothing in this class clears
        /// it.
        /// </summary>
        public bool logInitialised;
        string logPath;
        /// <summary>
        /// Prepares a new log, with path as the parent folder; the next AddToLog adds a per-device
        /// subfolder and a time-stamped file. A blank path is ignored and the previous log stays in
        /// use. Each call resets logPath, so the subfolder is appended only once per call.
        /// </summary>
        public void NewLog(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            logPath = path;

            newLog = true;
            logInitialised = true;
        }

        /// <summary>
        /// Points at an existing log file to keep appending to, and writes no header. AddToLog
        /// writes no rows while that file does not exist.
        /// </summary>
        public void SetLogFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            logPath = path;

            newLog = false;
            logInitialised = true;
        }

        System.Globalization.CultureInfo culture;
        /// <summary>
        /// Writes one row from the current status without requesting new data, so call it after a
        /// status reply to log fresh values.
        /// </summary>
        public void AddToLog()
        {
            if (newLog)
            {
                newLog = false;
                // The first call after NewLog turns logPath from a folder into a file path: the
                // folder, then the device address as a subfolder, then a UTC time stamp in
                // day_month_year-hour_minute_second form with an unpadded hour, plus .csv.
                logPath += "\\" + AddressToString();
                if (!Directory.Exists(logPath))
                {
                    Directory.CreateDirectory(logPath);
                }

                logPath += "\\" + DateTime.UtcNow.ToString("dd_MM_yy-H_mm_ss") + ".csv";

                // The three attitude columns go into the header only if the IMU bit is set when
                // the header is written; each row checks the bit again.
                string headings = "Date, Time, Temperature (celsius), Distance (meters), Correlation, Energy";
                if (HasImuSensor)
                {
                    headings += ", Heading, Pitch, Roll";
                }
                headings += ", Longitude, Latitude, Altitude (meters)\r\n";
                File.WriteAllText(logPath, headings);
            }

            // Without an existing file nothing is written, so a call before NewLog or SetLogFile,
            // or after SetLogFile named a missing file, has no effect.
            if (File.Exists(logPath))
            {
                // The distance column is echoTotalDistance halved, so 10.0 is logged as 5.000.
                // Every number is formatted with the en-GB culture.
                string info = string.Format(culture, "{0:dd/MM/yy}, {1:H:mm:ss}, {2:0.0}, {3:0.000}, {4:0.000}, {5:0.000}",
                        DateTime.UtcNow, DateTime.UtcNow, status.temperature, status.echoTotalDistance / 2.0, status.echoCorrolation, status.echoEnergy);

                if (HasImuSensor)
                {
                    info += string.Format(culture, ", {0:0.0}, {1:0.0}, {2:0.0}",
                                    status.heading, status.pitch, status.roll);
                }

                // The three position columns are always written, so each row matches the header's
                // column count; without a usable fix they are zeros.
                if (gps != null && gps.fixQuality != GARVOTOR.core.GPS.FixQuality.invalid)
                {
                    info += string.Format(culture, ", {0:0.000000}, {1:0.000000}, {2:0.000}\r\n",
                                    gps.Longitude, gps.Latitude, gps.MSLAltitude);
                }
                else
                {
                    info += ", 0.000000, 0.000000, 0.000\r\n";
                }

                File.AppendAllText(logPath, info);
            }
        }

        /// <summary>
        /// Only sends the request. status is filled when the reply reaches ISA500ReplyReceived.
        /// </summary>
        public void GetStatus()
        {
            SendMsg((byte)Command.getStatus, stdTimeout, null);
        }

        public void GetSettings()
        {
            SendMsg((byte)Command.getSettings, stdTimeout, null);
        }

        /// <summary>
        /// Packs the given settings in the order the getSettings reply is read, minus the two
        /// output-string counts, which gives 125 bytes. The device's own settings property is not
        /// changed. When confirm is false, the message goes with timeout 0 instead of stdTimeout.
        /// </summary>
        public void SetSettings(Settings settings, bool confirm = true)
        {
            int o = 0;
            byte[] data = new byte[1024];
            CommsMgr.Pack32BitValue(settings.baudrate, data, ref o);
            data[o++] = (byte)settings.parity;
            data[o++] = (byte)settings.wordLength;
            data[o++] = (byte)settings.stopBits;
            data[o++] = (byte)settings.serialMode;

            CommsMgr.PackFloat(settings.speedOfSound, data, ref o);
            CommsMgr.PackFloat(settings.minRange, data, ref o);
            CommsMgr.PackFloat(settings.maxRange, data, ref o);
            CommsMgr.PackFloat(settings.distanceOffset, data, ref o);
            CommsMgr.Pack32BitValue(settings.frequency, data, ref o);
            CommsMgr.Pack16BitValue(settings.txPulseWidthUs, data, ref o);
            data[o++] = (byte)settings.txPulseAmplitude;

            // The reverse of the reply decoding: filter (1) and tracking (2) pack to 0x12.
            data[o++] = (byte)((int)settings.detectionMode << 4 | ((int)settings.echoAnalyseMode & 0x0F));

            CommsMgr.PackFloat(settings.correlationThreasholdLow, data, ref o);
            CommsMgr.PackFloat(settings.correlationThreasholdHigh, data, ref o);

            CommsMgr.PackFloat(settings.headingOffset, data, ref o);
            CommsMgr.PackFloat(settings.pitchOffset, data, ref o);
            CommsMgr.PackFloat(settings.rollOffset, data, ref o);

            // The bits match the reply reader: tilt correction is bit 0, horizontal bit 1 and
            // inverted bit 2, so all three true gives 0x07.
            data[o] = 0;
            if (settings.useTiltCorrection)
                data[o] |= (1 << 0);
            if (settings.orientationHorizontal)
                data[o] |= (1 << 1);
            if (settings.orientationInverted)
                data[o] |= (1 << 2);
            o++;

            // Sent as 0 or 1, while the reader accepts any non-zero value.
            data[o] = 0;
            if (settings.useMaxValueOnMissedPing)
            {
                data[o] = 1;
            }
            o++;

            // Bits 0 to 3 are trigger, trigger edge, auto interval and string, so a string-only
            // setting gives 0x08.
            data[o] = 0;
            if (settings.pingUseTrigger)
                data[o] |= (1 << 0);
            if (settings.pingTriggerEdge)
                data[o] |= (1 << 1);
            if (settings.pingUseAutoInterval)
                data[o] |= (1 << 2);
            if (settings.pingUseString)
                data[o] |= (1 << 3);
            o++;

            CommsMgr.Pack32BitValue(settings.pingAutoIntervalMs, data, ref o);
            // The first byte is the UTF-8 byte count, cut to the 20-byte slot that the bytes
            // follow in. The offset then moves a full 20 bytes so the fields after it land where
            // the reader expects them.
            data[o++] = (byte)Math.Min(Encoding.UTF8.GetByteCount(settings.pingInterrogationStr), 20);
            // Copies only the counted bytes; the rest of the slot keeps the zeros of the new
            // array.
            System.Buffer.BlockCopy(Encoding.UTF8.GetBytes(settings.pingInterrogationStr), 0, data, o, data[o - 1]);
            o += 20;

            data[o] = 0;
            if (settings.ahrsUseTrigger)
                data[o] |= (1 << 0);
            if (settings.ahrsTriggerEdge)
                data[o] |= (1 << 1);
            if (settings.ahrsUseAutoInterval)
                data[o] |= (1 << 2);
            if (settings.ahrsUseString)
                data[o] |= (1 << 3);
            o++;

            CommsMgr.Pack32BitValue(settings.ahrsAutoIntervalMs, data, ref o);
            // Uses the same 20-byte slot handling as the ping string.
            data[o++] = (byte)Math.Min(Encoding.UTF8.GetByteCount(settings.ahrsInterrogationStr), 20);
            System.Buffer.BlockCopy(Encoding.UTF8.GetBytes(settings.ahrsInterrogationStr), 0, data, o, data[o - 1]);
            o += 20;

            // Only the ids are sent here, with no count bytes after them, unlike the reply.
            data[o++] = (byte)settings.pingOutputStr;
            data[o++] = (byte)settings.ahrsOutputStr;

            data[o++] = (byte)settings.aOutMode;
            CommsMgr.PackFloat(settings.aOutMinRange, data, ref o);
            CommsMgr.PackFloat(settings.aOutMaxRange, data, ref o);
            CommsMgr.PackFloat(settings.aOutMinVal, data, ref o);
            CommsMgr.PackFloat(settings.aOutMaxVal, data, ref o);

            // Trims the 1024-byte buffer to the 125 bytes written, so the payload length matches
            // the fields.
            Array.Resize(ref data, o);

            if (confirm)
            {
                SendMsg((byte)Command.setSettings, stdTimeout, data);
            }
            else
            {
                SendMsg((byte)Command.setSettings, 0, data);
            }
        }

        /// <summary>
        /// Uses a fixed timeout of 1500 rather than stdTimeout. Its reply is accepted but decodes
        /// nothing.
        /// </summary>
        public void Ping()
        {
            SendMsg((byte)Command.ping, 1500, null);
        }

        /// <summary>
        /// Uses the same fixed timeout as Ping. The switch has no case for its reply, so the event
        /// reports undefined.
        /// </summary>
        public void TestPing()
        {
            SendMsg((byte)Command.testPing, 1500, null);
        }

        public void TestUart()
        {
            SendMsg((byte)Command.testUart, stdTimeout, null);
        }

        /// <summary>
        /// The reply replaces echoData with a new array and raises echoData.
        /// </summary>
        public void GetEchoData()
        {
            SendMsg((byte)Command.getEchoData, stdTimeout, null);
        }

        /// <summary>
        /// Sends the value as 16 bits, with timeout 0 rather than stdTimeout.
        /// </summary>
        public void SetTvgDac(int value)
        {
            int o = 0;
            byte[] data = new byte[2];
            CommsMgr.Pack16BitValue(value, data, ref o);

            SendMsg((byte)Command.setTvgDac, 0, data);
        }

        /// <summary>
        /// Turns a voltage or current into a 16-bit code by dividing the value by full scale/65535
        /// and adding 0.5 before truncating. For dac0to5v5, 2.75 gives 32767.5 + 0.5 = 32768. Codes
        /// above 0xFFFF are clamped, so 6.0 in that mode gives 65535. dac4to20ma and dacoff keep a
        /// scale of 1, so the value is sent as the code itself.
        /// </summary>
        public void SetAnalogueOutDac(DacMode mode, double value)
        {
            int o = 0;
            byte[] data = new byte[3];
            data[o++] = (byte)mode;

            double scale = 1;
            switch(mode)
            {
                case DacMode.dac0to11v:
                    scale = 11.0 / 65535.0;
                    break;

                case DacMode.dac0to5v5:
                    scale = 5.5 / 65535.0;
                    break;

                case DacMode.dac0to20ma:
                    scale = 20.0 / 65535.0;
                    break;

                case DacMode.dac0to24ma:
                    scale = 24.0 / 65535.0;
                    break;
            }

            int dacVal = (int)(value / scale + 0.5);
            if (dacVal > 0xFFFF) dacVal = 0xFFFF;
            CommsMgr.Pack16BitValue(dacVal, data, ref o);

            SendMsg((byte)Command.setAnalogueOutDac, 0, data);
        }

        /// <summary>
        /// Starts a transfer by replacing EchoWaveform with an empty list and asking from sample
        /// offset 0; the reply handler keeps requesting until a short reply ends it. Calling this
        /// again mid-transfer discards the samples collected so far.
        /// </summary>
        public void GetWaveForm()
        {
            EchoWaveform = new List<Point>();
            byte[] output = new byte[2];
            output[0] = 0;
            output[1] = 0;
            SendMsg((byte)Command.getWaveform, 1000, output);
        }

        /// <summary>
        /// Writes the given settings, not necessarily the device's own, under section and key names
        /// that LoadSettingFromFile reads back, so renaming a key breaks loading of existing files.
        /// Enums are stored by name. The output-string counts are not saved.
        /// </summary>
        public void SaveSettingToFile(string fileName, Settings current)
        {
            ConfigFile cfgFile = new ConfigFile();
            cfgFile.Add("info", "serial number", AddressToString(), true);
            cfgFile.Add("info", "firmware version", FirmwareVersionToString(), true);

            cfgFile.Add("comms", "baudrate", current.baudrate, true);
            cfgFile.Add("comms", "parity", current.parity.ToString(), true);
            cfgFile.Add("comms", "data bits", current.wordLength, true);
            cfgFile.Add("comms", "stop bits", current.stopBits, true);
            cfgFile.Add("comms", "serial mode", current.serialMode.ToString(), true);

            cfgFile.Add("acoustic", "speed of sound", current.speedOfSound, true);
            cfgFile.Add("acoustic", "min range", current.minRange, true);
            cfgFile.Add("acoustic", "max range", current.maxRange, true);
            cfgFile.Add("acoustic", "distance offset", current.distanceOffset, true);
            cfgFile.Add("acoustic", "frequency", current.frequency, true);
            cfgFile.Add("acoustic", "tx pulse width us", current.txPulseWidthUs, true);
            cfgFile.Add("acoustic", "tx pulse amplitude", current.txPulseAmplitude, true);
            cfgFile.Add("acoustic", "echo analyse mode", current.echoAnalyseMode.ToString(), true);
            cfgFile.Add("acoustic", "detection mode", current.detectionMode.ToString(), true);

            cfgFile.Add("acoustic advanced", "correlation threashold low", current.correlationThreasholdLow, true);
            cfgFile.Add("acoustic advanced", "correlation threashold high", current.correlationThreasholdHigh, true);
            cfgFile.Add("acoustic advanced", "use tilt correction", current.useTiltCorrection, true);

            cfgFile.Add("altitude", "use max value for missed ping", current.useMaxValueOnMissedPing, true);

            cfgFile.Add("altitude", "output string id", current.pingOutputStr, true);
            cfgFile.Add("altitude", "enable trigger input", current.pingUseTrigger, true);
            cfgFile.Add("altitude", "trigger edge rising", current.pingTriggerEdge, true);
            cfgFile.Add("altitude", "enable autonomos output", current.pingUseAutoInterval, true);
            cfgFile.Add("altitude", "autonomos output rate", current.pingAutoIntervalMs, true);
            cfgFile.Add("altitude", "enable interrogation string", current.pingUseString, true);
            // EscapeUriString turns control characters such as a carriage return into %0D, and the
            // loader reverses this with UnescapeDataString.
            cfgFile.Add("altitude", "interrogation string", Uri.EscapeUriString(current.pingInterrogationStr), true);

            cfgFile.Add("ahrs", "heading offset", current.headingOffset, true);
            cfgFile.Add("ahrs", "pitch offset", current.pitchOffset, true);
            cfgFile.Add("ahrs", "roll offset", current.rollOffset, true);
            cfgFile.Add("ahrs", "horizontal", current.orientationHorizontal, true);
            cfgFile.Add("ahrs", "inverted", current.orientationInverted, true);

            cfgFile.Add("ahrs", "output string id", current.ahrsOutputStr, true);
            cfgFile.Add("ahrs", "enable trigger input", current.ahrsUseTrigger, true);
            cfgFile.Add("ahrs", "trigger edge rising", current.ahrsTriggerEdge, true);
            cfgFile.Add("ahrs", "enable autonomos output", current.ahrsUseAutoInterval, true);
            cfgFile.Add("ahrs", "autonomos output rate", current.ahrsAutoIntervalMs, true);
            cfgFile.Add("ahrs", "enable interrogation string", current.ahrsUseString, true);
            cfgFile.Add("ahrs", "interrogation string", Uri.EscapeUriString(current.ahrsInterrogationStr), true);

            cfgFile.Add("analogue", "mode", current.aOutMode.ToString(), true);
            cfgFile.Add("analogue", "min range", current.aOutMinRange, true);
            cfgFile.Add("analogue", "max range", current.aOutMaxRange, true);
            cfgFile.Add("analogue", "min", current.aOutMinVal, true);
            cfgFile.Add("analogue", "max", current.aOutMaxVal, true);

            cfgFile.Save(fileName, "ISA500", 1);
        }

        /// <summary>
        /// Falls back to 0, the first member, for any name the enum does not define. The match is
        /// case-sensitive, so "rs485" gives RS232.
        /// </summary>
        int GetEnumValue(Type enumType, string str)
        {
            if (false == Enum.IsDefined(enumType, str))
            {
                return 0;
            }
            else
            {
                // Converts the parsed enum member to its underlying integer for the caller's cast.
                return Convert.ToInt32(Enum.Parse(enumType, str) as Enum);
            }
        }

        /// <summary>
        /// Accepts the file only if it loads and its header gives the expected device tag, type
        /// "settings" and version 1; otherwise it logs the problem and leaves settings untouched.
        /// Each missing key falls back to the default in its GetValue call. Values go only into the
        /// device's settings object, and nothing is sent.
        /// </summary>
        public void LoadSettingFromFile(string fileName)
        {
            ConfigFile cfgFile = new ConfigFile();
            if (cfgFile.LoadFromFile(fileName) && (cfgFile.xmlDevice == "ISA500") && (cfgFile.xmlType == "settings") && (cfgFile.xmlVersion == 1))
            {
                settings.baudrate = cfgFile.GetValue("comms", "baudrate", 9600);
                string item = cfgFile.GetValue("comms", "parity", Settings.SerialParity.none.ToString());
                settings.parity = (Settings.SerialParity)GetEnumValue(typeof(Settings.SerialParity), item);
                settings.wordLength = cfgFile.GetValue("comms", "data bits", 8);
                settings.stopBits = cfgFile.GetValue("comms", "stop bits", 1);
                item = cfgFile.GetValue("comms", "serial mode", Settings.SerialMode.RS232.ToString());
                settings.serialMode = (Settings.SerialMode)GetEnumValue(typeof(Settings.SerialMode), item);

                settings.speedOfSound = cfgFile.GetValue("acoustic", "speed of sound", 1482.0f);
                settings.minRange = cfgFile.GetValue("acoustic", "min range", 0.7f);
                settings.maxRange = cfgFile.GetValue("acoustic", "max range", 120.0f);
                settings.distanceOffset = cfgFile.GetValue("acoustic", "distance offset", 0.0f);
                settings.frequency = cfgFile.GetValue("acoustic", "frequency", 500000);
                settings.txPulseWidthUs = cfgFile.GetValue("acoustic", "tx pulse width us", 200);
                settings.txPulseAmplitude = cfgFile.GetValue("acoustic", "tx pulse amplitude", 80);
                item = cfgFile.GetValue("acoustic", "echo analyse mode", Settings.EchoAnalyseMode.strongest.ToString());
                settings.echoAnalyseMode = (Settings.EchoAnalyseMode)GetEnumValue(typeof(Settings.EchoAnalyseMode), item);
                item = cfgFile.GetValue("acoustic", "detection mode", Settings.DetectionMode.correlation.ToString());
                settings.detectionMode = (Settings.DetectionMode)GetEnumValue(typeof(Settings.DetectionMode), item);

                settings.correlationThreasholdLow = cfgFile.GetValue("acoustic advanced", "correlation threashold low", 0.4f);
                settings.correlationThreasholdHigh = cfgFile.GetValue("acoustic advanced", "correlation threashold high", 0.5f);
                settings.useTiltCorrection = cfgFile.GetValue("acoustic advanced", "use tilt correction", false);

                settings.useMaxValueOnMissedPing = cfgFile.GetValue("altitude", "use max value for missed ping", false);

                settings.pingOutputStr = cfgFile.GetValue("altitude", "output string id", 1);
                settings.pingUseTrigger = cfgFile.GetValue("altitude", "enable trigger input", false);
                settings.pingTriggerEdge = cfgFile.GetValue("altitude", "trigger edge rising", false);
                settings.pingUseAutoInterval = cfgFile.GetValue("altitude", "enable autonomos output", false);
                settings.pingAutoIntervalMs = cfgFile.GetValue("altitude", "autonomos output rate", 1000);
                settings.pingUseString = cfgFile.GetValue("altitude", "enable interrogation string", false);
                // A missing key gives the one-character default here, not the strings that
                // LoadDefaultSettings sets.
                settings.pingInterrogationStr = Uri.UnescapeDataString(cfgFile.GetValue("altitude", "interrogation string", "p"));

                settings.headingOffset = cfgFile.GetValue("ahrs", "heading offset", 0.0f);
                settings.pitchOffset = cfgFile.GetValue("ahrs", "pitch offset", 0.0f);
                settings.rollOffset = cfgFile.GetValue("ahrs", "roll offset", 0.0f);
                settings.orientationHorizontal = cfgFile.GetValue("ahrs", "horizontal", false);
                settings.orientationInverted = cfgFile.GetValue("ahrs", "inverted", false);

                settings.ahrsOutputStr = cfgFile.GetValue("ahrs", "output string id", 1);
                settings.ahrsUseTrigger = cfgFile.GetValue("ahrs", "enable trigger input", false);
                settings.ahrsTriggerEdge = cfgFile.GetValue("ahrs", "trigger edge rising", false);
                settings.ahrsUseAutoInterval = cfgFile.GetValue("ahrs", "enable autonomos output", false);
                settings.ahrsAutoIntervalMs = cfgFile.GetValue("ahrs", "autonomos output rate", 1000);
                settings.ahrsUseString = cfgFile.GetValue("ahrs", "enable interrogation string", false);
                settings.ahrsInterrogationStr = Uri.UnescapeDataString(cfgFile.GetValue("ahrs", "interrogation string", "o"));

                item = cfgFile.GetValue("analogue", "mode", Settings.AnalogueMode.off.ToString());
                settings.aOutMode = (Settings.AnalogueMode)GetEnumValue(typeof(Settings.AnalogueMode), item);
                settings.aOutMinRange = cfgFile.GetValue("analogue", "min range", 0.3f);
                settings.aOutMaxRange = cfgFile.GetValue("analogue", "max range", 120.0f);
                settings.aOutMinVal = cfgFile.GetValue("analogue", "min", 0.0f);
                settings.aOutMaxVal = cfgFile.GetValue("analogue", "max", 5.0f);

                // When connected, the counts from the last getSettings reply stay. Otherwise each
                // becomes the highest index of its table, 21 and 4.
                if (!connected)
                {
                    settings.pingOutputStrCount = outputString.Count() - 1;
                    settings.ahrsOutputStrCount = ahrsOutputString.Count() - 1;
                }

                if (NewInfoReceived != null)
                {
                    NewInfoReceived(DataType.loadedSettings);
                }
            }
            else
            {
                Log.AddLine("Invalid Settings file");
            }
        }

        /// <summary>
        /// Resets the local settings to fixed values and raises loadedSettings. detectionMode is
        /// not assigned here and keeps its previous value. Call SetSettings to send the values.
        /// </summary>
        public void LoadDefaultSettings()
        {
            settings.baudrate = 9600;
            settings.parity = Settings.SerialParity.none;
            settings.wordLength = 8;
            settings.stopBits = 1;
            settings.serialMode = Settings.SerialMode.RS232;

            settings.speedOfSound = 1482.0f;
            settings.minRange = 0.7f;
            settings.maxRange = 120.0f;
            settings.distanceOffset = 0.0f;
            settings.frequency = 500000;
            settings.txPulseWidthUs = 200;
            settings.txPulseAmplitude = 80;
            settings.echoAnalyseMode = Settings.EchoAnalyseMode.first;

            settings.correlationThreasholdLow = 0.4f;
            settings.correlationThreasholdHigh = 0.5f;

            settings.headingOffset = 0.0f;
            settings.pitchOffset = 0.0f;
            settings.rollOffset = 0.0f;

            settings.useTiltCorrection = false;
            settings.orientationHorizontal = false;
            settings.orientationInverted = false;

            settings.useMaxValueOnMissedPing = false;
            settings.pingUseTrigger = false;
            settings.pingTriggerEdge = false;
            settings.pingUseAutoInterval = false;
            settings.pingUseString = true;
            settings.pingAutoIntervalMs = 1000;
            settings.pingInterrogationStr = "#p\r";

            settings.ahrsUseTrigger = false;
            settings.ahrsTriggerEdge = false;
            settings.ahrsUseAutoInterval = false;
            settings.ahrsUseString = true;
            settings.ahrsAutoIntervalMs = 1000;
            settings.ahrsInterrogationStr = "#o\r";

            settings.pingOutputStr = 1;
            settings.ahrsOutputStr = 1;

            settings.aOutMode = Settings.AnalogueMode.off;
            settings.aOutMinRange = 0.0f;
            // Follows maxRange, so the analogue range ends at 120.
            settings.aOutMaxRange = settings.maxRange;
            settings.aOutMinVal = 0.0f;
            settings.aOutMaxVal = 5.0f;

            if (!connected)
            {
                settings.pingOutputStrCount = outputString.Count() - 1;
                settings.ahrsOutputStrCount = ahrsOutputString.Count() - 1;
            }

            if (NewInfoReceived != null)
            {
                NewInfoReceived(DataType.loadedSettings);
            }
        }
        #endregion
    }
}
