/*
 * Drives a sonar-head device page: bindable properties mirror the device's attitude, setup and
 * test data, and `SetSetup` sends the edited setup back. The constructor builds the view and
 * attaches the device through `SetDevice`, which subscribes `NewInfoReceived` and
 * `ConnectionEvent`. On connect the device is asked for its settings and setup; each reply comes
 * back through `NewInfoReceived`, which dispatches on its data type. Status replies rotate a 3D
 * model, setup replies refill the editing properties, and test data refills `TestGraph`. Sonar
 * lines are merged into `ImageData` as non-overlapping angular chunks for the radar chart. A child
 * page can overlay the view, which disables and blurs the parent while open.
 */
using GARVOTOR.Devices;
using System;
using System.IO;
using CustomControl;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using System.Collections.Generic;

namespace UI.ISS360
{
    /// <summary>
    /// Holds one device in slot 0, exposed as `iss360`, and the `ImageData` list that accumulates
    /// sonar lines between redraws.
    /// </summary>
    public class ISS360ViewModel : GARVOTORApplication
    {
        private UIElement _childView;
        /// <summary>
        /// Any non-null child page disables the parent and blurs it by 10; setting null restores
        /// both, which is all `CloseCmd` does.
        /// </summary>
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
                // The check is by reference, so replacing `Children[0]` on the existing group, as
                // status updates do, never passes through this setter.
                if (_modelTransform == value)
                    return;
                _modelTransform = value;
                NotifyPropertyChanged("ModelTransform");
            }
        }

        private double _rollGraphic;
        /// <summary>
        /// Filled as 360 minus the real value for display, so a roll of 6.2 is shown as 353.8;
        /// `HeadingGraphic` is derived the same way.
        /// </summary>
        public double RollGraphic
        {
            get { return _rollGraphic; }
            set
            {
                if (_rollGraphic == value)
                    return;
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
                if (_headingGraphic == value)
                    return;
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
                if (_roll == value)
                    return;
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
                if (_pitch == value)
                    return;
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
                if (_heading == value)
                    return;
                _heading = value;
                NotifyPropertyChanged("Heading");
            }
        }

        private bool _running;
        /// <summary>
        /// Changing this alone does not send a setup; it only gates the image poller, and the
        /// device learns of it through `SetSetup`.
        /// </summary>
        public bool Running
        {
            get { return _running; }
            set
            {
                if (_running == value)
                    return;
                _running = value;
                // Sonar lines are requested only while the head runs.
                if (iss360 != null)
                    iss360.imagePoller.enabled = _running;
                NotifyPropertyChanged("Running");
            }
        }

        private float _maxRange;
        public float MaxRange
        {
            get { return _maxRange; }
            set
            {
                if (_maxRange == value)
                    return;
                _maxRange = value;
                NotifyPropertyChanged("MaxRange");
            }
        }

        private bool _stepDirection;
        /// <summary>
        /// Unlike the other setup fields, a change here sends the whole setup at once through
        /// `SetSetup`, built from every current property. It is sent only when the value actually
        /// changes.
        /// </summary>
        public bool StepDirection
        {
            get { return _stepDirection; }
            set
            {
                if (_stepDirection == value)
                    return;
                _stepDirection = value;
                NotifyPropertyChanged("StepDirection");
                SetSetup();
            }
        }

        private double _sectorSize;
        public double SectorSize
        {
            get { return _sectorSize; }
            set
            {
                if (_sectorSize == value)
                    return;
                _sectorSize = value;
                NotifyPropertyChanged("SectorSize");
            }
        }
        private double _sectorCentre;
        public double SectorCentre
        {
            get { return _sectorCentre; }
            set
            {
                if (_sectorCentre == value)
                    return;
                _sectorCentre = value;
                NotifyPropertyChanged("SectorCentre");
            }
        }

        private double _stepAngleSld;
        /// <summary>
        /// The slider holds a power-of-two exponent. The step angle is 0.1125 × 2^value, so a value
        /// of 3 gives 0.9 degrees. The setup reply maps a step size back with log2(step / 0.1125).
        /// </summary>
        public double StepAngleSld
        {
            get { return _stepAngleSld; }
            set
            {
                if (_stepAngleSld == value)
                    return;
                _stepAngleSld = value;
                NotifyPropertyChanged("StepAngleSld");
                StepAngleVal = 0.1125 * Math.Pow(2, _stepAngleSld);
            }
        }
        /// <summary>
        /// The default equals the angle for slider value 0, since 2^0 is 1.
        /// </summary>
        private double _stepAngleVal = 0.1125;
        public double StepAngleVal
        {
            get { return _stepAngleVal; }
            set
            {
                if (_stepAngleVal == value)
                    return;
                _stepAngleVal = value;
                NotifyPropertyChanged("StepAngleVal");
            }
        }

        private bool _flybackMode;
        public bool FlybackMode
        {
            get { return _flybackMode; }
            set
            {
                if (_flybackMode == value)
                    return;
                _flybackMode = value;
                NotifyPropertyChanged("FlybackMode");
            }
        }

        private int _min;
        /// <summary>
        /// Filled only from the device's setup reply; `SetSetup` always sends a compression range
        /// of 0 to 65535 and never reads `Min` or `Max`.
        /// </summary>
        public int Min
        {
            set
            {
                if (_min == value)
                    return;
                _min = value;
                NotifyPropertyChanged("Min");
            }
            get { return _min; }
        }

        private int _max;
        public int Max
        {
            set
            {
                if (_max == value)
                    return;
                _max = value;
                NotifyPropertyChanged("Max");
            }
            get { return _max; }
        }

        private int _points;
        public int Points
        {
            get { return _points; }
            set
            {
                if (_points == value)
                    return;
                _points = value;
                NotifyPropertyChanged("Points");
            }
        }

        /// <summary>
        /// Starts at 1 to agree with `Bit16` being false by default.
        /// </summary>
        private int _dataType = 1;
        public int DataType
        {
            get { return _dataType; }
            set
            {
                if (_dataType == value)
                    return;
                _dataType = value;
                NotifyPropertyChanged("DataType");
            }
        }

        private bool _bit16;
        /// <summary>
        /// Keeps `DataType` in step: 16-bit gives 0 and 8-bit gives 1. These are the same codes
        /// `SetSetup` writes as `compressionMode`.
        /// </summary>
        public bool Bit16
        {
            set
            {
                if (_bit16 == value)
                    return;
                _bit16 = value;
                if (_bit16)
                    DataType = 0;
                else
                    DataType = 1;
                NotifyPropertyChanged("Bit16");
            }
            get { return _bit16; }
        }


        private bool _inverted;
        public bool Inverted
        {
            get { return _inverted; }
            set
            {
                if (_inverted == value)
                    return;
                _inverted = value;
                NotifyPropertyChanged("Inverted");
            }
        }

        private bool _headMode;
        /// <summary>
        /// Chooses between a sector scan using `SectorCentre`, `SectorSize` and `FlybackMode`, and
        /// the zeroed sector that `SetSetup` sends otherwise.
        /// </summary>
        public bool HeadMode
        {
            get { return _headMode; }
            set
            {
                _headMode = value;
                NotifyPropertyChanged("HeadMode");
            }
        }

        private int _motorPower;
        /// <summary>
        /// There is no equality check, so every assignment is sent to the device, skipped only
        /// while no device is attached.
        /// </summary>
        public int MotorPower
        {
            get { return _motorPower; }
            set
            {
                _motorPower = value;
                NotifyPropertyChanged("MotorPower");
                if (iss360 != null)
                    iss360.SetMotorPower(_motorPower);
            }
        }

        private int _chartMax;
        /// <summary>
        /// Each assignment redraws the radar chart from the whole `ImageData` list, passing no new
        /// line. For that reason `View` must exist before the first assignment.
        /// </summary>
        public int ChartMax
        {
            get { return _chartMax; }
            set
            {
                _chartMax = value;
                NotifyPropertyChanged("ChartMax");
                ((ISS360View)View).UpdateRadarChart(ImageData, null, HeadPosition);
            }
        }

        private int _chartMin;
        public int ChartMin
        {
            get { return _chartMin; }
            set
            {
                _chartMin = value;
                NotifyPropertyChanged("ChartMin");
                ((ISS360View)View).UpdateRadarChart(ImageData, null, HeadPosition);
            }
        }


        private double _headPosition;
        /// <summary>
        /// Updated to the angle of each sonar line received and passed to the chart as the head's
        /// position.
        /// </summary>
        public double HeadPosition
        {
            get { return _headPosition; }
            set
            {
                _headPosition = value;
                NotifyPropertyChanged("HeadPosition");
            }
        }

        private System.Collections.ObjectModel.ObservableCollection<System.Windows.Point> _testGraph;
        public System.Collections.ObjectModel.ObservableCollection<System.Windows.Point> TestGraph
        {
            get { return _testGraph; }
            set
            {
                if (_testGraph == value)
                    return;
                _testGraph = value;
                NotifyPropertyChanged("TestGraph");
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

        private short _adc;
        public short Adc
        {
            get { return _adc; }
            set
            {
                _adc = value;
                NotifyPropertyChanged("Adc");
            }
        }

        /// <summary>
        /// Angular chunks of sonar data, each with its own start and end angle. The sonar-data
        /// handler trims or removes chunks so a new line never overlaps an older one.
        /// </summary>
        private List<RadarChartData> ImageData;

        public ICommand ShowConnectionCmd { get; set; }
        public ICommand ShowSettingsCmd { get; set; }
        public ICommand CloseCmd { get; set; }
        public ICommand TareCmd { get; set; }
        public ICommand UnTareCmd { get; set; }
        public ICommand ImuTestCmd { get; set; }
        public ICommand SetSetupCmd { get; set; }
        public ICommand HomeCmd { get; set; }
        public ICommand GetIdxCmd { get; set; }
        public ICommand TestCmd { get; set; }
        public ICommand TestCmd2 { get; set; }
        public ICommand GetAdcCmd { get; set; }
        public ICommand GetXcCmd { get; set; }
        public ICommand GetEnergyCmd { get; set; }
        public ICommand PingCmd { get; set; }

        /// <summary>
        /// Set only through `SetDevice` and cleared by `Close`. The commands below dereference it
        /// without a null check.
        /// </summary>
        public ISS360Device iss360 { get; private set; }

        public ISS360ViewModel()
            : base()
        {
            // The view is created before anything else because the `ChartMax` and `ChartMin`
            // setters cast `View` to `ISS360View`.
            View = new ISS360View(this);
            SetDevice(0, new ISS360Device(0xffffffff));
            ChildView = null;
            // `modelOrientation` starts as the identity quaternion. `offset` is a 90-degree
            // rotation about X, since x and w are both √0.5.
            modelOrientation = new Quaternion(0, 0, 0, 1);
            offset = new Quaternion(Math.Sqrt(.5), 0, 0, Math.Sqrt(.5));
            // Clears any tare so the model first shows the raw orientation, seen through `offset`.
            Tare3dModel(true);
            ModelTransform = new Transform3DGroup();
            ModelTransform.Children.Add(new RotateTransform3D(new QuaternionRotation3D(modelOrientation)));

            ShowSettingsCmd = new MVVM.RelayCommand((p) => { ShowSettingsPage(); });
            ShowConnectionCmd = new MVVM.RelayCommand((p) => { ShowConnectionPage(); });
            CloseCmd = new MVVM.RelayCommand((p) => { ChildView = null; });
            TareCmd = new MVVM.RelayCommand((p) => { Tare3dModel(); });
            UnTareCmd = new MVVM.RelayCommand((p) => { Tare3dModel(true); });
            ImuTestCmd = new MVVM.RelayCommand((p) => { ShowImuTest(); });
            SetSetupCmd = new MVVM.RelayCommand((p) => { SetSetup(); });
            HomeCmd = new MVVM.RelayCommand((p) => { iss360.HomeHead(false); });
            GetIdxCmd = new MVVM.RelayCommand((p) => { iss360.HomeHead(true); });
            PingCmd = new MVVM.RelayCommand((p) => { iss360.Ping(); });
            TestCmd = new MVVM.RelayCommand((p) => { iss360.HomeHead(true);});
            TestCmd2 = new MVVM.RelayCommand((p) => { iss360.GetAdcBuf(); });

            // Only the IMU interval is set here; polling is switched on when the IMU test page
            // opens and off again by `SetChildView`.
            iss360.ahrs.imuPoller.interval = 100;
            ImuTestVis = true;
            TestGraph = new System.Collections.ObjectModel.ObservableCollection<Point>();
            // The list must exist before `ChartMax` and `ChartMin` are set below, since their
            // setters hand it to the chart.
            ImageData = new List<RadarChartData>();
            ChartMax = 32768;
            ChartMin = 0;
        }

        /// <summary>
        /// Opens the AHRS test page on the same device and starts IMU polling for it. The page
        /// returns through `SetChildView`, which stops the polling again.
        /// </summary>
        void ShowImuTest()
        {
            UI.AHRS.AhrsTestViewModel vm = new AHRS.AhrsTestViewModel(iss360.ahrs);
            vm.SetView = SetChildView;
            ChildView = vm.View;
            iss360.ahrs.imuPoller.enabled = true;
        }

        Quaternion offset;
        Quaternion tare;
        Quaternion modelOrientation;
        /// <summary>
        /// Stores the inverse of the current displayed rotation so that `tare * q * offset` becomes
        /// the identity at this moment. For unit quaternions conj(q·offset)·q·offset = 1, making
        /// the present pose the reference. With `remove` the tare is conj(offset) alone, so the
        /// model shows q seen through `offset`.
        /// </summary>
        void Tare3dModel(bool remove=false)
        {
            if (remove)
            {
                tare = offset;
            }
            else
                tare = modelOrientation * offset;
            tare.Conjugate();
        }

        /// <summary>
        /// Pushes a fixed attitude through the same properties and transform as a status reply,
        /// giving a display without a device.
        /// </summary>
        void TestValues()
        {
            Heading = 345.1;
            Pitch = 11.2;
            Roll = 6.2;
            HeadingGraphic = 360 - Heading;
            RollGraphic = 360 - Roll;
            modelOrientation.X = -0.6324;
            modelOrientation.Y = 0.4437;
            modelOrientation.Z = 0.4190;
            modelOrientation.W = -0.4769;
            ModelTransform.Children[0] = new RotateTransform3D(new QuaternionRotation3D(tare * modelOrientation * offset));
        }

        /// <summary>
        /// Only ISS360Device instances are accepted, and any other device is ignored. The previous
        /// device is closed first so its event handlers are removed before the new handlers are
        /// attached. Status is polled from the start; the image poller follows Running.
        /// </summary>
        public override void SetDevice(int idx, GarvotorDevice device)
        {
            if (device != null && (device is ISS360Device))
            {
                // `Close` unsubscribes from the previous device and may disconnect it, so a device
                // is never left with two sets of handlers from this view.
                Close();
                iss360 = device as ISS360Device;
                iss360.targetPid = DevicePid.ISS360;
                iss360.NewInfoReceived += NewInfoReceived;
                iss360.ConnectionEvent += ConnectionEvent;
                iss360.statusPoller.interval = 100;
                iss360.statusPoller.enabled = true;
                iss360.imagePoller.interval = 100;
                iss360.imagePoller.enabled = Running;
            }
        }
        /// <summary>
        /// Only slot 0 exists; any other index yields null.
        /// </summary>
        public override GarvotorDevice GetDevice(int idx)
        {
            if (idx == 0)
                return iss360;
            else
                return null;
        }

        public override void Close()
        {
            if (iss360 != null)
            {
                iss360.ConnectionEvent -= ConnectionEvent;
                iss360.NewInfoReceived -= NewInfoReceived;
                // The device is disconnected only if this view is its last user. The count
                // includes this view, hence the test for 1 or fewer.
                if (seaView.ConfigMgr.CountDeviceUses(iss360) <= 1)
                    iss360.Disconnect();
                iss360 = null;
            }
        }

        /// <summary>
        /// On connect, the device is asked for its settings and setup so the editing properties
        /// start from the device's state; nothing happens on disconnect.
        /// </summary>
        void ConnectionEvent(bool connected)
        {
            if (connected)
            {
                iss360.GetSettings();
                iss360.GetSetup();
            }
        }

        void ShowConnectionPage()
        {
            // Each child page gets `SetChildView` so it can replace or close itself.
            ConnectionViewModel vm = new ConnectionViewModel(this, 0, true);
            vm.SetView = SetChildView;
            ChildView = vm.View;
        }

        void ShowSettingsPage()
        {
            ISS360SettingsViewModel vm = new ISS360SettingsViewModel(iss360);
            vm.SetView = SetChildView;
            ChildView = vm.View;
        }

        /// <summary>
        /// Also stops IMU polling whenever a child page calls back, whichever page it is.
        /// </summary>
        void SetChildView(UIElement view)
        {
            ChildView = view;
            iss360.ahrs.imuPoller.enabled = false;
        }

        /// <summary>
        /// Starts from the device's current setup and overwrites the fields this view edits before
        /// sending it.
        /// </summary>
        public void SetSetup()
        {
            ISS360Device.Setup setup = iss360.setup;
            setup.running = Running;
            setup.maxRange = MaxRange;
            setup.minRange = 0;
            // `StepDirection` true means anticlockwise; the setup reply applies the same negation
            // in reverse.
            setup.stepClockwies = !StepDirection;
            setup.stepSize = (float)(StepAngleVal);
            if (HeadMode)
            {
                // Turns centre and size into a start angle in [0, 360). For example, centre 10 and
                // size 60 give −20, which becomes 340; `%=` folds a start of 360 or more back into
                // range.
                setup.sectorStart = SectorCentre - SectorSize * 0.5;
                if (setup.sectorStart < 0)
                    setup.sectorStart += 360;
                setup.sectorStart %= 360;
                setup.sectorSize = SectorSize;

                setup.flybackMode = FlybackMode;
            }
            else
            {
                // Without head mode, the sector start and size are sent as 0 and flyback is
                // switched off.
                setup.sectorStart = 0;
                setup.sectorSize = 0;
                setup.flybackMode = false;
            }
            setup.compressionMin = 0;
            setup.compressionMax = 65535;
            setup.imageDataPoint = Points;
            // Compression mode 1 is used for 8-bit data and 0 for 16-bit, matching `DataType`.
            setup.compressionMode = 1;
            if (Bit16)
                setup.compressionMode = 0;
            iss360.SetSetup(setup);
        }

        /// <summary>
        /// Writes the correlation of the ramp 1..sz against a copy padded with sz leading zeros,
        /// one lag per line. With sz = 3, a = [1,2,3] and b = [0,0,0,1,2,3], giving lags 3, 8 and
        /// 14. The index j+i+1 peaks at 2·sz−1, the last element of b. The second file holds the
        /// absolute values.
        /// </summary>
        void WriteIdealCrossCorrelation(int sz)
        {
            int[] a = new int[sz];
            int[] b = new int[a.Length * 2];
            for (int i = 0; i < a.Length; ++i)
            {
                a[i] = i + 1;
                b[i] = 0;
                b[i + a.Length] = i + 1;
            }
            string outD = "";
            string outI = "";
            for (int i = 0; i < sz; ++i)
            {
                long r = 0;
                for (int j = 0; j < sz; ++j)
                    r += a[j] * b[j + i + 1];

                outD += r.ToString("0") + Environment.NewLine;
                float R = r;
                outI += Math.Sqrt(R * R).ToString("0") + Environment.NewLine;
            }
            File.WriteAllText(@"C:\Users\Sam\Desktop\ideal.txt", outD);
            File.WriteAllText(@"C:\Users\Sam\Desktop\sqrt.txt", outI);

        }

        /// <summary>
        /// Runs once per reply from the device; the `status`, `setup` and `getSonarData` replies
        /// come from the pollers and requests set up in `SetDevice` and `ConnectionEvent`.
        /// </summary>
        void NewInfoReceived(ISS360Device.DataType dataType)
        {
            switch (dataType)
            {
                case ISS360Device.DataType.status:
                    Pitch = iss360.status.pitch;
                    Roll = iss360.status.roll;
                    Heading = iss360.status.heading;
                    HeadingGraphic = 360 - iss360.status.heading;
                    RollGraphic = 360 - Roll;
                    // The device's q0 is the scalar part, so it goes to `W`, and q1 to q3 go to X,
                    // Y and Z.
                    modelOrientation.W = iss360.status.q0;
                    modelOrientation.X = iss360.status.q1;
                    modelOrientation.Y = iss360.status.q2;
                    modelOrientation.Z = iss360.status.q3;
                    // The displayed rotation is `tare * q * offset`; replacing the child keeps the
                    // same group bound to the view.
                    ModelTransform.Children[0] = new RotateTransform3D(new QuaternionRotation3D(tare * modelOrientation * offset));
                    break;

                case ISS360Device.DataType.setup:
                    // Setting `Running` here also switches the image poller to match the device.
                    Running = iss360.setup.running;
                    MaxRange = iss360.setup.maxRange;
                    // Inverts the slider mapping; for example, a step of 0.45 gives log2(4) = 2.
                    StepAngleSld = Math.Log(iss360.setup.stepSize / 0.1125, 2);
                    // The centre is not wrapped, so start 340 and size 60 give 370; `SetSetup`
                    // then gives back 340.
                    SectorCentre = iss360.setup.sectorStart + iss360.setup.sectorSize * 0.5;
                    SectorSize = iss360.setup.sectorSize;
                    FlybackMode = iss360.setup.flybackMode;
                    Min = iss360.setup.compressionMin;
                    Max = iss360.setup.compressionMax;
                    Points = iss360.setup.imageDataPoint;
                    if (iss360.setup.compressionMode == 0)
                        Bit16 = true;
                    else
                        Bit16 = false;
                    // Set last: its setter sends the view's setup, which must already hold the
                    // received fields, or it would overwrite them on the device.
                    StepDirection = !iss360.setup.stepClockwies;
                    break;

                case ISS360Device.DataType.adcWaveForm:
                    // Plots each ADC sample against its index.
                    TestGraph.Clear();
                    int n = iss360.adcData.Count;
                    for (int i = 0; i < n; ++i)
                    {
                        TestGraph.Add(new Point(i, iss360.adcData[i]));
                    }
                    break;

                case ISS360Device.DataType.xcData:
                    {
                        TestGraph.Clear();
                        string outXc = "";
                        n = iss360.xcData.Count;
                        // At most the first 400 correlation values are plotted.
                        if (n > 400)
                            n = 400;
                        double x = 0;
                        for (int i = 0; i < n; ++i)
                        {
                            double r = iss360.xcData[i];
                            outXc += r.ToString("0") + Environment.NewLine;
                            TestGraph.Add(new Point(x++, r));
                        }
                    }
                    break;

                case ISS360Device.DataType.energyData:
                    TestGraph.Clear();
                    for (int i = 0; i < iss360.energyData.Count; ++i)
                    {
                        // Scales each energy value to sqrt(value/100)·√2; a value of 5000 gives
                        // √50·√2 = 10.
                        double e = Math.Sqrt(iss360.energyData[i] / 100) * Math.Sqrt(2);
                        TestGraph.Add(new Point(i, e));
                    }
                    break;

                case ISS360Device.DataType.getSonarData:
                    {
                        // A line of zero length is dropped before it can change the head position
                        // or the chart.
                        if (iss360.imageLine.length == 0)
                            return;
                        // The new line spans one step from its angle, wrapped at 360. An end of
                        // exactly 0 becomes 360, so a line such as 359.55 + 0.45 stays a normal,
                        // non-wrapping span.
                        float startAngle = iss360.imageLine.angle;
                        float endAngle = (float)(iss360.imageLine.angle + iss360.setup.stepSize);
                        endAngle %= 360;
                        if (endAngle == 0)
                            endAngle = 360;
                        if (startAngle >= 360)
                            HeadPosition = 0;
                        HeadPosition = iss360.imageLine.angle;

                        TestGraph.Clear();
                        for (int i = 0; i < iss360.imageLine.length; ++i)
                        {
                            TestGraph.Add(new Point(i, iss360.imageLine.data[i]));
                        }

                        // Removes from older chunks whatever the new line covers. Removing a chunk
                        // resets `i` to −1, so the scan restarts from the first chunk once the
                        // list has shifted.
                        for (int i = 0; i < ImageData.Count; ++i)
                        {
                            RadarChartData chunk = ImageData[i];
                            // A chunk with end below start wraps through 0, such as 350 to 10, so
                            // "inside" means above its start or below its end.
                            if (chunk.endAngle < chunk.startAngle)
                            {
                                if (startAngle > chunk.startAngle || startAngle < chunk.endAngle)
                                    chunk.endAngle = startAngle;
                                // A line in the upper part leaves a chunk that no longer wraps, so
                                // its start is then clipped by a range test.
                                if (chunk.endAngle < chunk.startAngle ? (endAngle > chunk.startAngle || endAngle < chunk.endAngle) : (endAngle > chunk.startAngle && endAngle < chunk.endAngle))
                                    chunk.startAngle = endAngle;
                                if (startAngle <= chunk.startAngle && endAngle >= chunk.endAngle && startAngle > endAngle)
                                {
                                    ImageData.Remove(chunk);
                                    i = -1;
                                }
                            }
                            else
                            {
                                // For a normal chunk from 10 to 20, a line starting at 18 cuts it
                                // to 10–18. A line ending at 12 moves its start to 12. A line
                                // covering 10–20 removes it.
                                if (startAngle > chunk.startAngle && startAngle < chunk.endAngle)
                                    chunk.endAngle = startAngle;
                                if (endAngle > chunk.startAngle && endAngle < chunk.endAngle)
                                    chunk.startAngle = endAngle;
                                if (startAngle <= chunk.startAngle && endAngle >= chunk.endAngle)
                                {
                                    ImageData.Remove(chunk);
                                    i = -1;
                                }
                            }
                        }

                        // The line's samples are copied into a new chunk, and only this chunk is
                        // passed to the chart for an incremental draw.
                        RadarChartData line = new RadarChartData();
                        line.startAngle = startAngle;
                        line.endAngle = endAngle;
                        line.maxRange = iss360.setup.maxRange;
                        line.minRange = 0;
                        line.data = new int[iss360.imageLine.length];
                        for (int i = 0; i < iss360.imageLine.length; ++i)
                        {
                            line.data[i] = iss360.imageLine.data[i];
                        }
                        ImageData.Add(line);
                        ((ISS360View)View).UpdateRadarChart(null, line, HeadPosition);
                    }
                    break;

                // IMU, calibration, settings and descriptor replies cause no change on this page.
                case ISS360Device.DataType.imuData:
                    break;

                case ISS360Device.DataType.imuCal:
                    break;

                case ISS360Device.DataType.settings:
                    break;

                case ISS360Device.DataType.descriptor:
                    break;
            }
        }
    }
}
