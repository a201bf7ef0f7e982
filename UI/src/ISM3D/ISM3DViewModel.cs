/*
 * Main ISM3D screen: shows live orientation from one ISM3DDevice as numbers, a rotated 3D model
 * and a rolling angle graph, and can log each sample. SetDevice attaches to a device, starts its
 * status polling and subscribes to its events, and each status report in NewInfoReceived updates
 * the angles, the model transform and the graph. Settings, connection and IMU test pages appear as
 * a child view that disables and blurs the main view; each is closed through SetChildView, which
 * also stops IMU polling. Tare3dModel keeps a correction quaternion so the model can be shown
 * level from any pose.
 */
using System;
using CustomControl;
using static CustomControl.LineGraph3s;
using System.Collections.ObjectModel;
using GARVOTOR.Devices;
using System.Windows.Media.Media3D;
using System.Windows.Media.Animation;
using System.Windows;
using MVVM;
using System.Windows.Input;

namespace UI.ISM3D
{
    public class ISM3DViewModel : GARVOTORApplication
    {
        /// <summary>
        /// Turning logging on starts a new log in logDir; with no log directory set the flag falls
        /// back to false but still raises the notification, so the bound control shows it as off
        /// again.
        /// </summary>
        bool _logging;
        public bool Logging
        {
            get { return _logging; }
            set
            {
                if (_logging == value) return;
                _logging = value;
                if (_logging)
                {
                    if(!string.IsNullOrWhiteSpace(logDir))
                    {
                        Ism3d.NewLog(logDir);
                    }
                    else
                    {
                        _logging = false;
                    }
                }
                NotifyPropertyChanged("Logging");
            }
        }

        /// <summary>
        /// Any non-null child view disables the main view and blurs it by 10; null restores both.
        /// </summary>
        private UIElement _childView;
        public UIElement ChildView
        {
            get { return _childView; }
            set
            {
                _childView = value;
                if (_childView == null)
                {
                    EnableParent = true;
                    Blur = 0;
                }
                else
                {
                    EnableParent = false;
                    Blur = 10;
                }
                NotifyPropertyChanged("ChildView");
            }
        }

        private bool _enableParent;
        public bool EnableParent
        {
            get { return _enableParent; }
            set
            {
                _enableParent = value;
                NotifyPropertyChanged("EnableParent");
            }
        }

        private double _blur;
        public double Blur
        {
            get { return _blur; }
            set
            {
                _blur = value;
                NotifyPropertyChanged("Blur");
            }
        }
        private Transform3DGroup _modelTransform;
        public Transform3DGroup ModelTransform
        {
            get { return _modelTransform; }
            set
            {
                if (_modelTransform == value) return;
                _modelTransform = value;
                NotifyPropertyChanged("ModelTransform");
            }
        }
        private double _rollGraphic;
        public double RollGraphic
        {
            get { return _rollGraphic; }
            set
            {
                if (_rollGraphic == value) return;
                _rollGraphic = value;
                NotifyPropertyChanged("RollGraphic");
            }
        }
        private double _headingGraphic;
        public double HeadingGraphic
        {
            get { return _headingGraphic; }
            set
            {
                if (_headingGraphic == value) return;
                _headingGraphic = value;
                NotifyPropertyChanged("HeadingGraphic");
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
        private ObservableCollection<xyz> _angleGraph;
        public ObservableCollection<xyz> AngleGraph
        {
            get { return _angleGraph; }
            set
            {
                if (_angleGraph == value) return;
                _angleGraph = value;
                NotifyPropertyChanged("AngleGraph");
            }
        }

        private bool _imuTestVis;
        public bool ImuTestVis
        {
            get { return _imuTestVis; }
            set
            {
                _imuTestVis = value;
                NotifyPropertyChanged("ImuTestVis");
            }
        }

        public ICommand ShowConnectionCmd { get; set; }
        public ICommand ImuTestCmd { get; set; }
        public ICommand ShowSettingsCmd { get; set; }
        public ICommand CloseCmd { get; set; }
        public ICommand TareCmd { get; set; }
        public ICommand UnTareCmd { get; set; }

        public ISM3DDevice Ism3d { get; private set; }

        /// <summary>
        /// offset is a fixed quarter turn about X applied after the device orientation, tare is the
        /// correction applied before it, and modelOrientation holds the latest device quaternion.
        /// </summary>
        private Quaternion offset;
        private Quaternion tare;
        private Quaternion modelOrientation;

        /// <summary>
        /// angleSample is the X value of the next graph point, and graphWinSize caps how many
        /// points AngleGraph keeps.
        /// </summary>
        private int angleSample;
        private int graphWinSize;

        public ISM3DViewModel() : base()
        {
            View = new ISM3DView(this);
            graphWinSize = 200;
            angleSample = 0;

            // Built with a fresh device so Ism3d is set by the end of construction; the Close
            // inside SetDevice does nothing here because Ism3d is still null.
            SetDevice(0, new ISM3DDevice(uint.MaxValue));
            ChildView = null;
            logDir = "";
            modelOrientation = new Quaternion(0,0,0,1);
            offset = new Quaternion(Math.Sqrt(.5), 0, 0, Math.Sqrt(.5));
            // Called with remove set, so tare starts as the inverse of offset and an identity
            // device orientation renders as an unrotated model: offset inverse times identity
            // times offset.
            Tare3dModel(true);
            ModelTransform = new Transform3DGroup();
            // NewInfoReceived replaces Children[0] on every status report, so this single rotation
            // has to stay at index 0.
            ModelTransform.Children.Add(new RotateTransform3D(new QuaternionRotation3D(modelOrientation)));

            AngleGraph = new ObservableCollection<xyz>();

            ShowSettingsCmd = new RelayCommand((p) => ShowSettingsPage());
            ShowConnectionCmd = new RelayCommand((p) => ShowConnectionPage());
            CloseCmd = new RelayCommand((p) => { SetChildView(null); });
            ImuTestCmd = new RelayCommand((p) => ShowImuTest());
            TareCmd = new RelayCommand((p) => Tare3dModel());
            UnTareCmd = new RelayCommand((p) => Tare3dModel(true));
            ImuTestVis = seaView.ConfigMgr.AllowImuScreen;
        }

        /// <summary>
        /// IMU polling is switched on only for the test page; SetChildView switches it off again
        /// when that page, or any other child page, changes the view.
        /// </summary>
        private void ShowImuTest()
        {
            Ism3d.ahrs.imuPoller.enabled = true;
            var vm = new AHRS.AhrsTestViewModel(Ism3d.ahrs);
            vm.SetView = SetChildView;
            ChildView = vm.View;
        }

        /// <summary>
        /// Taring stores the conjugate of the current displayed pose, modelOrientation times
        /// offset, so for unit quaternions NewInfoReceived's product tare * q * offset is the
        /// identity while the device holds that pose, and later motion is shown relative to it.
        /// With remove set, only offset is undone.
        /// </summary>
        private void Tare3dModel(bool remove = false)
        {
            if(remove)
            {
                tare = offset;
            }
            else
            {
                tare = modelOrientation * offset;
            }
            tare.Conjugate();
        }

        /// <summary>
        /// Ignores null and any device that is not an ISM3DDevice. Otherwise Close first releases
        /// the current device, and then the new one is wired up with status polling at an interval
        /// of 100.
        /// </summary>
        public override void SetDevice(int idx, GarvotorDevice device)
        {
            if(device != null)
            {
                if (device is ISM3DDevice)
                {
                    Close();
                    Ism3d = device as ISM3DDevice;
                    Ism3d.targetPid = DevicePid.ISM3D;
                    Ism3d.NewInfoReceived += NewInfoReceived;
                    Ism3d.ConnectionEvent += ConnectionEvent;
                    Ism3d.statusPoller.interval = 100;
                    Ism3d.statusPoller.enabled = true;
                    Ism3d.gps = seaView.ConfigMgr.gps;
                }
            }
        }

        public override GarvotorDevice GetDevice(int idx)
        {
            if (idx == 0) return Ism3d;
            return null;
        }

        /// <summary>
        /// The device is disconnected only when CountDeviceUses reports at most one user, so a
        /// device shared with another screen stays connected; the handlers are removed either way.
        /// </summary>
        public override void Close()
        {
            if(Ism3d != null)
            {
                Ism3d.ConnectionEvent -= ConnectionEvent;
                Ism3d.NewInfoReceived -= NewInfoReceived;
                if (seaView.ConfigMgr.CountDeviceUses(Ism3d) <= 1)
                {
                    Ism3d.Disconnect();
                }
                Ism3d = null;
            }
        }

        /// <summary>
        /// Each new connection reads the device settings again.
        /// </summary>
        private void ConnectionEvent(bool connected)
        {
            if(connected)
                Ism3d.GetSettings();
        }

        private void ShowConnectionPage()
        {
            var vm = new ConnectionViewModel(this, 0, false);
            vm.SetView = SetChildView;
            ChildView = vm.View;
        }

        private void ShowSettingsPage()
        {
            var vm = new ISM3DSettingsViewModel(Ism3d);
            vm.SetView = SetChildView;
            ChildView = vm.View;
        }

        /// <summary>
        /// Every child page closes or swaps itself through here, so IMU polling is turned off on
        /// each such change, including the return to the main view.
        /// </summary>
        private void SetChildView(UIElement view)
        {
            ChildView = view;
            Ism3d.ahrs.imuPoller.enabled = false;
        }
        private void NewInfoReceived(ISM3DDevice.DataType dataType)
        {
            if(dataType == ISM3DDevice.DataType.status)
            {
                Pitch = Ism3d.status.pitch;
                Roll = Ism3d.status.roll;
                Heading = Ism3d.status.heading;
                // Heading and roll are mirrored for the gauges, so a heading of 90 shows as 270;
                // RollGraphic reads Roll, which was set two lines above.
                HeadingGraphic = 360 - Ism3d.status.heading;
                RollGraphic = 360 - Roll;

                // q0 is taken as the scalar part W, and q1 to q3 as X, Y and Z.
                modelOrientation.W = Ism3d.status.q0;
                modelOrientation.X = Ism3d.status.q1;
                modelOrientation.Y = Ism3d.status.q2;
                modelOrientation.Z = Ism3d.status.q3;
                // A new rotation is built for each report, applying tare, then the device
                // orientation, then offset.
                ModelTransform.Children[0] = new RotateTransform3D(new QuaternionRotation3D(tare * modelOrientation*offset));

                // angleSample keeps counting so the X values go on rising while the window holds at
                // most 200 points, dropping the oldest first.
                AngleGraph.Add(new xyz(angleSample++, Heading, Pitch, Roll));
                if (AngleGraph.Count > graphWinSize) AngleGraph.RemoveAt(0);

                // Each status sample is appended to the log while Logging is on.
                if (Logging) Ism3d.AddToLog();
            }
        }
    }
}
