/*
 * Tracks an attitude sensor on a GarvotorDevice. It sends requests to read IMU data and
 * calibration and to set gyro, accelerometer and magnetometer biases. Replies come in through
 * ProcessReply, which matches the reply's command code against the codes given to the constructor,
 * fills the matching object and raises NewImuDataReceived with the DataType that changed.
 * Magnetometer calibration takes three steps: StartMagCal turns sampling on, each decoded IMU data
 * reply adds its magnetometer reading to magData, and CalculateMagCorrection turns sampling off
 * and returns per-axis offsets and scale factors.
 */
namespace GARVOTOR.Devices {
    using System;
    using System.Collections.Generic;


    public class Ahrs {
        /// <summary>
        /// Tells NewImuDataReceived subscribers which object was just updated: imuData and imuCal
        /// come from ProcessReply and imu from SetImu, and undefined is never raised by this class.
        /// </summary>
        public enum DataType {
            undefined = 0,
            imuData = 1,
            imuCal = 2,
            imu = 3
        }

        /// <summary>
        /// Sent as the first byte of the SetMagBias payload; setAndSave takes the implicit value 2.
        /// </summary>
        public enum ImuSetOption {
            set = 1,
            setAndSave
        }


        public class IMU {
            public float heading;
            public float pitch;
            public float roll;
            public float q0;
            public float q1;
            public float q2;
            public float q3;
        }

        public class IMUData {
            public float gyroX;
            public float gyroY;
            public float gyroZ;
            public float accelX;
            public float accelY;
            public float accelZ;
            public float magX;
            public float magY;
            public float magZ;
        }

        /// <summary>
        /// The six bias values come first, then magnetometer min and max per axis, in the order the
        /// reply carries them; the min-then-max order also matches the SetMagBias payload.
        /// </summary>
        public class ImuCal {
            public float gyroXBias;
            public float gyroYBias;
            public float gyroZBias;
            public float accelXBias;
            public float accelYBias;
            public float accelZBias;
            public float magMinX;
            public float magMinY;
            public float magMinZ;
            public float magMaxX;
            public float magMaxY;
            public float magMaxZ;
        }

        public struct XYZData {
            public double x;
            public double y;
            public double z;

            public XYZData(double x, double y, double z) {
                this.x = x;
                this.y = y;
                this.z = z;
            }
        }


        /// <summary>
        /// Result of CalculateCalValues: the extremes of the collected samples, each axis's centre
        /// (offset), the mean of the three half-ranges (averageRad), and the factor that scales
        /// each axis's half-range to that mean.
        /// </summary>
        public struct MagCalValues {
            public double minX;
            public double maxX;
            public double minY;
            public double maxY;
            public double minZ;
            public double maxZ;
            public double averageRad;
            public double offsetX;
            public double offsetY;
            public double offsetZ;
            public double multiplierX;
            public double multiplierY;
            public double multiplierZ;
        }

        /// <summary>
        /// Invoked synchronously on the thread that calls ProcessReply or SetImu, after the
        /// matching object has been written.
        /// </summary>
        public delegate void NewImuDataDelegate(Ahrs.DataType dataType);
        public event NewImuDataDelegate NewImuDataReceived;

        public IMU imu { get; set; }
        public IMUData imuData { get; set; }
        public ImuCal imuCal { get; set; }
        /// <summary>
        /// Created for the IMU data command; ProcessReply calls its ReplyReceived each time an IMU
        /// data reply is decoded.
        /// </summary>
        public GarvotorDevice.AutoPoller imuPoller;
        public List<XYZData> magData;

        /// <summary>
        /// Gate checked by CollectMagData: false from the constructor, set by StartMagCal, cleared
        /// by CalculateMagCorrection.
        /// </summary>
        bool collectingMagData;
        GarvotorDevice device;
        int cmdGetImuData, cmdGetImuCal, cmdSetGyroBias, cmdSetAccelBias, cmdSetMagBias, cmdAutoAccelBias, cmdAutoGyroBias;

        /// <summary>
        /// The command codes are stored as given and nothing checks that they differ; ProcessReply
        /// tests them in a fixed order (IMU data, gyro bias, accelerometer bias, calibration), so
        /// where two codes are equal the earlier branch handles the reply.
        /// </summary>
        public Ahrs(GarvotorDevice dev, int getImuDataCmd, int getimuCalCmd, int setGyroBiasCmd, int setAccelBiasCmd, int setMagBiasCmd, int autoAccelBiasCmd, int autoGyroBiasCmd) {
            device = dev;
            imu = new IMU();
            imuCal = new ImuCal();
            imuData = new IMUData();
            magData = new List<XYZData>();
            cmdGetImuData = getImuDataCmd;
            cmdGetImuCal = getimuCalCmd;
            cmdSetGyroBias = setGyroBiasCmd;
            cmdSetAccelBias = setAccelBiasCmd;
            cmdSetMagBias = setMagBiasCmd;
            cmdAutoAccelBias = autoAccelBiasCmd;
            cmdAutoGyroBias = autoGyroBiasCmd;
            imuPoller = new GarvotorDevice.AutoPoller(dev, cmdGetImuData);
            collectingMagData = false;
        }

        /// <summary>
        /// Clears earlier samples first, so the calibration uses only readings that arrive after
        /// this call.
        /// </summary>
        public void StartMagCal() {
            ClearMagCalData();
            collectingMagData = true;
        }

        /// <summary>
        /// Leaves collectingMagData as it is, so an active collection keeps adding to the emptied
        /// list.
        /// </summary>
        public void ClearMagCalData() {
            magData.Clear();
        }

        /// <summary>
        /// Collection stops before the calculation, so replies that arrive later do not change
        /// magData; the samples stay in the list until the next StartMagCal or ClearMagCalData.
        /// </summary>
        public MagCalValues CalculateMagCorrection() {
            collectingMagData = false;
            return CalculateCalValues();
        }

        public void CollectMagData(float x, float y, float z) {
            if (collectingMagData)
                magData.Add(new XYZData(x, y, z));
        }

        /// <summary>
        /// Finds each axis's min and max, takes their midpoint as the offset, averages the three
        /// half-ranges into averageRad and divides that by each half-range to get the multiplier.
        /// Example: X from -30 to 50, Y from -40 to 40 and Z from -20 to 40 give offsets 10, 0 and
        /// 10, half-ranges 40, 40 and 30, averageRad 36.67 and multipliers 0.917, 0.917 and 1.222.
        /// </summary>
        MagCalValues CalculateCalValues() {
            MagCalValues returnValues = new MagCalValues();

            // Starting extremes that any sample within ±99999 replaces; with no samples they stay
            // as they are, which works out to offsets of 0 and multipliers of 1.
            returnValues.minX = 99999;
            returnValues.maxX = -99999;
            returnValues.minY = 99999;
            returnValues.maxY = -99999;
            returnValues.minZ = 99999;
            returnValues.maxZ = -99999;


            for (int i = 0; i < magData.Count; i++) {
                if (magData[i].x > returnValues.maxX) returnValues.maxX = magData[i].x;
                if (magData[i].x < returnValues.minX) returnValues.minX = magData[i].x;
                if (magData[i].y > returnValues.maxY) returnValues.maxY = magData[i].y;
                if (magData[i].y < returnValues.minY) returnValues.minY = magData[i].y;
                if (magData[i].z > returnValues.maxZ) returnValues.maxZ = magData[i].z;
                if (magData[i].z < returnValues.minZ) returnValues.minZ = magData[i].z;
            }

            returnValues.offsetX = ((returnValues.minX + returnValues.maxX) / 2);
            returnValues.offsetY = ((returnValues.minY + returnValues.maxY) / 2);
            returnValues.offsetZ = ((returnValues.minZ + returnValues.maxZ) / 2);

            returnValues.averageRad = ((returnValues.maxX - returnValues.minX) / 2) + ((returnValues.maxY - returnValues.minY) / 2) + ((returnValues.maxZ - returnValues.minZ) / 2);
            returnValues.averageRad = returnValues.averageRad / 3;

            // When every sample on an axis is equal, that half-range is 0 and the double division
            // yields infinity or NaN instead of throwing.
            returnValues.multiplierX = returnValues.averageRad / ((returnValues.maxX - returnValues.minX) / 2);
            returnValues.multiplierY = returnValues.averageRad / ((returnValues.maxY - returnValues.minY) / 2);
            returnValues.multiplierZ = returnValues.averageRad / ((returnValues.maxZ - returnValues.minZ) / 2);


            return returnValues;
        }


        void fitSphere(List<XYZData> magData) {
            double rms;
            double n = magData.Count; // number of points

            // Compute mean
            double meanx = 0, meany = 0, meanz = 0;
            for (int i = 0; i < n; i++) {
                meanx += magData[i].x;
                meany += magData[i].y;
                meanz += magData[i].z;
            }
            meanx /= n;
            meany /= n;
            meanz /= n;

            double[,] smx = new double[3, 3];
            double[] v = new double[3];

            // Compute sums	
            for (int i = 0; i < n; i++) {
                smx[0, 0] += magData[i].x * (magData[i].x - meanx);
                smx[1, 0] += magData[i].x * (magData[i].y - meany);
                smx[2, 0] += magData[i].x * (magData[i].z - meanz);

                smx[1, 1] += magData[i].y * (magData[i].y - meany);
                smx[2, 1] += magData[i].z * (magData[i].z - meanz);
                smx[2, 2] += magData[i].z * (magData[i].z - meanz);
                double mag = magData[i].x * magData[i].x + magData[i].y * magData[i].y + magData[i].z * magData[i].z;
                v[0] += mag * (magData[i].x - meanx);
                v[1] += mag * (magData[i].y - meany);
                v[2] += mag * (magData[i].z - meanz);
            }

            smx[0, 0] /= n;
            smx[1, 0] /= n; smx[1, 0] *= 2;
            smx[2, 0] /= n; smx[2, 0] *= 2;
            smx[1, 1] /= n;
            smx[2, 1] /= n; smx[2, 1] *= 2;
            smx[2, 2] /= n;

            smx[0, 0] *= 2;
            smx[1, 0] = smx[0, 1];
            smx[1, 1] *= 2;
            smx[2, 0] = smx[0, 2];
            smx[2, 1] = smx[1, 2];
            smx[2, 2] *= 2;

            v[0] /= n;
            v[1] /= n;
            v[2] /= n;


            // Solve using linear algebra
            double det = smx[0, 0] * ((smx[1, 1] * smx[2, 2]) - (smx[2, 1] * smx[1, 2])) -
                         smx[0, 1] * ((smx[1, 0] * smx[2, 2]) - (smx[1, 2] * smx[2, 0])) +
                         smx[0, 2] * ((smx[1, 0] * smx[2, 1]) - (smx[1, 1] * smx[2, 0]));

            double invdet = 1 / det;

            double[,] sm1 = new double[3, 3]; // inverse
            sm1[0, 0] = ((smx[1, 1] * smx[2, 2]) - (smx[2, 1] * smx[1, 2])) * invdet;
            sm1[0, 1] = ((smx[0, 2] * smx[2, 1]) - (smx[0, 1] * smx[2, 2])) * invdet;
            sm1[0, 2] = ((smx[0, 1] * smx[1, 2]) - (smx[0, 2] * smx[1, 1])) * invdet;
            sm1[1, 0] = ((smx[1, 2] * smx[2, 0]) - (smx[1, 0] * smx[2, 2])) * invdet;
            sm1[1, 1] = ((smx[0, 0] * smx[2, 2]) - (smx[0, 2] * smx[2, 0])) * invdet;
            sm1[1, 2] = ((smx[1, 0] * smx[0, 2]) - (smx[0, 0] * smx[1, 2])) * invdet;
            sm1[2, 0] = ((smx[1, 0] * smx[2, 1]) - (smx[2, 0] * smx[1, 1])) * invdet;
            sm1[2, 1] = ((smx[2, 0] * smx[0, 1]) - (smx[0, 0] * smx[2, 1])) * invdet;
            sm1[2, 2] = ((smx[0, 0] * smx[1, 1]) - (smx[1, 0] * smx[0, 1])) * invdet;

            double cx = (sm1[0, 0] * v[0] + sm1[0, 1] * v[1] + sm1[0, 2] * v[2]);
            double cy = (sm1[1, 0] * v[0] + sm1[1, 1] * v[1] + sm1[1, 2] * v[2]);
            double cz = (sm1[2, 0] * v[0] + sm1[2, 1] * v[1] + sm1[2, 2] * v[2]);

            rms = 0;
            for (int i = 0; i < n; i++) {
                rms += Math.Pow((magData[i].x - cx), 2) + Math.Pow((magData[i].y - cy), 2) + Math.Pow((magData[i].z - cz), 2);
            }
            rms = Math.Sqrt(rms / n);
        }


        /// <summary>
        /// A reply whose code matches none of the stored codes is ignored. The reads in each branch
        /// share index, so each GetfloatValue call continues where the previous one stopped.
        /// </summary>
        public void ProcessReply(int cmd, byte[] data) {
            int index = 0;

            if (cmd == cmdGetImuData) {
                // Nine four-byte floats are needed; a shorter reply is dropped without updating
                // imuData, notifying the poller or raising the event.
                if (data.Length < (9 * 4)) return;
                imuData.gyroX = Comms.CommsMgr.GetfloatValue(data, ref index);
                imuData.gyroY = Comms.CommsMgr.GetfloatValue(data, ref index);
                imuData.gyroZ = Comms.CommsMgr.GetfloatValue(data, ref index);
                imuData.accelX = Comms.CommsMgr.GetfloatValue(data, ref index);
                imuData.accelY = Comms.CommsMgr.GetfloatValue(data, ref index);
                imuData.accelZ = Comms.CommsMgr.GetfloatValue(data, ref index);
                imuData.magX = Comms.CommsMgr.GetfloatValue(data, ref index);
                imuData.magY = Comms.CommsMgr.GetfloatValue(data, ref index);
                imuData.magZ = Comms.CommsMgr.GetfloatValue(data, ref index);
                // For these two device types at or below these firmware versions, accelerometer
                // and magnetometer values are scaled here and gyro values are not; a raw
                // acceleration of 16384 becomes 16384 × 2/32768 = 1.0. The f suffix makes 2 /
                // 32768f a float division, whereas two integer operands would give 0.
                if ((device.pid == DevicePid.ISA500 && device.firmwareVersion <= 372) ||
                    (device.pid == DevicePid.ISD4000 && device.firmwareVersion <= 258)) {
                    imuData.accelX *= 2 / 32768f;
                    imuData.accelY *= 2 / 32768f;
                    imuData.accelZ *= 2 / 32768f;
                    imuData.magX *= 0.048f;
                    imuData.magY *= 0.048f;
                    imuData.magZ *= 0.048f;
                }
                // Runs after scaling, so magData receives the same values that imuData reports.
                CollectMagData(imuData.magX, imuData.magY, imuData.magZ);
                imuPoller.ReplyReceived();
                if (NewImuDataReceived != null)
                    NewImuDataReceived(DataType.imuData);
            }
            else if (cmd == cmdAutoGyroBias || cmd == cmdSetGyroBias) {
                // The reply payload is not read for bias commands; the reply is only logged, and
                // no event is raised.
                device.Log.AddLine("Gyro bias updated");
            }
            else if (cmd == cmdAutoAccelBias || cmd == cmdSetAccelBias) {
                device.Log.AddLine("Accelerometer bias updated");
            }
            else if (cmd == cmdGetImuCal) {
                // Twelve four-byte floats are needed; a shorter reply is ignored and raises no
                // event.
                if (data.Length < 48) return;
                imuCal.gyroXBias = Comms.CommsMgr.GetfloatValue(data, ref index);
                imuCal.gyroYBias = Comms.CommsMgr.GetfloatValue(data, ref index);
                imuCal.gyroZBias = Comms.CommsMgr.GetfloatValue(data, ref index);
                imuCal.accelXBias = Comms.CommsMgr.GetfloatValue(data, ref index);
                imuCal.accelYBias = Comms.CommsMgr.GetfloatValue(data, ref index);
                imuCal.accelZBias = Comms.CommsMgr.GetfloatValue(data, ref index);
                imuCal.magMinX = Comms.CommsMgr.GetfloatValue(data, ref index);
                imuCal.magMinY = Comms.CommsMgr.GetfloatValue(data, ref index);
                imuCal.magMinZ = Comms.CommsMgr.GetfloatValue(data, ref index);
                imuCal.magMaxX = Comms.CommsMgr.GetfloatValue(data, ref index);
                imuCal.magMaxY = Comms.CommsMgr.GetfloatValue(data, ref index);
                imuCal.magMaxZ = Comms.CommsMgr.GetfloatValue(data, ref index);
                if (NewImuDataReceived != null)
                    NewImuDataReceived(DataType.imuCal);
            }
        }

        /// <summary>
        /// Orientation arrives through this call rather than through ProcessReply; the event fires
        /// only after all seven fields are written.
        /// </summary>
        public void SetImu(float heading, float pitch, float roll, float q0, float q1, float q2, float q3) {
            imu.heading = heading;
            imu.pitch = pitch;
            imu.roll = roll;
            imu.q0 = q0;
            imu.q1 = q1;
            imu.q2 = q2;
            imu.q3 = q3;
            if (NewImuDataReceived != null)
                NewImuDataReceived(DataType.imu);
        }

        /// <summary>
        /// Sends the request only; the reply is decoded later in ProcessReply.
        /// </summary>
        public void GetImuData() {
            device.SendMsg(cmdGetImuData, device.stdTimeout, null);
        }
        public void GetImuCal() {
            device.SendMsg(cmdGetImuCal, device.stdTimeout, null);
        }
        /// <summary>
        /// Packs X, Y and Z as three floats into a 12-byte payload; ProcessReply only logs the
        /// reply.
        /// </summary>
        public void SetGyroBias(float gx, float gy, float gz) {
            int index = 0;
            byte[] data = new byte[3 * 4];

            Comms.CommsMgr.PackFloat(gx, data, ref index);
            Comms.CommsMgr.PackFloat(gy, data, ref index);
            Comms.CommsMgr.PackFloat(gz, data, ref index);

            device.SendMsg(cmdSetGyroBias, device.stdTimeout, data);
        }
        public void SetAccelBias(float ax, float ay, float az) {
            int index = 0;
            byte[] data = new byte[3 * 4];

            Comms.CommsMgr.PackFloat(ax, data, ref index);
            Comms.CommsMgr.PackFloat(ay, data, ref index);
            Comms.CommsMgr.PackFloat(az, data, ref index);
            device.SendMsg(cmdSetAccelBias, device.stdTimeout, data);
        }

        /// <summary>
        /// Sends the 25-byte SetMagBias layout with option byte 0, a value outside ImuSetOption,
        /// and every bound left at 0.
        /// </summary>
        public void RestoreMagBias() {
            byte[] data = new byte[25];
            data[0] = 0;
            device.SendMsg(cmdSetMagBias, device.stdTimeout, data);
        }

        /// <summary>
        /// The payload is one option byte followed by six floats, minimums before maximums (1 + 6 ×
        /// 4 = 25 bytes); the doubles are narrowed to float, so precision beyond float is lost.
        /// </summary>
        public void SetMagBias(
            double minX, double minY, double minZ,
            double maxX, double maxY, double maxZ,
            ImuSetOption option) {
            int index = 0;
            byte[] data = new byte[25];
            data[index++] = (byte)option;
            Comms.CommsMgr.PackFloat((float)minX, data, ref index);
            Comms.CommsMgr.PackFloat((float)minY, data, ref index);
            Comms.CommsMgr.PackFloat((float)minZ, data, ref index);
            Comms.CommsMgr.PackFloat((float)maxX, data, ref index);
            Comms.CommsMgr.PackFloat((float)maxY, data, ref index);
            Comms.CommsMgr.PackFloat((float)maxZ, data, ref index);

            device.SendMsg(cmdSetMagBias, device.stdTimeout, data);
        }

        /// <summary>
        /// Passes a fixed 2000 rather than device.stdTimeout, while AutoGyroBias passes 0;
        /// ProcessReply only logs either reply.
        /// </summary>
        public void AutoSetAccelBias() {
            device.SendMsg(cmdAutoAccelBias, 2000, null);
        }

        public void AutoGyroBias() {
            device.SendMsg(cmdAutoGyroBias, 0, null);
        }
    }
}
