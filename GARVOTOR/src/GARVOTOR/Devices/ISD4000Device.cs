/*
 * Drives a sensor that reports pressure, depth, temperature and attitude over a packet link.
 * Request methods send numbered commands. One reply handler decodes each answer into the shared
 * Status, Settings, calibration-certificate and sensor-info objects, then raises NewInfoReceived
 * with a DataType naming what changed. Every reply is also handed to an Ahrs helper, and valid
 * status replies are reported to an AutoPoller built for getStatus. Settings can be packed back to
 * the device, saved to or loaded from a config file, or reset to defaults, and calibration
 * certificates move between the device, XML files and back. AddToLog appends the latest readings
 * and GPS fix to a CSV file that NewLog starts.
 */
using System;
using System.Linq;
using System.IO;
using System.Xml.Linq;
using System.Collections.Generic;

using Comms;
using Comms.Packet;

namespace GARVOTOR.Devices
{
    /// <summary>
    /// Decoded device state lives in public objects that are created once in Initialise and then
    /// only overwritten field by field, so callers can keep references to status, settings and the
    /// certificate objects across replies.
    /// </summary>
    public class ISD4000Device : GarvotorDevice
    {
        /// <summary>
        /// Receives every reply payload before the command switch, and is given the IMU command
        /// codes in Initialise; status replies also push attitude into it through SetImu.
        /// </summary>
        public Ahrs ahrs;
        /// <summary>
        /// Holds the base folder given to NewLog until the next AddToLog turns it into the full CSV
        /// file path; later calls append to that file.
        /// </summary>
        private string logPath;
        /// <summary>
        /// Set by NewLog and cleared by the next AddToLog, which then creates the folder and writes
        /// the header once.
        /// </summary>
        private bool newLog;
        /// <summary>
        /// True between a tareDepth reply and the getSettings reply it triggers, so that settings
        /// reply is reported as tareUpdated; any reply timeout clears it.
        /// </summary>
        private bool tareCommandPending;
        /// <summary>
        /// Built for the getStatus command; the reply handler tells it about each status reply that
        /// passes the length check.
        /// </summary>
        public AutoPoller statusPoller;

        /// <summary>
        /// Overwritten in place by each 50-byte getStatus reply.
        /// </summary>
        public Status status { get; private set; }
        /// <summary>
        /// Filled from getSettings replies, LoadSettingFromFile or LoadDefaultSettings; SetSettings
        /// packs its own argument rather than reading this object.
        /// </summary>
        public Settings settings { get; private set; }
        /// <summary>
        /// Filled by the getPressureCalCert reply or by LoadPressureCalFromFile, and written out by
        /// SavePressureCalToFile.
        /// </summary>
        public PressureCalCert pressureCalCert { get; private set; }
        /// <summary>
        /// Filled by the getTemperatureCalCert reply or by LoadTemperatureCalFromFile, and written
        /// out by SaveTemperatureCalToFile.
        /// </summary>
        public TemperatureCalCert temperatureCalCert { get; private set; }
        /// <summary>
        /// Filled by the getPressureSensorInfo reply, which the status decoding requests when the
        /// pressure sensor turns from not initialised to initialised.
        /// </summary>
        public SensorInfo sensorInfo { get; private set; }
        /// <summary>
        /// Optional; AddToLog writes its position only when it is set and its fix quality is not
        /// invalid, otherwise zeros.
        /// </summary>
        public GARVOTOR.core.GPS gps { get; set; }
        /// <summary>
        /// Starts true and is recomputed from bit 0x02 of config on every decoded reply; when
        /// false, status attitude is zeroed and the log leaves out the pitch, roll and heading
        /// columns.
        /// </summary>
        public bool HasImuSensor { get; private set; }

        /// <summary>
        /// Indexed by settings.depthOutputStr, so index 0 means no output; with six entries,
        /// offline loads set depthOutputStrCount to 5.
        /// </summary>
        public string[] outputString { get; private set; } = new string[]
        {
            "No string output",
            "Exemplar Marine -> depth, pressure, temperature",
            "Valeport mini IPS",
            "Digiquartz -> pressure in PSI xxxxxx.xx<CRLF>",
            "PS-30 -> depth and temperature Sx.xxE+xxTxxxc<CRLF>",
            "$SDDBS,x.xxx,f,x.xxx,M,x.xxxF*xx<CRLF>"
        };

        /// <summary>
        /// Indexed by settings.ahrsOutputStr; its seven entries give an offline ahrsOutputStrCount
        /// of 6.
        /// </summary>
        public string[] ahrsOutputString { get; private set; } = new string[]
        {
            "No string output",
            "Exemplar Marine -> heading, pitch, roll",
            "Exemplar Marine -> quaternion",
            "TCM2 -> compass, pitch, roll",
            "Exemplar Marine -> accelerometer, gyro, magnetometer",
            "Exemplar Marine -> heading, pitch, roll, accelerometer, gyro, magnetometer",
            "Exemplar Marine -> w,x,y,z, accelerometer, gyro, magnetometer"
        };

        /// <summary>
        /// Used for the CSV rows so dates and numbers format the same on every machine; en-GB uses
        /// a dot as decimal separator, which keeps the comma column separators unambiguous.
        /// </summary>
        private System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("en-GB");

        /// <summary>
        /// Both constructors end in Initialise, so event wiring and the state objects are the same
        /// however the device is created.
        /// </summary>
        public ISD4000Device(UInt32 dstAddress = 0xFFFFFFFF) : base(dstAddress)
        {
            Initialise();
        }

        /// <summary>
        /// Builds on a device already known to the base class, then sets up this class's state and
        /// handlers as a fresh instance would.
        /// </summary>
        public ISD4000Device(GarvotorDevice device) : base(device)
        {
            Initialise();
        }

        /// <summary>
        /// Must run only once per instance: it subscribes the two reply handlers, and subscribing
        /// again would make every reply be decoded twice.
        /// </summary>
        private void Initialise()
        {
            newLog = false;
            tareCommandPending = false;
            culture = new System.Globalization.CultureInfo("en-GB");
            status = new Status();
            settings = new Settings();
            pressureCalCert = new PressureCalCert();
            temperatureCalCert = new TemperatureCalCert();
            sensorInfo = new SensorInfo();
            // Gives Ahrs this device together with the numeric codes of the IMU data, IMU
            // calibration and bias commands.
            ahrs = new Ahrs(this, (int)Command.getImuData, (int)Command.getImuCal, (int)Command.setGyroBias, (int)Command.setAccelBias, (int)Command.setMagBias, (int)Command.autoAccelBias, (int)Command.autoGyroBias);

            // Replies and timeouts raised by the base class are routed to the two handlers below.
            ReplyReceived += ISD4000ReplyReceived;
            ReplyTimeOut += ISD4000ReplyTimeOut;

            // Readings read as zero until the first valid status reply overwrites them.
            status.pressure = 0;
            status.depth = 0;
            status.temperature = 0;
            status.pitch = 0;
            status.roll = 0;
            status.heading = 0;
            status.q0 = 0;
            status.q1 = 0;
            status.q2 = 0;
            status.q3 = 0;
            status.pressureSensorInitialised = false;
            // Treated as present until a reply lets the handler read the config bit.
            HasImuSensor = true;

            statusPoller = new AutoPoller(this, (int)Command.getStatus);
        }

        /// <summary>
        /// Runs when a sent command gets no reply in time; only a failed settings write is logged,
        /// and every timeout clears the tare flag.
        /// </summary>
        private void ISD4000ReplyTimeOut(Ipacket packetx, int timeout)
        {
            PacketV1 packet = (PacketV1)packetx;
            int cmd = packet.header.command;

            // Cleared on any timeout, not only the tare's, so a later ordinary settings read is
            // never reported as the tare result.
            tareCommandPending = false;

            if (cmd == (int)Command.setSettings)
            {
                Log.AddLine("Warning: settings failed to update");
            }
        }

        /// <summary>
        /// Decodes one reply by command code into the shared objects, then raises NewInfoReceived
        /// with the matching DataType. Acknowledgement-only commands such as setSettings or
        /// calPressure just log a line and report DataType.undefined, as do replies that fail a
        /// length check.
        /// </summary>
        private void ISD4000ReplyReceived(Ipacket packetx)
        {
            // Replies received in bootloader mode are ignored entirely, and no NewInfoReceived
            // event is raised for them.
            if(this.mode == DeviceMode.Bootloader)
                return;
            
            PacketV1 packet = (PacketV1)packetx;
            Command cmd = (Command)packet.header.command;
            DataType returnDataType = DataType.undefined;
            int offset = 0;

            // Only replies from the ISD4000 pid are decoded; any other pid leaves state untouched
            // and raises no event.
            switch (pid)
            {
                case DevicePid.ISD4000:

                    // Every reply payload, whatever its command, goes to Ahrs before the switch
                    // below, so the imuData and imuCal cases need only set the DataType.
                    ahrs.ProcessReply(packet.header.command, packet.payload);

                    // Re-read on every reply, so the status case further down always uses the
                    // config bit from the current reply.
                    HasImuSensor = ((this.config & 0x02) == 0x02);

                    int len, year, month, day;

                    switch (cmd)
                    {
                        // The descriptor payload is not parsed here; only the event type is set.
                        case Command.getDescriptor:
                            returnDataType = DataType.descriptor;
                            break;

                        case Command.getStatus:
                            // 50 bytes are ten floats (40), a 16-bit word (2) and two more floats
                            // (8). A payload that fails this check skips all decoding and the
                            // event reports undefined.
                            if (!PayloadLengthWrong(packet, 50))
                            {
                                status.pressure = CommsMgr.GetfloatValue(packet.payload, ref offset);
                                status.depth = CommsMgr.GetfloatValue(packet.payload, ref offset);
                                status.temperature = CommsMgr.GetfloatValue(packet.payload, ref offset);
                                status.pitch = CommsMgr.GetfloatValue(packet.payload, ref offset);
                                status.roll = CommsMgr.GetfloatValue(packet.payload, ref offset);
                                status.heading = CommsMgr.GetfloatValue(packet.payload, ref offset);
                                status.q0 = CommsMgr.GetfloatValue(packet.payload, ref offset);
                                status.q1 = CommsMgr.GetfloatValue(packet.payload, ref offset);
                                status.q2 = CommsMgr.GetfloatValue(packet.payload, ref offset);
                                status.q3 = CommsMgr.GetfloatValue(packet.payload, ref offset);
                                // Attitude goes to Ahrs before the no-IMU zeroing below, so Ahrs
                                // receives the values as sent.
                                ahrs.SetImu(status.heading, status.pitch, status.roll, status.q0, status.q1, status.q2, status.q3);

                                // Peeks, without advancing offset, at the second byte of the
                                // 16-bit word at offset 40; bit 0x10 there flags the pressure
                                // sensor as initialised. The same word is then read as
                                // maxPressure.
                                if ((packet.payload[offset + 1] & 0x10) == 0x10)
                                {
                                    // Sensor info is requested only on the change from not
                                    // initialised to initialised, not on every status reply.
                                    if (!status.pressureSensorInitialised)
                                    {
                                        GetPressureSensorInfo();
                                    }
                                    status.pressureSensorInitialised = true;
                                }
                                else
                                {
                                    // Clearing the flag lets a later re-initialisation request the
                                    // sensor info again.
                                    status.pressureSensorInitialised = false;
                                }

                                // The 0x0FFF mask keeps the low 12 bits. Example: a word of 0x1064
                                // gives maxPressure 0x064, which is 100.
                                status.maxPressure = CommsMgr.Get16BitValue(packet.payload, ref offset) & 0x0FFF;
                                status.unCalPressure = CommsMgr.GetfloatValue(packet.payload, ref offset);
                                status.unCalTemperature = CommsMgr.GetfloatValue(packet.payload, ref offset);

                                // Without an IMU the attitude fields are zeroed after decoding, so
                                // callers never see whatever the device put in those slots.
                                if (!HasImuSensor)
                                {
                                    status.pitch = 0;
                                    status.roll = 0;
                                    status.heading = 0;
                                    status.q0 = 0;
                                    status.q1 = 0;
                                    status.q2 = 0;
                                    status.q3 = 0;
                                }

                                returnDataType = DataType.status;
                                // The poller hears only about status replies that passed the
                                // length check.
                                statusPoller.ReplyReceived();
                            }
                            break;

                        case Command.getImuData:
                            returnDataType = DataType.imuData;
                            break;

                        case Command.getSettings:
                            // 111 bytes: serial setup 8, three offsets 12, an orientation flag
                            // byte, then the depth flag byte with a 4-byte interval, a length byte
                            // and a 20-byte slot (26), the AHRS block of the same shape (26), the
                            // tare flag, length byte and 20-byte slot (22), four output-string
                            // bytes and three floats (12).
                            if (!PayloadLengthWrong(packet, 111))
                            {
                                settings.baudrate = CommsMgr.Get32BitValue(packet.payload, ref offset);
                                // Parity and serial mode bytes are cast straight to the enums; a
                                // byte outside their members stays as an unnamed enum value.
                                settings.parity = (Settings.SerialParity)packet.payload[offset++];
                                settings.wordLength = packet.payload[offset++];
                                settings.stopBits = packet.payload[offset++];
                                settings.serialMode = (Settings.SerialMode)packet.payload[offset++];

                                settings.headingOffset = CommsMgr.GetfloatValue(packet.payload, ref offset);
                                settings.pitchOffset = CommsMgr.GetfloatValue(packet.payload, ref offset);
                                settings.rollOffset = CommsMgr.GetfloatValue(packet.payload, ref offset);

                                // Bit 0 is inverted: a clear bit means inertial mode, matching
                                // SetSettings, which sets the bit only when inertialMode is false.
                                settings.inertialMode = ((packet.payload[offset] & 0x01) != 0x01);
                                settings.orientationHorizontal = ((packet.payload[offset] & 0x02) == 0x02);
                                settings.orientationInverted = ((packet.payload[offset] & 0x04) == 0x04);
                                offset++;
                                // The depth flag byte carries the auto-interval flag in bit 2 and
                                // the interrogation-string flag in bit 3; its other bits are not
                                // read.
                                settings.depthUseAutoInterval = ((packet.payload[offset] & 0x04) == 0x04);
                                settings.depthUseString = ((packet.payload[offset] & 0x08) == 0x08);
                                offset++;
                                settings.depthAutoIntervalMs = CommsMgr.Get32BitValue(packet.payload, ref offset);
                                // The length byte gives the text's byte count, but the slot after
                                // it always takes 20 bytes. Example: length 3 with "#d\r" reads 3
                                // bytes, then offset jumps past the whole 20-byte slot.
                                len = packet.payload[offset++];
                                try
                                {
                                    // GetString throws when offset plus length runs past the
                                    // payload; the catch turns that into an empty string and
                                    // parsing carries on at the fixed slot position.
                                    settings.depthInterrogationStr = System.Text.Encoding.UTF8.GetString(packet.payload, offset, len);
                                }
                                catch
                                {
                                    settings.depthInterrogationStr = "";
                                }
                                offset += 20;

                                // The AHRS block mirrors the depth block: flags in bits 2 and 3, a
                                // 32-bit interval, then a length byte and a 20-byte slot.
                                settings.ahrsUseAutoInterval = ((packet.payload[offset] & 0x04) == 0x04);
                                settings.ahrsUseString = ((packet.payload[offset] & 0x08) == 0x08);
                                offset++;
                                settings.ahrsAutoIntervalMs = CommsMgr.Get32BitValue(packet.payload, ref offset);
                                len = packet.payload[offset++];
                                try
                                {
                                    settings.ahrsInterrogationStr = System.Text.Encoding.UTF8.GetString(packet.payload, offset, len);
                                }
                                catch
                                {
                                    settings.ahrsInterrogationStr = "";
                                }
                                offset += 20;

                                settings.useTareString = false;
                                // Any non-zero byte enables the tare string; SetSettings writes
                                // only bit 0.
                                if (packet.payload[offset++] != 0)
                                {
                                    settings.useTareString = true;
                                }
                                len = packet.payload[offset++];
                                try
                                {
                                    settings.tareStr = System.Text.Encoding.UTF8.GetString(packet.payload, offset, len);
                                }
                                catch
                                {
                                    settings.tareStr = "";
                                }
                                offset += 20;

                                // Four single bytes: the chosen depth string index and a depth
                                // count, then the same pair for AHRS. When connected the counts
                                // come only from this reply; offline loads set them from the local
                                // tables.
                                settings.depthOutputStr = packet.payload[offset++];
                                settings.depthOutputStrCount = packet.payload[offset++];
                                settings.ahrsOutputStr = packet.payload[offset++];
                                settings.ahrsOutputStrCount = packet.payload[offset++];

                                // Three floats end the payload at byte 111: tare, depth offset and
                                // latitude.
                                settings.depthTare = CommsMgr.GetfloatValue(packet.payload, ref offset);
                                settings.depthOffset = CommsMgr.GetfloatValue(packet.payload, ref offset);
                                settings.latitude = CommsMgr.GetfloatValue(packet.payload, ref offset);

                                // A settings reply that follows a tare reply is reported as
                                // tareUpdated instead of settings, and the flag is cleared so only
                                // that one reply is relabelled.
                                if (tareCommandPending)
                                {
                                    tareCommandPending = false;
                                    returnDataType = DataType.tareUpdated;
                                }
                                else
                                {
                                    returnDataType = DataType.settings;
                                }
                            }
                            break;

                        // Certificate layout: a date (16-bit year, month byte, day byte), six
                        // zero-terminated text slots of 21, 51, 51, 51, 21 and 151 bytes, a 32-bit
                        // value, a count byte with 8 bytes per point, then a second date and count
                        // with the verify points. Example: the count byte sits at offset 354, and
                        // 3 points end at 379 where the verify date starts.
                        case Command.getPressureCalCert:
                            year = CommsMgr.Get16BitValue(packet.payload, ref offset);
                            month = packet.payload[offset++];
                            day = packet.payload[offset++];
                            try
                            {
                                // An impossible date, such as month 0, makes the DateTime
                                // constructor throw; DateTime.MinValue then stands for no date.
                                pressureCalCert.date = new DateTime(year, month, day);
                            }
                            catch
                            {
                                pressureCalCert.date = DateTime.MinValue;
                            }

                            // StrLen counts up to the first zero byte, so each field takes only
                            // its text; the fixed slot size then moves offset to the next field
                            // whatever the text length.
                            pressureCalCert.number = System.Text.Encoding.UTF8.GetString(packet.payload, offset, StrLen(packet.payload, offset));
                            offset += 21;
                            pressureCalCert.organisation = System.Text.Encoding.UTF8.GetString(packet.payload, offset, StrLen(packet.payload, offset));
                            offset += 51;
                            pressureCalCert.person = System.Text.Encoding.UTF8.GetString(packet.payload, offset, StrLen(packet.payload, offset));
                            offset += 51;
                            pressureCalCert.equipment = System.Text.Encoding.UTF8.GetString(packet.payload, offset, StrLen(packet.payload, offset));
                            offset += 51;
                            pressureCalCert.equipmentSn = System.Text.Encoding.UTF8.GetString(packet.payload, offset, StrLen(packet.payload, offset));
                            offset += 21;
                            pressureCalCert.other = System.Text.Encoding.UTF8.GetString(packet.payload, offset, StrLen(packet.payload, offset));
                            offset += 151;
                            // The 32-bit value after the text slots is the sensor serial here and
                            // the ADC offset in the temperature certificate; that is the only
                            // layout difference between the two.
                            pressureCalCert.sensorSn = CommsMgr.Get32BitValue(packet.payload, ref offset);

                            len = packet.payload[offset++];
                            // The one-byte count limits each list to 255 points; a count of 0
                            // gives an empty array, not null.
                            pressureCalCert.calPoints = new CalPoint[len];
                            for (int i = 0; i < len; i++)
                            {
                                // Each point is two floats read measured then applied, the same
                                // order the send methods pack.
                                pressureCalCert.calPoints[i] = new CalPoint();
                                pressureCalCert.calPoints[i].measured = CommsMgr.GetfloatValue(packet.payload, ref offset);
                                pressureCalCert.calPoints[i].applied = CommsMgr.GetfloatValue(packet.payload, ref offset);
                            }

                            // The verify date follows the last calibration point, so its position
                            // depends on the count read above.
                            year = CommsMgr.Get16BitValue(packet.payload, ref offset);
                            month = packet.payload[offset++];
                            day = packet.payload[offset++];
                            try
                            {
                                pressureCalCert.verifyDate = new DateTime(year, month, day);
                            }
                            catch
                            {
                                pressureCalCert.verifyDate = DateTime.MinValue;
                            }

                            // Second list of points, read the same way as the calibration points.
                            len = packet.payload[offset++];
                            pressureCalCert.verifyPoints = new CalPoint[len];
                            for (int i = 0; i < len; i++)
                            {
                                pressureCalCert.verifyPoints[i] = new CalPoint();
                                pressureCalCert.verifyPoints[i].measured = CommsMgr.GetfloatValue(packet.payload, ref offset);
                                pressureCalCert.verifyPoints[i].applied = CommsMgr.GetfloatValue(packet.payload, ref offset);
                            }

                            returnDataType = DataType.pressureCalCert;
                            break;

                        // Same layout as the pressure certificate, with the 32-bit field after the
                        // text read as the ADC offset.
                        case Command.getTemperatureCalCert:
                            year = CommsMgr.Get16BitValue(packet.payload, ref offset);
                            month = packet.payload[offset++];
                            day = packet.payload[offset++];
                            try
                            {
                                temperatureCalCert.date = new DateTime(year, month, day);
                            }
                            catch
                            {
                                temperatureCalCert.date = DateTime.MinValue;
                            }

                            temperatureCalCert.number = System.Text.Encoding.UTF8.GetString(packet.payload, offset, StrLen(packet.payload, offset));
                            offset += 21;
                            temperatureCalCert.organisation = System.Text.Encoding.UTF8.GetString(packet.payload, offset, StrLen(packet.payload, offset));
                            offset += 51;
                            temperatureCalCert.person = System.Text.Encoding.UTF8.GetString(packet.payload, offset, StrLen(packet.payload, offset));
                            offset += 51;
                            temperatureCalCert.equipment = System.Text.Encoding.UTF8.GetString(packet.payload, offset, StrLen(packet.payload, offset));
                            offset += 51;
                            temperatureCalCert.equipmentSn = System.Text.Encoding.UTF8.GetString(packet.payload, offset, StrLen(packet.payload, offset));
                            offset += 21;
                            temperatureCalCert.other = System.Text.Encoding.UTF8.GetString(packet.payload, offset, StrLen(packet.payload, offset));
                            offset += 151;
                            temperatureCalCert.adcOffset = CommsMgr.Get32BitValue(packet.payload, ref offset);

                            len = packet.payload[offset++];
                            temperatureCalCert.calPoints = new CalPoint[len];
                            for (int i = 0; i < len; i++)
                            {
                                temperatureCalCert.calPoints[i] = new CalPoint();
                                temperatureCalCert.calPoints[i].measured = CommsMgr.GetfloatValue(packet.payload, ref offset);
                                temperatureCalCert.calPoints[i].applied = CommsMgr.GetfloatValue(packet.payload, ref offset);
                            }

                            year = CommsMgr.Get16BitValue(packet.payload, ref offset);
                            month = packet.payload[offset++];
                            day = packet.payload[offset++];
                            try
                            {
                                temperatureCalCert.verifyDate = new DateTime(year, month, day);
                            }
                            catch
                            {
                                temperatureCalCert.verifyDate = DateTime.MinValue;
                            }

                            len = packet.payload[offset++];
                            temperatureCalCert.verifyPoints = new CalPoint[len];
                            for (int i = 0; i < len; i++)
                            {
                                temperatureCalCert.verifyPoints[i] = new CalPoint();
                                temperatureCalCert.verifyPoints[i].measured = CommsMgr.GetfloatValue(packet.payload, ref offset);
                                temperatureCalCert.verifyPoints[i].applied = CommsMgr.GetfloatValue(packet.payload, ref offset);
                            }

                            returnDataType = DataType.temperatureCalCert;
                            break;

                        // Write acknowledgements only log; the event still fires, with
                        // DataType.undefined.
                        case Command.setSettings:
                            Log.AddLine("Settings updated");
                            break;

                        case Command.getImuCal:
                            returnDataType = DataType.imuCal;
                            break;

                        case Command.calPressure:
                            Log.AddLine("Pressure sensor calibration updated");
                            break;

                        case Command.calTemperature:
                            Log.AddLine("Temperature sensor calibration updated");
                            break;

                        // Six single bytes, a 32-bit serial, a 4-byte date and two floats: 6 + 4 +
                        // 4 + 8 = 22 bytes read, with no length check.
                        case Command.getPressureSensorInfo:
                            sensorInfo.sensorClass = packet.payload[offset++];
                            sensorInfo.group = packet.payload[offset++];
                            sensorInfo.year = packet.payload[offset++];
                            sensorInfo.week = packet.payload[offset++];
                            sensorInfo.bufSize = packet.payload[offset++];
                            sensorInfo.status = packet.payload[offset++];
                            sensorInfo.sn = CommsMgr.Get32BitValue(packet.payload, ref offset);

                            // Same date encoding as the certificates; an impossible date becomes
                            // DateTime.MinValue.
                            year = CommsMgr.Get16BitValue(packet.payload, ref offset);
                            month = packet.payload[offset++];
                            day = packet.payload[offset++];
                            try
                            {
                                sensorInfo.calDate = new DateTime(year, month, day);
                            }
                            catch
                            {
                                sensorInfo.calDate = DateTime.MinValue;
                            }

                            sensorInfo.minPressure = CommsMgr.GetfloatValue(packet.payload, ref offset);
                            sensorInfo.maxPressure = CommsMgr.GetfloatValue(packet.payload, ref offset);
                            returnDataType = DataType.pressureSensorInfo;
                            break;

                        // Tare is two-step: this acknowledgement requests the settings, and the
                        // flag makes that later settings reply count as tareUpdated.
                        case Command.tareDepth:
                            GetSettings();
                            tareCommandPending = true;
                            break;
                    }

                    // Raised for every ISD4000 reply that gets past the bootloader check,
                    // including undefined ones, after all state for that reply has been written.
                    if (this.NewInfoReceived != null)
                    {
                        this.NewInfoReceived(returnDataType);
                    }
                    break;
            }
        }

        /// <summary>
        /// Counts bytes from offset to the first zero byte, or to the end of the array when no zero
        /// follows. Example: bytes 41 42 00 starting at offset give 2; an offset equal to
        /// data.Length gives 0.
        /// </summary>
        private int StrLen(byte[] data, int offset)
        {
            int i = offset;

            while ((i < data.Length) && (data[i] != 0))
            {
                i++;
            }

            return i - offset;
        }

        /// <summary>
        /// Readings from the last valid status reply; Euler angles and the q0 to q3 quaternion
        /// arrive together and are zeroed when there is no IMU.
        /// </summary>
        public class Status
        {
            public float pressure;
            public float depth;
            public float temperature;
            public float pitch;
            public float roll;
            public float heading;
            public float q0;
            public float q1;
            public float q2;
            public float q3;
            /// <summary>
            /// Low 12 bits of the status word that also carries the sensor-initialised flag.
            /// </summary>
            public float maxPressure;
            public bool pressureSensorInitialised;
            /// <summary>
            /// Raw readings that follow the 16-bit word in the status reply.
            /// </summary>
            public float unCalPressure;
            public float unCalTemperature;
        }

        /// <summary>
        /// Mirrors the settings payload field by field; the bit-packed flags are split into
        /// separate bools here and recombined by SetSettings.
        /// </summary>
        public class Settings
        {
            public int baudrate;
            public SerialParity parity;
            public int wordLength;
            public int stopBits;
            public SerialMode serialMode;
            public float headingOffset;
            public float pitchOffset;
            public float rollOffset;
            /// <summary>
            /// Stored on the wire as bit 0 inverted: true here means the bit is clear.
            /// </summary>
            public bool inertialMode;
            public bool orientationHorizontal;
            public bool orientationInverted;
            public bool depthUseAutoInterval;
            public bool depthUseString;
            /// <summary>
            /// Interval in milliseconds, sent and read as a 32-bit value.
            /// </summary>
            public int depthAutoIntervalMs;
            /// <summary>
            /// Sent as UTF-8 in a 20-byte slot, so only the first 20 bytes reach the device.
            /// </summary>
            public string depthInterrogationStr;
            public bool ahrsUseAutoInterval;
            public bool ahrsUseString;
            public int ahrsAutoIntervalMs;
            public string ahrsInterrogationStr;
            public bool useTareString;
            public string tareStr;
            /// <summary>
            /// Index into outputString; the count after it is filled from the device or, offline,
            /// set to the table's last index.
            /// </summary>
            public int depthOutputStr;
            public int depthOutputStrCount;
            /// <summary>
            /// Index into ahrsOutputString, paired with its count the same way as the depth fields.
            /// </summary>
            public int ahrsOutputStr;
            public int ahrsOutputStrCount;
            public float depthTare;
            public float depthOffset;
            public float latitude;

            /// <summary>
            /// Written as raw bytes in declaration order: RS232 is 0, RS485 1, RS485Term 2.
            /// </summary>
            public enum SerialMode
            {
                RS232,
                RS485,
                RS485Term
            };

            /// <summary>
            /// Byte values 0 to 4 in declaration order; a name not found in a settings file maps to
            /// 0, None.
            /// </summary>
            public enum SerialParity
            {
                None,
                Odd,
                Even,
                Mark,
                Space
            };
        }

        /// <summary>
        /// Defaults are empty strings and MinValue dates so the XML save works before any
        /// certificate has been read, since XAttribute rejects null values; point arrays stay null
        /// until filled.
        /// </summary>
        public class PressureCalCert
        {
            public DateTime date;
            public string number;
            public string organisation;
            public string person;
            public string equipment;
            public string equipmentSn;
            public string other;
            /// <summary>
            /// Filled only from the device reply; the XML save does not write it and the XML load
            /// does not restore it.
            /// </summary>
            public int sensorSn;
            public CalPoint[] calPoints;
            public DateTime verifyDate;
            public CalPoint[] verifyPoints;

            public PressureCalCert()
            {
                date = DateTime.MinValue;
                number = "";
                organisation = "";
                person = "";
                equipment = "";
                equipmentSn = "";
                other = "";
                sensorSn = 0;
                verifyDate = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Same shape as PressureCalCert, with adcOffset in place of the sensor serial; adcOffset
        /// is also saved to and restored from XML.
        /// </summary>
        public class TemperatureCalCert
        {
            public DateTime date;
            public string number;
            public string organisation;
            public string person;
            public string equipment;
            public string equipmentSn;
            public string other;
            /// <summary>
            /// Read from the certificate reply and sent back by SetAdcTemperatureCal after a file
            /// load.
            /// </summary>
            public int adcOffset;
            public CalPoint[] calPoints;
            public DateTime verifyDate;
            public CalPoint[] verifyPoints;

            public TemperatureCalCert()
            {
                date = DateTime.MinValue;
                number = "";
                organisation = "";
                person = "";
                equipment = "";
                equipmentSn = "";
                other = "";
                adcOffset = 0;
                verifyDate = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Filled from the getPressureSensorInfo reply; year and week are single bytes kept apart
        /// from the full calDate.
        /// </summary>
        public class SensorInfo
        {
            public int sensorClass;
            public int group;
            public int year;
            public int week;
            public int bufSize;
            public int status;
            public int sn;
            public DateTime calDate;
            public float minPressure;
            public float maxPressure;
        }

        /// <summary>
        /// One calibration pair; on the wire and in XML the measured value comes first (x) and the
        /// applied value second (y).
        /// </summary>
        public class CalPoint
        {
            public float measured;
            public float applied;

            public CalPoint()
            {
                measured = 0;
                applied = 0;
            }

            public CalPoint(float x, float y)
            {
                measured = x;
                applied = y;
            }
        }

        /// <summary>
        /// Numeric codes sent as the packet command and matched against reply headers, so each
        /// value must stay as the device expects.
        /// </summary>
        private enum Command
        {
            getDescriptor = 2,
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
            tareDepth = 20,
            setPressureCalVerifyPoints = 21,
            calPressure = 22,
            setTemperatureCalVerifyPoints = 23,
            calTemperature = 24,
            /// <summary>
            /// Used both by CalAdcTemperature with no payload and by SetAdcTemperatureCal with a
            /// 4-byte offset.
            /// </summary>
            calTemperatureAdc = 25,
            getPressureCalCert = 27,
            getTemperatureCalCert = 28,
            getPressureSensorInfo = 29,
            testUart = 30
        };

        /// <summary>
        /// Tells NewInfoReceived listeners which object just changed; loadedSettings comes from the
        /// file and default loaders, not from a reply.
        /// </summary>
        public enum DataType
        {
            undefined,
            loadedSettings,
            status,
            imuData,
            imuCal,
            settings,
            tareUpdated,
            descriptor,
            pressureCalCert,
            temperatureCalCert,
            pressureSensorInfo
        };

        public delegate void CmdFailedDelegate();
        public event CmdFailedDelegate CmdFailed;

        /// <summary>
        /// Handlers run synchronously inside the reply handler or the settings loader that raises
        /// the event.
        /// </summary>
        public delegate void NewInfoReceivedDelegate(DataType dataType);
        public event NewInfoReceivedDelegate NewInfoReceived;

        /// <summary>
        /// Only records the folder; the file itself is created by the next AddToLog.
        /// </summary>
        public void NewLog(string path)
        {
            logPath = path;
            newLog = true;
        }

        /// <summary>
        /// On the first call after NewLog it builds folder\address\timestamp.csv, creates the
        /// folder and writes the header; every call then appends one row of the current readings.
        /// Before any NewLog, logPath is null and File.Exists returns false, so nothing is written.
        /// </summary>
        public void AddToLog()
        {
            if (newLog)
            {
                newLog = false;
                // Each device address gets its own subfolder under the folder given to NewLog.
                logPath = logPath + "\\" + this.AddressToString();
                if (!Directory.Exists(logPath))
                {
                    Directory.CreateDirectory(logPath);
                }
                // The file name is the UTC start time as day_month_year-hour_minute_second, with
                // no leading zero on the hour.
                logPath = logPath + "\\" + DateTime.UtcNow.ToString("dd_MM_yy-H_mm_ss") + ".csv";

                string header = "Date, Time, Pressure, Depth (meters), Temperature (celsius)";
                // The header's IMU columns follow HasImuSensor at file creation; each row tests it
                // again when written.
                if (HasImuSensor)
                {
                    header += ", Pitch, Roll, Heading";
                }
                header += ", Longitude, Latitude, Altitude (meters)\r\n";
                // WriteAllText replaces any file with the same name, so the header always starts
                // the file.
                File.WriteAllText(logPath, header);
            }

            //now log data
            if (File.Exists(logPath))
            {
                // Pressure gets five decimals, depth and temperature three, all formatted with the
                // en-GB culture.
                string str = String.Format(culture,
                    "{0:dd/MM/yy}, {1:H:mm:ss}, {2:0.00000}, {3:0.000}, {4:0.000}",
                    DateTime.UtcNow, DateTime.UtcNow, status.pressure, status.depth, status.temperature);

                if (HasImuSensor)
                {
                    str += String.Format(culture,
                        ", {0:0.0}, {1:0.0}, {2:0.0}",
                        status.pitch, status.roll, status.heading);
                }

                // With no GPS object or an invalid fix, zero placeholders keep the three location
                // columns present.
                if ((gps != null) && (gps.fixQuality != GARVOTOR.core.GPS.FixQuality.invalid))
                {
                    str += String.Format(culture,
                        ", {0:0.000000}, {1:0.000000}, {2:0.000}\r\n",
                        gps.Longitude, gps.Latitude, gps.MSLAltitude);
                }
                else
                {
                    // Fixed text needs no culture, and it ends the row with CRLF like the GPS
                    // branch.
                    str += ", 0.000000, 0.000000, 0.000\r\n";
                }

                // AppendAllText opens and closes the file for each row, so every row is written
                // out when the call returns.
                File.AppendAllText(logPath, str);
            }
        }

        /// <summary>
        /// Sends getStatus with no payload; the reply is decoded in ISD4000ReplyReceived and
        /// announced as DataType.status.
        /// </summary>
        public void GetStatus()
        {
            SendMsg((int)Command.getStatus, stdTimeout);
        }

        /// <summary>
        /// Also called by the reply handler after a tare acknowledgement.
        /// </summary>
        public void GetSettings()
        {
            SendMsg((int)Command.getSettings, stdTimeout);
        }

        /// <summary>
        /// Packs the settings in the same order the getSettings case reads them, starting with
        /// baudrate at offset 0, into a 1024-byte buffer that is trimmed to the bytes written
        /// before sending.
        /// </summary>
        public void SetSettings(Settings settings, bool confirm = true)
        {
            int offset = 0;
            byte[] data = new byte[1024];

            CommsMgr.Pack32BitValue(settings.baudrate, data, ref offset);
            data[offset++] = (byte)settings.parity;
            data[offset++] = (byte)settings.wordLength;
            data[offset++] = (byte)settings.stopBits;
            data[offset++] = (byte)settings.serialMode;

            CommsMgr.PackFloat(settings.headingOffset, data, ref offset);
            CommsMgr.PackFloat(settings.pitchOffset, data, ref offset);
            CommsMgr.PackFloat(settings.rollOffset, data, ref offset);

            // Flag byte: bit 0 set means not inertial, bit 1 horizontal, bit 2 inverted. Example:
            // inertial, horizontal and upright gives 0x02.
            data[offset] = 0x00;
            if (!settings.inertialMode) data[offset] |= (1 << 0);
            if (settings.orientationHorizontal) data[offset] |= (1 << 1);
            if (settings.orientationInverted) data[offset] |= (1 << 2);
            offset++;
            data[offset] = 0x00;
            // Depth flags go in bits 2 and 3: auto interval 0x04, interrogation string 0x08; both
            // on gives 0x0C.
            if (settings.depthUseAutoInterval) data[offset] |= (1 << 2);
            if (settings.depthUseString) data[offset] |= (1 << 3);
            offset++;
            CommsMgr.Pack32BitValue(settings.depthAutoIntervalMs, data, ref offset);
            // The length byte and the copy both use the UTF-8 byte count, cut to the fixed 20-byte
            // slot.
            data[offset++] = (byte)Math.Min(System.Text.Encoding.UTF8.GetByteCount(settings.depthInterrogationStr), 20);
            // The copy length is read back from data[offset - 1]; slot bytes beyond it stay zero
            // from the new buffer, and offset then skips the whole slot.
            System.Buffer.BlockCopy(System.Text.Encoding.UTF8.GetBytes(settings.depthInterrogationStr), 0, data, offset, data[offset - 1]);
            offset += 20;

            // The AHRS block uses the same bit positions and slot layout as the depth block.
            data[offset] = 0x00;
            if (settings.ahrsUseAutoInterval) data[offset] |= (1 << 2);
            if (settings.ahrsUseString) data[offset] |= (1 << 3);
            offset++;
            CommsMgr.Pack32BitValue(settings.ahrsAutoIntervalMs, data, ref offset);
            data[offset++] = (byte)Math.Min(System.Text.Encoding.UTF8.GetByteCount(settings.ahrsInterrogationStr), 20);
            System.Buffer.BlockCopy(System.Text.Encoding.UTF8.GetBytes(settings.ahrsInterrogationStr), 0, data, offset, data[offset - 1]);
            offset += 20;

            data[offset] = 0x00;
            // Only bit 0 marks the tare string as enabled; the reader treats any non-zero byte as
            // enabled.
            if (settings.useTareString) data[offset] |= (1 << 0);
            offset++;
            data[offset++] = (byte)Math.Min(System.Text.Encoding.UTF8.GetByteCount(settings.tareStr), 20);
            System.Buffer.BlockCopy(System.Text.Encoding.UTF8.GetBytes(settings.tareStr), 0, data, offset, data[offset - 1]);
            offset += 20;

            // Each selected string index is sent as one byte, so the int is cut to its low 8 bits.
            data[offset++] = (byte)settings.depthOutputStr;
            data[offset++] = (byte)settings.ahrsOutputStr;

            CommsMgr.PackFloat(settings.depthTare, data, ref offset);
            CommsMgr.PackFloat(settings.depthOffset, data, ref offset);
            CommsMgr.PackFloat(settings.latitude, data, ref offset);

            // Trims the working buffer to what was written: 109 bytes with this layout.
            Array.Resize(ref data, offset);

            // confirm picks stdTimeout or 0 as the timeout handed to SendMsg; ISD4000ReplyTimeOut
            // logs a failed settings write only when a timeout fires.
            if (confirm)
            {
                SendMsg((int)Command.setSettings, stdTimeout, data);
            }
            else
            {
                SendMsg((int)Command.setSettings, 0, data);
            }
        }

        /// <summary>
        /// No payload; the reply switch has no testUart case, so its reply raises the event as
        /// undefined.
        /// </summary>
        public void TestUart()
        {
            SendMsg((int)Command.testUart, stdTimeout);
        }

        /// <summary>
        /// Starts the two-step tare; the final result arrives as DataType.tareUpdated after the
        /// follow-up settings read.
        /// </summary>
        public void TareDepth()
        {
            SendMsg((int)Command.tareDepth, stdTimeout);
        }

        /// <summary>
        /// Payload is the date in 4 bytes, a count byte, then 8 bytes per point: 3 points make 5 +
        /// 24 = 29 bytes.
        /// </summary>
        public void SetPressureCalVerifyPoints(DateTime calDate, CalPoint[] points)
        {
            int offset = 0;
            byte[] data = new byte[5 + (points.Length * 8)];

            // Year as a 16-bit value, then month and day as single bytes, the layout the
            // certificate replies use.
            CommsMgr.Pack16BitValue(calDate.Year, data, ref offset);
            data[offset++] = (byte)calDate.Month;
            data[offset++] = (byte)calDate.Day;
            data[offset++] = (byte)points.Length;

            for (int i = 0; i < points.Length; i++)
            {
                CommsMgr.PackFloat(points[i].measured, data, ref offset);
                CommsMgr.PackFloat(points[i].applied, data, ref offset);
            }

            SendMsg((int)Command.setPressureCalVerifyPoints, stdTimeout, data);
        }

        /// <summary>
        /// Sends a pressure calibration: the date (4 bytes), six zero-padded text fields of 21, 51,
        /// 51, 51, 21 and 151 bytes (346 in all), a count byte, then 8 bytes per point. For 4
        /// points that is 5 + 346 + 32 = 383 bytes. The text slots include one byte for a
        /// terminator, which the zero-filled buffer supplies, so longer text is cut to fit.
        /// </summary>
        public void CalPressure(DateTime calDate, string certNumber, string organisation, string person, string equipment, string equipmentSn, string other, CalPoint[] points)
        {
            int offset = 0;
            byte[] data = new byte[5 + 21 + 51 + 51 + 51 + 21 + 151 + (points.Length * 8)];

            CommsMgr.Pack16BitValue(calDate.Year, data, ref offset);
            data[offset++] = (byte)calDate.Month;
            data[offset++] = (byte)calDate.Day;

            // Null fields are sent as empty, all-zero slots instead of making GetBytes throw.
            if (certNumber == null) certNumber = "";
            System.Buffer.BlockCopy(System.Text.Encoding.UTF8.GetBytes(certNumber), 0, data, offset, Math.Min(System.Text.Encoding.UTF8.GetByteCount(certNumber), 20));
            offset += 21;

            if (organisation == null) organisation = "";
            System.Buffer.BlockCopy(System.Text.Encoding.UTF8.GetBytes(organisation), 0, data, offset, Math.Min(System.Text.Encoding.UTF8.GetByteCount(organisation), 50));
            offset += 51;

            if (person == null) person = "";
            System.Buffer.BlockCopy(System.Text.Encoding.UTF8.GetBytes(person), 0, data, offset, Math.Min(System.Text.Encoding.UTF8.GetByteCount(person), 50));
            offset += 51;

            if (equipment == null) equipment = "";
            System.Buffer.BlockCopy(System.Text.Encoding.UTF8.GetBytes(equipment), 0, data, offset, Math.Min(System.Text.Encoding.UTF8.GetByteCount(equipment), 50));
            offset += 51;

            if (equipmentSn == null) equipmentSn = "";
            System.Buffer.BlockCopy(System.Text.Encoding.UTF8.GetBytes(equipmentSn), 0, data, offset, Math.Min(System.Text.Encoding.UTF8.GetByteCount(equipmentSn), 20));
            offset += 21;

            if (other == null) other = "";
            System.Buffer.BlockCopy(System.Text.Encoding.UTF8.GetBytes(other), 0, data, offset, Math.Min(System.Text.Encoding.UTF8.GetByteCount(other), 150));
            offset += 151;

            // The count byte sits straight after the text slots, at offset 350, with the first
            // point at 351.
            data[offset++] = (byte)points.Length;

            for (int i = 0; i < points.Length; i++)
            {
                CommsMgr.PackFloat(points[i].measured, data, ref offset);
                CommsMgr.PackFloat(points[i].applied, data, ref offset);
            }

            SendMsg((int)Command.calPressure, stdTimeout, data);
        }

        /// <summary>
        /// Same layout as SetPressureCalVerifyPoints, sent under the temperature command.
        /// </summary>
        public void SetTemperatureCalVerifyPoints(DateTime calDate, CalPoint[] points)
        {
            int offset = 0;
            byte[] data = new byte[5 + (points.Length * 8)];

            CommsMgr.Pack16BitValue(calDate.Year, data, ref offset);
            data[offset++] = (byte)calDate.Month;
            data[offset++] = (byte)calDate.Day;
            data[offset++] = (byte)points.Length;

            for (int i = 0; i < points.Length; i++)
            {
                CommsMgr.PackFloat(points[i].measured, data, ref offset);
                CommsMgr.PackFloat(points[i].applied, data, ref offset);
            }

            SendMsg((int)Command.setTemperatureCalVerifyPoints, stdTimeout, data);
        }

        /// <summary>
        /// Same payload layout as CalPressure, 351 bytes of date, text slots and count plus 8 per
        /// point; only the command code differs.
        /// </summary>
        public void CalTemperature(DateTime calDate, string certNumber, string organisation, string person, string equipment, string equipmentSn, string other, CalPoint[] points)
        {
            int offset = 0;
            byte[] data = new byte[5 + 21 + 51 + 51 + 51 + 21 + 151 + (points.Length * 8)];

            CommsMgr.Pack16BitValue(calDate.Year, data, ref offset);
            data[offset++] = (byte)calDate.Month;
            data[offset++] = (byte)calDate.Day;

            if (certNumber == null) certNumber = "";
            System.Buffer.BlockCopy(System.Text.Encoding.UTF8.GetBytes(certNumber), 0, data, offset, Math.Min(System.Text.Encoding.UTF8.GetByteCount(certNumber), 20));
            offset += 21;

            if (organisation == null) organisation = "";
            System.Buffer.BlockCopy(System.Text.Encoding.UTF8.GetBytes(organisation), 0, data, offset, Math.Min(System.Text.Encoding.UTF8.GetByteCount(organisation), 50));
            offset += 51;

            if (person == null) person = "";
            System.Buffer.BlockCopy(System.Text.Encoding.UTF8.GetBytes(person), 0, data, offset, Math.Min(System.Text.Encoding.UTF8.GetByteCount(person), 50));
            offset += 51;

            if (equipment == null) equipment = "";
            System.Buffer.BlockCopy(System.Text.Encoding.UTF8.GetBytes(equipment), 0, data, offset, Math.Min(System.Text.Encoding.UTF8.GetByteCount(equipment), 50));
            offset += 51;

            if (equipmentSn == null) equipmentSn = "";
            System.Buffer.BlockCopy(System.Text.Encoding.UTF8.GetBytes(equipmentSn), 0, data, offset, Math.Min(System.Text.Encoding.UTF8.GetByteCount(equipmentSn), 20));
            offset += 21;

            if (other == null) other = "";
            System.Buffer.BlockCopy(System.Text.Encoding.UTF8.GetBytes(other), 0, data, offset, Math.Min(System.Text.Encoding.UTF8.GetByteCount(other), 150));
            offset += 151;

            data[offset++] = (byte)points.Length;

            for (int i = 0; i < points.Length; i++)
            {
                CommsMgr.PackFloat(points[i].measured, data, ref offset);
                CommsMgr.PackFloat(points[i].applied, data, ref offset);
            }

            SendMsg((int)Command.calTemperature, stdTimeout, data);
        }

        /// <summary>
        /// Sends calTemperatureAdc with no payload; SetAdcTemperatureCal uses the same code with a
        /// 4-byte value.
        /// </summary>
        public void CalAdcTemperature()
        {
            SendMsg((int)Command.calTemperatureAdc, stdTimeout);
        }

        /// <summary>
        /// The offset is packed as one 32-bit value that fills the whole 4-byte payload.
        /// </summary>
        public void SetAdcTemperatureCal(int offset)
        {
            byte[] data = new byte[4];

            CommsMgr.Pack32BitValue(offset, data);

            SendMsg((int)Command.calTemperatureAdc, stdTimeout, data);
        }

        /// <summary>
        /// The reply fills pressureCalCert and raises pressureCalCert.
        /// </summary>
        public void GetPressureCalCert()
        {
            SendMsg((int)Command.getPressureCalCert, stdTimeout);
        }

        /// <summary>
        /// The reply fills temperatureCalCert and raises temperatureCalCert.
        /// </summary>
        public void GetTemperatureCalCert()
        {
            SendMsg((int)Command.getTemperatureCalCert, stdTimeout);
        }

        /// <summary>
        /// Also sent by the status decoding when the sensor first reports initialised; the reply
        /// raises pressureSensorInfo.
        /// </summary>
        public void GetPressureSensorInfo()
        {
            SendMsg((int)Command.getPressureSensorInfo, stdTimeout);
        }

        /// <summary>
        /// Writes the given settings object, plus the serial number and firmware version, under the
        /// sections and keys LoadSettingFromFile reads back. Strings are URI-escaped so control
        /// characters such as a carriage return are stored as %0D. The output-string counts are not
        /// saved.
        /// </summary>
        public void SaveSettingToFile(string fileName, Settings current)
        {
            ConfigFile cfgFile = new ConfigFile();

            // The info entries are written for reference; the loader does not read them.
            cfgFile.Add("info", "serial number", AddressToString(), true);
            cfgFile.Add("info", "firmware version", FirmwareVersionToString(), true);

            cfgFile.Add("comms", "baudrate", current.baudrate, true);
            cfgFile.Add("comms", "parity", current.parity.ToString(), true);
            cfgFile.Add("comms", "data bits", current.wordLength, true);
            cfgFile.Add("comms", "stop bits", current.stopBits, true);
            cfgFile.Add("comms", "serial mode", current.serialMode.ToString(), true);

            cfgFile.Add("ahrs", "heading offset", current.headingOffset, true);
            cfgFile.Add("ahrs", "pitch offset", current.pitchOffset, true);
            cfgFile.Add("ahrs", "roll offset", current.rollOffset, true);
            cfgFile.Add("ahrs", "inertial mode", current.inertialMode, true);
            cfgFile.Add("ahrs", "horizontal", current.orientationHorizontal, true);
            cfgFile.Add("ahrs", "inverted", current.orientationInverted, true);
            cfgFile.Add("ahrs", "output string id", current.ahrsOutputStr, true);
            cfgFile.Add("ahrs", "enable autonomos output", current.ahrsUseAutoInterval, true);
            cfgFile.Add("ahrs", "autonomos output rate", current.ahrsAutoIntervalMs, true);
            cfgFile.Add("ahrs", "enable interrogation string", current.ahrsUseString, true);
            cfgFile.Add("ahrs", "interrogation string", Uri.EscapeUriString(current.ahrsInterrogationStr), true);

            cfgFile.Add("depth", "output string id", current.depthOutputStr, true);
            cfgFile.Add("depth", "enable autonomos output", current.depthUseAutoInterval, true);
            cfgFile.Add("depth", "autonomos output rate", current.depthAutoIntervalMs, true);
            cfgFile.Add("depth", "enable interrogation string", current.depthUseString, true);
            cfgFile.Add("depth", "interrogation string", Uri.EscapeUriString(current.depthInterrogationStr), true);
            cfgFile.Add("depth", "enable tare string", current.useTareString, true);
            cfgFile.Add("depth", "tare string", Uri.EscapeUriString(current.tareStr), true);

            cfgFile.Add("depth", "tare offset", current.depthTare, true);
            cfgFile.Add("depth", "depth offset", current.depthOffset, true);
            cfgFile.Add("depth", "latitude", current.latitude, true);

            // The loader accepts a file only with this device name and version, and also checks
            // its type.
            cfgFile.Save(fileName, "ISD4000", 1);
        }

        /// <summary>
        /// Maps an enum member name to its number, returning 0 for a name that is not defined; the
        /// match is case-sensitive. Example: "Even" gives 2 for SerialParity, while "even" gives 0.
        /// </summary>
        private int GetEnumValue(Type enumType, string str)
        {
            if (Enum.IsDefined(enumType, str) == false) return 0;

            return Convert.ToInt32(Enum.Parse(enumType, str) as Enum);
        }

        /// <summary>
        /// Changes only the local settings object; nothing is sent to the device. A file whose
        /// device, type or version doesn't match is rejected with a log line, and settings stay as
        /// they were.
        /// </summary>
        public void LoadSettingFromFile(string fileName)
        {
            ConfigFile cfgFile = new ConfigFile();

            if (cfgFile.LoadFromFile(fileName) && (cfgFile.xmlDevice == "ISD4000") && (cfgFile.xmlType == "settings") && (cfgFile.xmlVersion == 1))
            {
                string myString;

                // Every key has a fallback, so a file with missing entries still loads and fills
                // the gaps with these values.
                settings.baudrate = cfgFile.GetValue("comms", "baudrate", 9600);
                myString = cfgFile.GetValue("comms", "parity", Settings.SerialParity.None.ToString());
                settings.parity = (Settings.SerialParity)GetEnumValue(typeof(Settings.SerialParity), myString);
                settings.wordLength = cfgFile.GetValue("comms", "data bits", 8);
                settings.stopBits = cfgFile.GetValue("comms", "stop bits", 1);
                myString = cfgFile.GetValue("comms", "serial mode", Settings.SerialMode.RS232.ToString());
                settings.serialMode = (Settings.SerialMode)GetEnumValue(typeof(Settings.SerialMode), myString);

                settings.headingOffset = cfgFile.GetValue("ahrs", "heading offset", 0.0f);
                settings.pitchOffset = cfgFile.GetValue("ahrs", "pitch offset", 0.0f);
                settings.rollOffset = cfgFile.GetValue("ahrs", "roll offset", 0.0f);
                settings.inertialMode = cfgFile.GetValue("ahrs", "inertial mode", true);
                settings.orientationHorizontal = cfgFile.GetValue("ahrs", "horizontal", false);
                settings.orientationInverted = cfgFile.GetValue("ahrs", "inverted", false);
                settings.ahrsOutputStr = cfgFile.GetValue("ahrs", "output string id", 1);
                settings.ahrsUseAutoInterval = cfgFile.GetValue("ahrs", "enable autonomos output", false);
                settings.ahrsAutoIntervalMs = cfgFile.GetValue("ahrs", "autonomos output rate", 1000);
                settings.ahrsUseString = cfgFile.GetValue("ahrs", "enable interrogation string", false);
                // Unescaping restores what the save escaped, such as %0D back to a carriage
                // return.
                settings.ahrsInterrogationStr = Uri.UnescapeDataString(cfgFile.GetValue("ahrs", "interrogation string", "o"));


                settings.depthOutputStr = cfgFile.GetValue("depth", "output string id", 1);
                settings.depthUseAutoInterval = cfgFile.GetValue("depth", "enable autonomos output", false);
                settings.depthAutoIntervalMs = cfgFile.GetValue("depth", "autonomos output rate", 1000);
                settings.depthUseString = cfgFile.GetValue("depth", "enable interrogation string", false);
                settings.depthInterrogationStr = Uri.UnescapeDataString(cfgFile.GetValue("depth", "interrogation string", "d"));
                settings.useTareString = cfgFile.GetValue("depth", "enable tare string", false);
                settings.tareStr = Uri.UnescapeDataString(cfgFile.GetValue("depth", "tare string", "d"));

                settings.depthTare = cfgFile.GetValue("depth", "tare offset", 0.0f);
                settings.depthOffset = cfgFile.GetValue("depth", "depth offset", 0.0f);
                settings.latitude = cfgFile.GetValue("depth", "latitude", 0.0f);

                // Offline there is no settings reply to supply the counts, so they are set to the
                // last index of the local tables: 5 for depth and 6 for AHRS.
                if (!connected)
                {
                    settings.depthOutputStrCount = outputString.Length - 1;
                    settings.ahrsOutputStrCount = ahrsOutputString.Length - 1;
                }

                // Announced as loadedSettings rather than settings, which is reserved for device
                // replies.
                if (NewInfoReceived != null) NewInfoReceived(DataType.loadedSettings);
            }
            else
            {
                Log.AddLine("Invalid Settings file");
            }
        }

        /// <summary>
        /// Resets the local settings to fixed values and announces them as loadedSettings; like the
        /// file loader it sends nothing to the device.
        /// </summary>
        public void LoadDefaultSettings()
        {
            settings.baudrate = 9600;
            settings.parity = Settings.SerialParity.None;
            settings.wordLength = 8;
            settings.stopBits = 1;
            settings.serialMode = Settings.SerialMode.RS232;

            settings.headingOffset = 0.0f;
            settings.pitchOffset = 0.0f;
            settings.rollOffset = 0.0f;
            settings.inertialMode = true;
            settings.orientationHorizontal = false;
            settings.orientationInverted = false;
            settings.depthUseAutoInterval = false;
            settings.depthUseString = true;
            settings.depthAutoIntervalMs = 1000;
            settings.depthInterrogationStr = "#d\r";
            settings.useTareString = false;
            settings.tareStr = "#t\r";
            settings.ahrsUseAutoInterval = false;
            settings.ahrsUseString = true;
            settings.ahrsAutoIntervalMs = 1000;
            settings.ahrsInterrogationStr = "#o\r";
            settings.depthOutputStr = 1;
            settings.ahrsOutputStr = 1;

            settings.depthTare = 0.0f;
            settings.depthOffset = 0.0f;
            settings.latitude = 45.0f;

            // Same offline counts as the file loader: 5 for depth and 6 for AHRS.
            if (!connected)
            {
                settings.depthOutputStrCount = outputString.Length - 1;
                settings.ahrsOutputStrCount = ahrsOutputString.Length - 1;
            }

            if (NewInfoReceived != null) NewInfoReceived(DataType.loadedSettings);
        }

        /// <summary>
        /// Writes the pressure certificate as an isd4000_pressure_cal root holding a cal element of
        /// attributes, then cal_points and verify_points lists, the shape LoadPressureCalFromFile
        /// reads. Null point arrays become empty lists.
        /// </summary>
        public void SavePressureCalToFile(string fileName)
        {
            List<XElement> calList = new List<XElement>();
            XElement calPt;

            XElement calInfo = new XElement("cal");
            // Dates use dd-MMM-yyyy with the current culture's month names, and the loader parses
            // them with the current culture too.
            calInfo.Add(new XAttribute("date", pressureCalCert.date.ToString("dd-MMM-yyyy")));
            calInfo.Add(new XAttribute("number", pressureCalCert.number));
            // sn comes from the device address and max_pressure from the last status reply; the
            // loader reads neither.
            calInfo.Add(new XAttribute("sn", AddressToString()));
            calInfo.Add(new XAttribute("max_pressure", status.maxPressure));
            calInfo.Add(new XAttribute("company", pressureCalCert.organisation));
            calInfo.Add(new XAttribute("technician", pressureCalCert.person));
            calInfo.Add(new XAttribute("equipment", pressureCalCert.equipment));
            calInfo.Add(new XAttribute("equipment_sn", pressureCalCert.equipmentSn));
            calInfo.Add(new XAttribute("notes", pressureCalCert.other));
            calInfo.Add(new XAttribute("verify_date", pressureCalCert.verifyDate.ToString("dd-MMM-yyyy")));
            calList.Add(calInfo);

            List<XElement> myList = new List<XElement>();

            if (pressureCalCert.calPoints != null)
            {
                for (int i = 0; i < pressureCalCert.calPoints.Length; i++)
                {
                    // XAttribute writes the floats in invariant form, which GetAttributeAsfloat
                    // parses back.
                    calPt = new XElement("point",
                        new XAttribute("x", pressureCalCert.calPoints[i].measured),
                        new XAttribute("y", pressureCalCert.calPoints[i].applied));

                    myList.Add(calPt);
                }
            }

            calInfo = new XElement("cal_points", myList.ToArray());
            calList.Add(calInfo);

            // The list is reused for the verify points; the earlier ToArray has already copied the
            // calibration points out.
            myList.Clear();

            if (pressureCalCert.verifyPoints != null)
            {
                for (int i = 0; i < pressureCalCert.verifyPoints.Length; i++)
                {
                    calPt = new XElement("point",
                        new XAttribute("x", pressureCalCert.verifyPoints[i].measured),
                        new XAttribute("y", pressureCalCert.verifyPoints[i].applied));

                    myList.Add(calPt);
                }
            }

            calInfo = new XElement("verify_points", myList.ToArray());
            calList.Add(calInfo);

            // The version attribute is written but not checked by the loader, which tests only the
            // root name.
            XElement el = new XElement("isd4000_pressure_cal",
                    new XAttribute("version", "1.0"),
                    calList.ToArray());

            el.Save(fileName);
        }

        /// <summary>
        /// Reads a certificate saved by SavePressureCalToFile into pressureCalCert, then sends it
        /// to the device as a calibration followed by its verify points. Returns false with nothing
        /// sent if the file can't be parsed as XML or has the wrong root.
        /// </summary>
        public bool LoadPressureCalFromFile(string fileName)
        {
            if (File.Exists(fileName))
            {
                XDocument doc = null;

                try
                {
                    doc = XDocument.Load(fileName);
                }
                catch (Exception)
                {
                    return false;
                }

                // The root name keeps a temperature file from loading here, since both files share
                // the same inner shape.
                if (doc.Root.Name != "isd4000_pressure_cal") return false;

                pressureCalCert.date = DateTime.Parse(GetAttribute(doc.Root.Element("cal"), "date"));
                pressureCalCert.number = GetAttribute(doc.Root.Element("cal"), "number");
                pressureCalCert.organisation = GetAttribute(doc.Root.Element("cal"), "company");
                pressureCalCert.person = GetAttribute(doc.Root.Element("cal"), "technician");
                pressureCalCert.equipment = GetAttribute(doc.Root.Element("cal"), "equipment");
                pressureCalCert.equipmentSn = GetAttribute(doc.Root.Element("cal"), "equipment_sn");
                pressureCalCert.other = GetAttribute(doc.Root.Element("cal"), "notes");
                pressureCalCert.verifyDate = DateTime.Parse(GetAttribute(doc.Root.Element("cal"), "verify_date"));

                // Descendants yields the point elements in document order, which becomes the order
                // of the array sent to the device.
                IEnumerable<XElement> elementList = doc.Root.Element("cal_points").Descendants("point");

                if (elementList != null)
                {
                    List<CalPoint> calList = new List<CalPoint>();

                    foreach (var element in elementList)
                    {
                        // A point whose x or y is missing or unparseable is kept with 0 in its
                        // place.
                        calList.Add(new CalPoint(
                            GetAttributeAsfloat(element, "x", 0),
                            GetAttributeAsfloat(element, "y", 0)));
                    }

                    pressureCalCert.calPoints = calList.ToArray();
                }

                // Verify points are read the same way from their own element.
                elementList = doc.Root.Element("verify_points").Descendants("point");

                if (elementList != null)
                {
                    List<CalPoint> calList = new List<CalPoint>();

                    foreach (var element in elementList)
                    {
                        calList.Add(new CalPoint(
                            GetAttributeAsfloat(element, "x", 0),
                            GetAttributeAsfloat(element, "y", 0)));
                    }

                    pressureCalCert.verifyPoints = calList.ToArray();
                }
            }

            // The calibration is sent first and the verify points right after it, each with
            // stdTimeout.
            CalPressure(pressureCalCert.date, pressureCalCert.number, pressureCalCert.organisation, pressureCalCert.person, pressureCalCert.equipment, pressureCalCert.equipmentSn, pressureCalCert.other, pressureCalCert.calPoints);

            SetPressureCalVerifyPoints(pressureCalCert.verifyDate, pressureCalCert.verifyPoints);

            return true;
        }

        /// <summary>
        /// Same file shape as the pressure save, with an isd4000_temperature_cal root and an
        /// adc_offset attribute in place of max_pressure.
        /// </summary>
        public void SaveTemperatureCalToFile(string fileName)
        {
            List<XElement> calList = new List<XElement>();
            XElement calPt;

            XElement calInfo = new XElement("cal");
            calInfo.Add(new XAttribute("date", temperatureCalCert.date.ToString("dd-MMM-yyyy")));
            calInfo.Add(new XAttribute("number", temperatureCalCert.number));
            calInfo.Add(new XAttribute("sn", AddressToString()));
            calInfo.Add(new XAttribute("adc_offset", temperatureCalCert.adcOffset));
            calInfo.Add(new XAttribute("company", temperatureCalCert.organisation));
            calInfo.Add(new XAttribute("technician", temperatureCalCert.person));
            calInfo.Add(new XAttribute("equipment", temperatureCalCert.equipment));
            calInfo.Add(new XAttribute("equipment_sn", temperatureCalCert.equipmentSn));
            calInfo.Add(new XAttribute("notes", temperatureCalCert.other));
            calInfo.Add(new XAttribute("verify_date", temperatureCalCert.verifyDate.ToString("dd-MMM-yyyy")));
            calList.Add(calInfo);

            List<XElement> myList = new List<XElement>();

            if (temperatureCalCert.calPoints != null)
            {
                for (int i = 0; i < temperatureCalCert.calPoints.Length; i++)
                {
                    calPt = new XElement("point",
                        new XAttribute("x", temperatureCalCert.calPoints[i].measured),
                        new XAttribute("y", temperatureCalCert.calPoints[i].applied));

                    myList.Add(calPt);
                }
            }

            calInfo = new XElement("cal_points", myList.ToArray());
            calList.Add(calInfo);

            myList.Clear();

            if (temperatureCalCert.verifyPoints != null)
            {
                for (int i = 0; i < temperatureCalCert.verifyPoints.Length; i++)
                {
                    calPt = new XElement("point",
                        new XAttribute("x", temperatureCalCert.verifyPoints[i].measured),
                        new XAttribute("y", temperatureCalCert.verifyPoints[i].applied));

                    myList.Add(calPt);
                }
            }

            calInfo = new XElement("verify_points", myList.ToArray());
            calList.Add(calInfo);

            XElement el = new XElement("isd4000_temperature_cal",
                    new XAttribute("version", "1.0"),
                    calList.ToArray());

            el.Save(fileName);
        }

        /// <summary>
        /// Mirror of LoadPressureCalFromFile that also restores adc_offset and, after the
        /// calibration and verify points, sends the ADC offset as a third message.
        /// </summary>
        public bool LoadTemperatureCalFromFile(string fileName)
        {
            if (File.Exists(fileName))
            {
                XDocument doc = null;

                try
                {
                    doc = XDocument.Load(fileName);
                }
                catch (Exception)
                {
                    return false;
                }

                if (doc.Root.Name != "isd4000_temperature_cal") return false;

                temperatureCalCert.date = DateTime.Parse(GetAttribute(doc.Root.Element("cal"), "date"));
                temperatureCalCert.number = GetAttribute(doc.Root.Element("cal"), "number");
                temperatureCalCert.organisation = GetAttribute(doc.Root.Element("cal"), "company");
                temperatureCalCert.person = GetAttribute(doc.Root.Element("cal"), "technician");
                temperatureCalCert.equipment = GetAttribute(doc.Root.Element("cal"), "equipment");
                temperatureCalCert.equipmentSn = GetAttribute(doc.Root.Element("cal"), "equipment_sn");
                // adc_offset is parsed as a float and truncated to int, with 0 when missing.
                // Example: "12.7" gives 12.
                temperatureCalCert.adcOffset = (int)GetAttributeAsfloat(doc.Root.Element("cal"), "adc_offset", 0);
                temperatureCalCert.other = GetAttribute(doc.Root.Element("cal"), "notes");
                temperatureCalCert.verifyDate = DateTime.Parse(GetAttribute(doc.Root.Element("cal"), "verify_date"));

                IEnumerable<XElement> elementList = doc.Root.Element("cal_points").Descendants("point");

                if (elementList != null)
                {
                    List<CalPoint> calList = new List<CalPoint>();

                    foreach (var element in elementList)
                    {
                        calList.Add(new CalPoint(
                            GetAttributeAsfloat(element, "x", 0),
                            GetAttributeAsfloat(element, "y", 0)));
                    }

                    temperatureCalCert.calPoints = calList.ToArray();
                }

                elementList = doc.Root.Element("verify_points").Descendants("point");

                if (elementList != null)
                {
                    List<CalPoint> calList = new List<CalPoint>();

                    foreach (var element in elementList)
                    {
                        calList.Add(new CalPoint(
                            GetAttributeAsfloat(element, "x", 0),
                            GetAttributeAsfloat(element, "y", 0)));
                    }

                    temperatureCalCert.verifyPoints = calList.ToArray();
                }
            }

            // Three messages go out in order: calibration, verify points, then the ADC offset.
            CalTemperature(temperatureCalCert.date, temperatureCalCert.number, temperatureCalCert.organisation, temperatureCalCert.person, temperatureCalCert.equipment, temperatureCalCert.equipmentSn, temperatureCalCert.other, temperatureCalCert.calPoints);

            SetTemperatureCalVerifyPoints(temperatureCalCert.verifyDate, temperatureCalCert.verifyPoints);

            SetAdcTemperatureCal(temperatureCalCert.adcOffset);

            return true;
        }

        /// <summary>
        /// Returns the attribute text, or an empty string when the element or the attribute is
        /// absent, so callers never get null.
        /// </summary>
        private string GetAttribute(XElement element, string str)
        {
            if (element != null)
            {
                XAttribute attrib = element.Attribute(str);

                if (attrib != null)
                {
                    string myStr = attrib.Value;

                    if (myStr != null)
                    {
                        return myStr;
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Parses with the invariant culture, as XAttribute writes numbers. A missing or
        /// unparseable value returns def.
        /// </summary>
        private float GetAttributeAsfloat(XElement element, string str, int def)
        {
            float myFloat;

            if (float.TryParse(GetAttribute(element, str), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out myFloat))
            {
                return myFloat;
            }

            return def;
        }
    }
}
