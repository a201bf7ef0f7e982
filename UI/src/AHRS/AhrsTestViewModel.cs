/*
 * Drives a live test screen for an Ahrs device: the constructor subscribes to its
 * NewImuDataReceived event, asks for calibration values and enables the device's imuPoller, and
 * from then on each event fills bindable properties according to its data type. Orientation frames
 * set the angles and quaternion, add a point to AngleGraph and rotate the 3D model; raw-reading
 * frames set the gyro, accelerometer and magnetometer values and feed three graphs; calibration
 * frames fill the bias and min/max fields that the Set commands later send back. Every graph keeps
 * a sliding window of at most graphWinSize points. ShowMagCal swaps in a magnetometer calibration
 * child view, and Close disables the poller and detaches from the device.
 */
using System;
using CustomControl;
using System.Windows;
using GARVOTOR.Devices;


namespace UI.AHRS
{
    public class AhrsTestViewModel : MVVM.BaseViewModel
    {
        /// <summary>
        /// Device whose events drive this view model; the constructor subscribes to it and only
        /// Close unsubscribes.
        /// </summary>
        private GARVOTOR.Devices.Ahrs ahrs;
        /// <summary>
        /// X position for the next raw-reading sample, shared by the gyro, accelerometer and
        /// magnetometer graphs; reset to 0 only by the constructor and ClearGraph.
        /// </summary>
        private int rawSample;
        /// <summary>
        /// X position for the next angle sample. It is kept apart from rawSample because angle
        /// frames and raw-reading frames arrive as different data types, each at its own pace.
        /// </summary>
        private int angleSample;
        /// <summary>
        /// Largest number of points any graph holds; set to 100 in the constructor, so once a graph
        /// has 100 points each new point pushes out the oldest.
        /// </summary>
        private int graphWinSize;
        /// <summary>
        /// Fixed rotation applied on the right of every device quaternion. (0.5, 0.5, 0.5, 0.5) has
        /// unit length, since 4 × 0.25 = 1, and read as x, y, z, w it is a 120° turn about the (1,
        /// 1, 1) axis.
        /// </summary>
        private System.Windows.Media.Media3D.Quaternion offset;
        /// <summary>
        /// Conjugate of offset, applied on the left; because offset has unit length this is also
        /// its inverse, so tare * q * offset is q re-expressed in the offset frame and an identity
        /// q still draws the model unrotated.
        /// </summary>
        private System.Windows.Media.Media3D.Quaternion tare;

        private System.Collections.ObjectModel.ObservableCollection<CustomControl.LineGraph3s.xyz> _GyroGraph;
        /// <summary>
        /// Graph collections are assigned only in the constructor; the setter skips the change
        /// notice when the same instance is assigned, as the other setters in this class do except
        /// ChildView's.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<CustomControl.LineGraph3s.xyz> GyroGraph
        {
            get { return _GyroGraph; }
            set
            {
                if (_GyroGraph == value)
                    return;
                _GyroGraph = value;
                NotifyPropertyChanged("GyroGraph");
            }
        }

        private System.Collections.ObjectModel.ObservableCollection<CustomControl.LineGraph3s.xyz> _accelGraph;
        public System.Collections.ObjectModel.ObservableCollection<CustomControl.LineGraph3s.xyz> AccelGraph
        {
            get { return _accelGraph; }
            set
            {
                if (_accelGraph == value)
                    return;
                _accelGraph = value;
                NotifyPropertyChanged("AccelGraph");
            }
        }

        private System.Collections.ObjectModel.ObservableCollection<CustomControl.LineGraph3s.xyz> _magGraph;
        public System.Collections.ObjectModel.ObservableCollection<CustomControl.LineGraph3s.xyz> MagGraph
        {
            get { return _magGraph; }
            set
            {
                if (_magGraph == value)
                    return;
                _magGraph = value;
                NotifyPropertyChanged("MagGraph");
            }
        }
        private System.Collections.ObjectModel.ObservableCollection<CustomControl.LineGraph3s.xyz> _angleGraph;
        public System.Collections.ObjectModel.ObservableCollection<CustomControl.LineGraph3s.xyz> AngleGraph
        {
            get { return _angleGraph; }
            set
            {
                if (_angleGraph == value)
                    return;
                _angleGraph = value;
                NotifyPropertyChanged("AngleGraph");
            }
        }
        private Visibility _show3D;
        public Visibility Show3D
        {
            get { return _show3D; }
            set
            {
                if (_show3D == value)
                    return;
                _show3D = value;
                NotifyPropertyChanged("Show3D");
            }
        }
        private System.Windows.Media.Media3D.Transform3DGroup _modelTransform;
        /// <summary>
        /// Holds exactly one child, a RotateTransform3D at index 0; NewImuDataReceived replaces
        /// that child on each orientation frame rather than adding one, so the group never grows.
        /// </summary>
        public System.Windows.Media.Media3D.Transform3DGroup ModelTransform
        {
            get { return _modelTransform; }
            set
            {
                if (_modelTransform == value)
                    return;
                _modelTransform = value;
                NotifyPropertyChanged("ModelTransform");
            }
        }
        private System.Windows.UIElement _childView;
        /// <summary>
        /// Holds the magnetometer calibration view while it is shown and null otherwise; this
        /// setter raises the change notice even when the value is unchanged.
        /// </summary>
        public System.Windows.UIElement ChildView
        {
            get { return _childView; }
            set
            {
                _childView = value;
                NotifyPropertyChanged("ChildView");
            }
        }
        /// <summary>
        /// Q0 to Q3 hold the device quaternion as received; NewImuDataReceived passes Q0 as the
        /// scalar part, since the WPF Quaternion constructor takes x, y, z, w.
        /// </summary>
        private double _q0;
        public double Q0
        {
            get { return _q0; }
            set
            {
                if (_q0 == value) return;
                _q0 = value;
                NotifyPropertyChanged("Q0");
            }
        }
        private double _q1;
        public double Q1
        {
            get { return _q1; }
            set
            {
                if (_q1 == value) return;
                _q1 = value;
                NotifyPropertyChanged("Q1");
            }
        }
        private double _q2;
        public double Q2
        {
            get { return _q2; }
            set
            {
                if (_q2 == value) return;
                _q2 = value;
                NotifyPropertyChanged("Q2");
            }
        }
        private double _q3;
        public double Q3
        {
            get { return _q3; }
            set
            {
                if (_q3 == value) return;
                _q3 = value;
                NotifyPropertyChanged("Q3");
            }
        }
        private double _roll;
        public double Roll
        {
            get { return _roll; }
            set
            {
                if (_roll == value) return;
                _roll = value;
                NotifyPropertyChanged("Roll");
            }
        }
        private double _pitch;
        public double Pitch
        {
            get { return _pitch; }
            set
            {
                if (_pitch == value) return;
                _pitch = value;
                NotifyPropertyChanged("Pitch");
            }
        }
        private double _heading;
        public double Heading
        {
            get { return _heading; }
            set
            {
                if (_heading == value) return;
                _heading = value;
                NotifyPropertyChanged("Heading");
            }
        }
        private double _accelMagnitude;
        public double AccelMagnitude
        {
            get { return _accelMagnitude; }
            set
            {
                if (_accelMagnitude == value) return;
                _accelMagnitude = value;
                NotifyPropertyChanged("AccelMagnitude");
            }
        }
        private double _magMagnitude;
        public double MagMagnitude
        {
            get { return _magMagnitude; }
            set
            {
                if (_magMagnitude == value) return;
                _magMagnitude = value;
                NotifyPropertyChanged("MagMagnitude");
            }
        }
        private double _gyroX;
        public double GyroX
        {
            get { return _gyroX; }
            set
            {
                if (_gyroX == value) return;
                _gyroX = value;
                NotifyPropertyChanged("GyroX");
            }
        }
        private double _gyroY;
        public double GyroY
        {
            get { return _gyroY; }
            set
            {
                if (_gyroY == value) return;
                _gyroY = value;
                NotifyPropertyChanged("GyroY");
            }
        }
        private double _gyroZ;
        public double GyroZ
        {
            get { return _gyroZ; }
            set
            {
                if (_gyroZ == value) return;
                _gyroZ = value;
                NotifyPropertyChanged("GyroZ");
            }
        }
        private double _accelX;
        public double AccelX
        {
            get { return _accelX; }
            set
            {
                if (_accelX == value) return;
                _accelX = value;
                NotifyPropertyChanged("AccelX");
            }
        }
        private double _accelY;
        public double AccelY
        {
            get { return _accelY; }
            set
            {
                if (_accelY == value) return;
                _accelY = value;
                NotifyPropertyChanged("AccelY");
            }
        }
        private double _accelZ;
        public double AccelZ
        {
            get { return _accelZ; }
            set
            {
                if (_accelZ == value) return;
                _accelZ = value;
                NotifyPropertyChanged("AccelZ");
            }
        }
        private double _magX;
        public double MagX
        {
            get { return _magX; }
            set
            {
                if (_magX == value) return;
                _magX = value;
                NotifyPropertyChanged("MagX");
            }
        }
        private double _magY;
        public double MagY
        {
            get { return _magY; }
            set
            {
                if (_magY == value) return;
                _magY = value;
                NotifyPropertyChanged("MagY");
            }
        }
        private double _magZ;
        public double MagZ
        {
            get { return _magZ; }
            set
            {
                if (_magZ == value) return;
                _magZ = value;
                NotifyPropertyChanged("MagZ");
            }
        }
        /// <summary>
        /// Bias and magnetometer min/max fields are filled by calibration frames and can be edited;
        /// the Set commands send their current values to the device.
        /// </summary>
        private float _gyroXBias;
        public float GyroXBias
        {
            get { return _gyroXBias; }
            set
            {
                if (_gyroXBias == value) return;
                _gyroXBias = value;
                NotifyPropertyChanged("GyroXBias");
            }
        }
        private float _gyroYBias;
        public float GyroYBias
        {
            get { return _gyroYBias; }
            set
            {
                if (_gyroYBias == value) return;
                _gyroYBias = value;
                NotifyPropertyChanged("GyroYBias");
            }
        }
        private float _gyroZBias;
        public float GyroZBias
        {
            get { return _gyroZBias; }
            set
            {
                if (_gyroZBias == value) return;
                _gyroZBias = value;
                NotifyPropertyChanged("GyroZBias");
            }
        }
        private float _accelXBias;
        public float AccelXBias
        {
            get { return _accelXBias; }
            set
            {
                if (_accelXBias == value) return;
                _accelXBias = value;
                NotifyPropertyChanged("AccelXBias");
            }
        }
        private float _accelYBias;
        public float AccelYBias
        {
            get { return _accelYBias; }
            set
            {
                if (_accelYBias == value) return;
                _accelYBias = value;
                NotifyPropertyChanged("AccelYBias");
            }
        }
        private float _accelZBias;
        public float AccelZBias
        {
            get { return _accelZBias; }
            set
            {
                if (_accelZBias == value) return;
                _accelZBias = value;
                NotifyPropertyChanged("AccelZBias");
            }
        }
        private float _magMinX;
        public float MagMinX
        {
            get { return _magMinX; }
            set
            {
                if (_magMinX == value) return;
                _magMinX = value;
                NotifyPropertyChanged("MagMinX");
            }
        }
        private float _magMinY;
        public float MagMinY
        {
            get { return _magMinY; }
            set
            {
                if (_magMinY == value) return;
                _magMinY = value;
                NotifyPropertyChanged("MagMinY");
            }
        }
        private float _magMinZ;
        public float MagMinZ
        {
            get { return _magMinZ; }
            set
            {
                if (_magMinZ == value) return;
                _magMinZ = value;
                NotifyPropertyChanged("MagMinZ");
            }
        }
        private float _magMaxX;
        public float MagMaxX
        {
            get { return _magMaxX; }
            set
            {
                if (_magMaxX == value) return;
                _magMaxX = value;
                NotifyPropertyChanged("MagMaxX");
            }
        }
        private float _magMaxY;
        public float MagMaxY
        {
            get { return _magMaxY; }
            set
            {
                if (_magMaxY == value) return;
                _magMaxY = value;
                NotifyPropertyChanged("MagMaxY");
            }
        }
        private float _magMaxZ;
        public float MagMaxZ
        {
            get { return _magMaxZ; }
            set
            {
                if (_magMaxZ == value) return;
                _magMaxZ = value;
                NotifyPropertyChanged("MagMaxZ");
            }
        }

        public System.Windows.Input.ICommand GetBiasCmd { get; set; }
        public System.Windows.Input.ICommand AutoSetAccelBiasCmd { get; set; }
        public System.Windows.Input.ICommand SetAccelBiasCmd { get; set; }

        public System.Windows.Input.ICommand AutoSetGyroBiasCmd { get; set; }
        public System.Windows.Input.ICommand SetGyroBiasCmd { get; set; }

        public System.Windows.Input.ICommand SetMagBiasCmd { get; set; }
        public System.Windows.Input.ICommand MagCalCmd { get; set; }
        public System.Windows.Input.ICommand CloseTestCmd { get; set; }

        /// <summary>
        /// The event handler is attached before GetImuCal is called and before the poller is
        /// enabled, and the graphs and ModelTransform are created before polling starts, so the
        /// first frames handled find them in place.
        /// </summary>
        public AhrsTestViewModel(GARVOTOR.Devices.Ahrs device)
        {
            ahrs = device;
            View = new AhrsTestView(this);

            ahrs.NewImuDataReceived += NewImuDataReceived;

            GetBiasCmd = new MVVM.RelayCommand(p =>
            {
                // Only requests the values; they reach the bias properties later, when an imuCal
                // frame arrives in NewImuDataReceived.
                ahrs.GetImuCal();
            });

            AutoSetAccelBiasCmd = new MVVM.RelayCommand(p =>
            {
                // GetImuCal after the automatic step asks for the new values so the fields show
                // what the device now holds.
                ahrs.AutoSetAccelBias();
                ahrs.GetImuCal();
            });

            SetAccelBiasCmd = new MVVM.RelayCommand(p =>
            {
                // Sends the three accelerometer bias fields as they stand, including any edits
                // made in the view.
                ahrs.SetAccelBias(AccelXBias, AccelYBias, AccelZBias);
            });

            AutoSetGyroBiasCmd = new MVVM.RelayCommand(p =>
            {
                ahrs.AutoGyroBias();
                // Reads the values back, as for the accelerometer.
                ahrs.GetImuCal();
            });

            SetGyroBiasCmd = new MVVM.RelayCommand(p =>
            {
                ahrs.SetGyroBias(GyroXBias, GyroYBias, GyroZBias);
            });

            SetMagBiasCmd = new MVVM.RelayCommand(p =>
            {
                // Uses the setAndSave option, whereas StartCal in MagCalViewModel passes set when
                // it loads its temporary range.
                ahrs.SetMagBias(MagMinX, MagMinY, MagMinZ, MagMaxX, MagMaxY, MagMaxZ, Ahrs.ImuSetOption.setAndSave);
            });

            MagCalCmd = new MVVM.RelayCommand(p =>
            {
                ShowMagCal();
            });

            CloseTestCmd = new MVVM.RelayCommand(p =>
            {
                Close();
            });

            graphWinSize = 100;
            rawSample = angleSample = 0;

            GyroGraph = new System.Collections.ObjectModel.ObservableCollection<CustomControl.LineGraph3s.xyz>();
            AccelGraph = new System.Collections.ObjectModel.ObservableCollection<CustomControl.LineGraph3s.xyz>();
            MagGraph = new System.Collections.ObjectModel.ObservableCollection<CustomControl.LineGraph3s.xyz>();
            AngleGraph = new System.Collections.ObjectModel.ObservableCollection<CustomControl.LineGraph3s.xyz>();

            ModelTransform = new System.Windows.Media.Media3D.Transform3DGroup();
            // Quaternion(0, 0, 0, 1) is the identity (x, y, z = 0, w = 1), so the model is drawn
            // unrotated until the first orientation frame.
            ModelTransform.Children.Add(new System.Windows.Media.Media3D.RotateTransform3D(new System.Windows.Media.Media3D.QuaternionRotation3D(new System.Windows.Media.Media3D.Quaternion(0, 0, 0, 1))));

            offset = new System.Windows.Media.Media3D.Quaternion(0.5, 0.5, 0.5, 0.5);
            tare = offset;
            // Conjugate changes only tare, because Quaternion is a struct and the assignment above
            // copied it; offset keeps its value.
            tare.Conjugate();

            // Asks for the stored calibration so the bias fields get filled, then sets the poller
            // interval to 100 and enables it, which starts the stream of frames handled by
            // NewImuDataReceived.
            ahrs.GetImuCal();
            ahrs.imuPoller.interval = 100;
            ahrs.imuPoller.enabled = true;
            
        }
             

        /// <summary>
        /// Detaches from the device before notifying the owner through SetView with null, so no
        /// further frames reach this instance once its view is gone; the poller is disabled here
        /// and not re-enabled.
        /// </summary>
        void Close()
        {
            View = null;

            ahrs.imuPoller.enabled = false;
            ahrs.NewImuDataReceived -= NewImuDataReceived;
            SetView?.Invoke(null);
        }

        /// <summary>
        /// Restarts both x counters at 0 along with emptying the graphs, so new points begin at the
        /// left edge again instead of continuing from the old x values.
        /// </summary>
        public void ClearGraph()
        {
            rawSample = angleSample = 0;

            GyroGraph.Clear();
            AccelGraph.Clear();
            MagGraph.Clear();
            AngleGraph.Clear();
        }
        /// <summary>
        /// Runs once per reported frame, reading the member of ahrs that matches dataType (imu,
        /// imuData or imuCal); any other type is ignored. Each property setter raises its change
        /// notice only if the value differs.
        /// </summary>
        void NewImuDataReceived(Ahrs.DataType dataType)
        {
            switch (dataType)
            {
                case Ahrs.DataType.imu:
                    Heading = ahrs.imu.heading;
                    Pitch = ahrs.imu.pitch;
                    Roll = ahrs.imu.roll;
                    Q0 = ahrs.imu.q0;
                    Q1 = ahrs.imu.q1;
                    Q2 = ahrs.imu.q2;
                    Q3 = ahrs.imu.q3;
                    // angleSample increments only here, so the x axis counts angle frames.
                    AngleGraph.Add(new LineGraph3s.xyz(angleSample++, Heading, Pitch, Roll));
                    // Trims one point per add, holding the graph at graphWinSize: with 100, the
                    // 101st point removes the first, while x keeps rising so the trace scrolls.
                    if (AngleGraph.Count > graphWinSize) AngleGraph.RemoveAt(0);
                    // Q0 is passed last because it serves as w here.
                    System.Windows.Media.Media3D.Quaternion q = new System.Windows.Media.Media3D.Quaternion(Q1, Q2, Q3, Q0);

                    // Overwrites the transform at index 0 each frame. With q equal to the
                    // identity, tare * q * offset = conjugate(offset) * offset = identity.
                    ModelTransform.Children[0] = new System.Windows.Media.Media3D.RotateTransform3D(new System.Windows.Media.Media3D.QuaternionRotation3D(tare * q * offset));
                    break;
                case Ahrs.DataType.imuData:
                    GyroX = ahrs.imuData.gyroX;
                    GyroY = ahrs.imuData.gyroY;
                    GyroZ = ahrs.imuData.gyroZ;
                    AccelX = ahrs.imuData.accelX;
                    AccelY = ahrs.imuData.accelY;
                    AccelZ = ahrs.imuData.accelZ;
                    MagX = ahrs.imuData.magX;
                    MagY = ahrs.imuData.magY;
                    MagZ = ahrs.imuData.magZ;
                    // For a reading of (3, 4, 0) this gives √(9 + 16 + 0) = 5; MagMagnitude below
                    // is found the same way.
                    AccelMagnitude = Math.Sqrt(AccelX * AccelX + AccelY * AccelY + AccelZ * AccelZ);
                    MagMagnitude = Math.Sqrt(MagX * MagX + MagY * MagY + MagZ * MagZ);
                    // All three graphs share the same x, and rawSample advances only on the last
                    // Add, so each sample lines up across the graphs.
                    GyroGraph.Add(new LineGraph3s.xyz(rawSample, GyroX, GyroY, GyroZ));
                    AccelGraph.Add(new LineGraph3s.xyz(rawSample, AccelX, AccelY, AccelZ));
                    MagGraph.Add(new LineGraph3s.xyz(rawSample++, MagX, MagY, MagZ));
                    // Each graph is trimmed on its own, but since all three grow by one together
                    // they stay the same length.
                    if (GyroGraph.Count > graphWinSize) GyroGraph.RemoveAt(0);
                    if (AccelGraph.Count > graphWinSize) AccelGraph.RemoveAt(0);
                    if (MagGraph.Count > graphWinSize) MagGraph.RemoveAt(0);
                    break;
                case Ahrs.DataType.imuCal:
                    // Calibration replies requested by GetImuCal land here and overwrite any
                    // unsent edits in the bias and min/max fields.
                    GyroXBias = ahrs.imuCal.gyroXBias;
                    GyroYBias = ahrs.imuCal.gyroYBias;
                    GyroZBias = ahrs.imuCal.gyroZBias;
                    AccelXBias = ahrs.imuCal.accelXBias;
                    AccelYBias = ahrs.imuCal.accelYBias;
                    AccelZBias = ahrs.imuCal.accelZBias;
                    MagMinX = ahrs.imuCal.magMinX;
                    MagMinY = ahrs.imuCal.magMinY;
                    MagMinZ = ahrs.imuCal.magMinZ;
                    MagMaxX = ahrs.imuCal.magMaxX;
                    MagMaxY = ahrs.imuCal.magMaxY;
                    MagMaxZ = ahrs.imuCal.magMaxZ;
                    break;
            }
        }

        /// <summary>
        /// The child view model subscribes to the same device event while this instance stays
        /// subscribed, so frames polled during calibration also reach the graphs here. Its SetView
        /// is pointed at SetChildView so that closing it hands control back.
        /// </summary>
        void ShowMagCal()
        {
            MagCalViewModel vm = new MagCalViewModel(ahrs);
            vm.SetView = SetChildView;
            ChildView = vm.View;
        }
        /// <summary>
        /// Called by the child's Close with null; the argument is ignored. It clears ChildView and
        /// re-enables the poller at interval 100, since the child's Close disables it.
        /// </summary>
        void SetChildView(System.Windows.UIElement view)
        {
            ChildView = null;
            ahrs.imuPoller.interval = 100;
            ahrs.imuPoller.enabled = true;
        }
    }
}
