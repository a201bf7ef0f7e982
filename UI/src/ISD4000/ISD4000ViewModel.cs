/*
 * Drives the ISD4000 screen. It owns one ISD4000Device and turns each status packet into bound
 * readings, a rolling depth graph, a 3D model orientation, optional NMEA serial sentences and
 * optional log entries. SetDevice attaches a device after running Close, which detaches the
 * previous one. Child pages are shown by setting ChildView, which disables and blurs the main view
 * until ChildView is set back to null. Panel visibility is packed into a six-bit viewOptions mask
 * by EncodeViewOptions and unpacked by SetViewOptions. The model is drawn as tare * orientation *
 * offset, and Tare3dModel recomputes tare.
 */
using GARVOTOR.Devices;
using MVVM;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace UI.ISD4000
{
    public class ISD4000ViewModel : GARVOTORApplication
    {
        /// <summary>
        /// Turning logging on starts a new log in logDir through the device. With a blank logDir
        /// the value falls back to false but the change is still raised, so a bound toggle snaps
        /// back. Turning logging off only stops the AddToLog calls made on each status packet.
        /// </summary>
        public bool Logging
        {
            get { return _logging; }
            set
            {
                if (_logging == value)
                    return;

                _logging = value;

                if (_logging)
                {
                    if(!String.IsNullOrWhiteSpace(logDir))
                        this.Isd4000.NewLog(logDir);
                    else
                    {
                        _logging = false;
                    }
                }

                NotifyPropertyChanged("Logging");
            }
        }
        bool _logging;

        /// <summary>
        /// Mirrors the device's heading offset and is refreshed whenever a settings packet arrives.
        /// Unlike most setters here, it notifies even when the value is unchanged.
        /// </summary>
        public double HeadingOffset
        {
            get { return _headingOffset; }
            set
            {
                _headingOffset = value;
                NotifyPropertyChanged("HeadingOffset");
            }
        }
        double _headingOffset;
        /// <summary>
        /// Each point is (sample index, depth), with depth in feet or metres according to UseFeet
        /// when the point was added. The status handler keeps at most depthGraphWindowSize points.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<System.Windows.Point> DepthGraph
        {
            get { return _depthGraph; }
            set
            {
                if (_depthGraph == value)
                    return;
                _depthGraph = value;
                NotifyPropertyChanged("DepthGraph");
            }
        }
        ObservableCollection<System.Windows.Point> _depthGraph;
        /// <summary>
        /// Overlay page shown above the main view. A non-null value disables the parent and sets
        /// the blur to 10, and null re-enables the parent with no blur. Pages receive SetChildView,
        /// so they can replace or close themselves.
        /// </summary>
        public UIElement ChildView
        {
            get
            {
                return _childView;
            }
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
        UIElement _childView;

        public bool EnableParent
        {
            get
            {
                return _enableParent;
            }
            set
            {
                _enableParent = value;
                NotifyPropertyChanged("EnableParent");
            }
        }
        bool _enableParent;

        public double Blur
        {
            get
            {
                return _blur;
            }
            set
            {
                _blur = value;
                NotifyPropertyChanged("Blur");
            }
        }
        double _blur;

        /// <summary>
        /// Holds one RotateTransform3D, created in the constructor. The status handler and
        /// TestValues replace Children[0], so that slot must exist.
        /// </summary>
        public Transform3DGroup ModelTransform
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
        Transform3DGroup _modelTransform;

        public Brush LedColour
        {
            get { return _ledColour; }
            set
            {
                if (_ledColour == value)
                    return;
                _ledColour = value;
                NotifyPropertyChanged("LedColour");
            }
        }
        Brush _ledColour;

        /// <summary>
        /// The roll and heading graphics store 360 minus the reading, so the dial turns the
        /// opposite way to the reading; for example, heading 90 gives 270.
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
        double _rollGraphic;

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
        double _headingGraphic;

        /// <summary>
        /// The six panel flags from here on map to bits of viewOptions: temperature 0x01, heading
        /// 0x02, pitch 0x04, roll 0x08, model 0x10, graph 0x20.
        /// </summary>
        public bool TemperatureVisible
        {
            get { return _temperatureVisible; }
            set
            {
                if (_temperatureVisible == value)
                    return;
                _temperatureVisible = value;
                this.NotifyPropertyChanged("TemperatureVisible");
            }
        }
        bool _temperatureVisible;

        public bool HeadingVisible
        {
            get { return _headingVisible; }
            set
            {
                if (_headingVisible == value)
                    return;
                _headingVisible = value;
                this.NotifyPropertyChanged("HeadingVisible");
            }
        }
        bool _headingVisible;

        public bool PitchVisible
        {
            get { return _pitchVisible; }
            set
            {
                if (_pitchVisible == value)
                    return;
                _pitchVisible = value;
                this.NotifyPropertyChanged("PitchVisible");
            }
        }
        bool _pitchVisible;

        public bool RollVisible
        {
            get { return _rollVisible; }
            set
            {
                if (_rollVisible == value)
                    return;
                _rollVisible = value;
                this.NotifyPropertyChanged("RollVisible");
            }
        }
        bool _rollVisible;

        public bool ModelVisible
        {
            get { return _modelVisible; }
            set
            {
                if (_modelVisible == value)
                    return;
                _modelVisible = value;
                this.NotifyPropertyChanged("ModelVisible");
            }
        }
        bool _modelVisible;

        public bool GraphVisible
        {
            get { return _graphVisible; }
            set
            {
                if (_graphVisible == value)
                    return;
                _graphVisible = value;
                this.NotifyPropertyChanged("GraphVisible");
            }
        }
        bool _graphVisible;

        /// <summary>
        /// Copied from the device's HasImuSensor on every status packet. The constructor sets it to
        /// true before any data arrives.
        /// </summary>
        public bool HasAHRS
        {
            get { return _hasAHRS; }
            set
            {
                if (_hasAHRS == value)
                    return;
                _hasAHRS = value;
                this.NotifyPropertyChanged("HasAHRS");
            }
        }
        bool _hasAHRS;

        /// <summary>
        /// Set once in the constructor from the config manager's AllowImuScreen.
        /// </summary>
        public bool ImuTestVis
        {
            get { return _imuTestVis; }
            set
            {
                _imuTestVis = value;
                this.NotifyPropertyChanged("ImuTestVis");
            }
        }
        bool _imuTestVis;

        public double Pressure
        {
            get { return _pressure; }
            set
            {
                if (_pressure == value)
                    return;
                _pressure = value;
                NotifyPropertyChanged("Pressure");
            }
        }
        double _pressure;

        /// <summary>
        /// Depth text with three decimals and a unit suffix. It is built both by the UseFeet setter
        /// and by each status packet.
        /// </summary>
        public string DepthStr
        {
            get { return _depthStr; }
            set
            {
                if (_depthStr == value)
                    return;
                _depthStr = value;
                NotifyPropertyChanged("DepthStr");
            }
        }
        string _depthStr;

        public double Depth
        {
            get { return _depth; }
            set
            {
                if (_depth == value)
                    return;
                _depth = value;
                NotifyPropertyChanged("Depth");
            }
        }
        double _depth;

        public double Temperature
        {
            get { return _temperature; }
            set
            {
                if (_temperature == value)
                    return;
                _temperature = value;
                NotifyPropertyChanged("Temperature");
            }
        }
        double _temperature;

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
        double _roll;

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
        double _pitch;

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
        double _heading;

        /// <summary>
        /// The setter rebuilds DepthStr at once from the device's last status, so it reads Isd4000
        /// and needs a device to be set. Feet use 3.28084 per metre, so 10 m shows as "32.808 ft".
        /// Points already on the graph keep their old unit; only new points use the new one.
        /// </summary>
        public bool UseFeet
        {
            get { return _useFeet; }
            set
            {
                _useFeet = value;

                if (UseFeet)
                    DepthStr = String.Format("{0:0.000} ft", Isd4000.status.depth * 3.28084);
                else
                    DepthStr = String.Format("{0:0.000} m", Isd4000.status.depth);

                NotifyPropertyChanged("UseFeet");
            }
        }
        private bool _useFeet;

        /// <summary>
        /// Commands
        /// </summary>
        public System.Windows.Input.ICommand ShowConnectionCmd { get; set; }
        public System.Windows.Input.ICommand ClrChartCmd { get; set; }
        public System.Windows.Input.ICommand ShowSettingsCmd { get; set; }
        public System.Windows.Input.ICommand ViewOptionsCmd { get; set; }
        public System.Windows.Input.ICommand CloseCmd { get; set; }
        public System.Windows.Input.ICommand TareCmd { get; set; }
        public System.Windows.Input.ICommand UnTareCmd { get; set; }
        public System.Windows.Input.ICommand ImuTestCmd { get; set; }
        public System.Windows.Input.ICommand SerialOutCmd { get; set; }

        /// <summary>
        /// Set by SetDevice and set to null by Close.
        /// </summary>
        public ISD4000Device Isd4000 { get; private set; }

        /// <summary>
        /// offset and tare bracket the device orientation in the drawn model. offset starts as a
        /// rotation about X and becomes identity on connect when the firmware is below 264.
        /// </summary>
        private Quaternion offset;
        private Quaternion tare;
        private Quaternion modelOrientation;
        private int depthGraphWindowSize;
        /// <summary>
        /// X value for the next depth graph point. It only grows, and only ClearChart resets it to
        /// zero.
        /// </summary>
        private int depthSample;
        /// <summary>
        /// Created once in the constructor and reused on every visit to the serial page, so its
        /// enable flags carry over between visits.
        /// </summary>
        private StrOut.StrOutViewModel serialOut;

        /// <summary>
        /// The order of steps matters. SetDevice must run before Tare3dModel, which reads
        /// Isd4000.firmwareVersion. DepthGraph must exist before ClearChart clears it, and
        /// ModelTransform must exist before Children[0] is replaced.
        /// </summary>
        public ISD4000ViewModel()
        {
            this.View = new ISD4000View(this);
            SetDevice(0, new ISD4000Device(0xFFFFFFFF));
            ChildView = null;
            Pressure = 0.0;
            Depth = 0.0;
            DepthStr = String.Format("{0:0.000} m", 0);
            Temperature = 0.0;

            depthGraphWindowSize = 600;
            logDir = "";

            DepthGraph = new ObservableCollection<Point>();

            modelOrientation = new Quaternion(0, 0, 0, 1);
            // This is a unit quaternion for a 90-degree rotation about X, because sqrt(0.5) equals
            // both sin 45° and cos 45°.
            offset = new Quaternion(Math.Sqrt(0.5), 0, 0, Math.Sqrt(0.5));
            // Starts untared, so tare comes from the firmware version and offset.
            Tare3dModel(true);

            ModelTransform = new Transform3DGroup();
            ModelTransform.Children.Add(new RotateTransform3D(new QuaternionRotation3D(modelOrientation)));

            // build commands
            this.ClrChartCmd = new RelayCommand((p) => { this.ClearChart(); });
            this.ShowSettingsCmd = new RelayCommand((p) => { this.ShowSettingsPage(); });
            this.ShowConnectionCmd = new RelayCommand((p) => { this.ShowConnectionPage(); });
            this.ViewOptionsCmd = new RelayCommand((p) => { this.ShowViewOptionsPage(); });
            this.CloseCmd = new RelayCommand((p) => { this.ChildView = null; this.EncodeViewOptions(); });
            this.TareCmd = new RelayCommand((p) => { this.Tare3dModel(); });
            this.UnTareCmd = new RelayCommand((p) => { this.Tare3dModel(true); });
            this.ImuTestCmd = new RelayCommand((p) => { this.ShowImuTest(); });
            this.SerialOutCmd = new RelayCommand((p) => { this.ShowSerialOut(); });

            // Do all the other stuff
            ClearChart();
            HasAHRS = true;
            ImuTestVis = seaView.ConfigMgr.AllowImuScreen;
            // The two templates describe the depth, pressure and temperature sentence and the
            // heading, pitch and roll sentence that the status handler sends.
            serialOut = new StrOut.StrOutViewModel("$ISDPT,d.ddd,M,p.pppp,B,t.tt,C*xx<CR><LF>", "$ISHPR,h.h,p.p,r.r*xx<CR><LF>");
        }

        /// <summary>
        /// Each visit builds a new IMU test page on the device's AHRS object.
        /// </summary>
        private void ShowImuTest()
        {
            AHRS.AhrsTestViewModel vm = new AHRS.AhrsTestViewModel(Isd4000.ahrs);
            vm.SetView = SetChildView;
            ChildView = vm.View;
        }

        private void ShowSerialOut()
        {
            serialOut.SetView = SetChildView;
            ChildView = serialOut.View;
        }

        /// <summary>
        /// Loads fixed readings, a fixed orientation and 600 graph points for display without a
        /// device. Point i has depth 32.759 + 0.007·i + sin(24e-6·i²); for example, i = 0 gives
        /// 32.759.
        /// </summary>
        private void TestValues()
        {
            // use test values
            Temperature = 9.432;
            Depth = 37.7432;
            Pressure = 4.80713;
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

            for (int i = 0; i < 600; i++)
            {
                double x = 32.759 + i * 7e-3 + Math.Sin(i * i * 24e-6);
                DepthGraph.Add(new Point(i, x));
            }
        }

        /// <summary>
        /// Sets/Clears tare
        /// </summary>
        /// <param name="remove">Set true to remove tare</param>
        private void Tare3dModel(bool remove = false)
        {
            // Removing the tare uses offset, or the fixed quaternion (0.5, 0.5, 0.5, 0.5) when the
            // firmware is nonzero and below 264. Setting the tare takes modelOrientation * offset.
            // After the conjugate, tare * modelOrientation * offset is then identity for unit
            // quaternions, so the model shows level and later motion is relative to that pose.
            if (remove)
            {
                if (Isd4000.firmwareVersion != 0 && Isd4000.firmwareVersion < 264)
                    tare = new Quaternion(0.5, 0.5, 0.5, 0.5);
                else
                    tare = offset;
            }
            else
            {
                tare = modelOrientation * offset;
            }

            // Conjugate changes tare in place. For unit quaternions the conjugate is the inverse
            // rotation, which both branches rely on.
            tare.Conjugate();
        }

        /// <summary>
        /// Null and non-ISD4000 devices are ignored, and the current device stays in place.
        /// Otherwise Close releases the old device before the handlers are attached to the new one,
        /// so handlers are not left on the old device. Polling starts with interval 100, and the
        /// config manager's GPS is attached.
        /// </summary>
        public override void SetDevice(int idx, GarvotorDevice device)
        {
            if (device != null && device is ISD4000Device)
            {
                Close();
                Isd4000 = device as ISD4000Device;
                Isd4000.targetPid = DevicePid.ISD4000;
                Isd4000.NewInfoReceived += Isd4000_NewInfoReceived;
                Isd4000.ConnectionEvent += Isd4000_ConnectionEvent;
                Isd4000.statusPoller.interval = 100;
                Isd4000.statusPoller.enabled = true;
                Isd4000.gps = seaView.ConfigMgr.gps;
            }
        }

        /// <summary>
        /// Only slot 0 exists; any other index returns null.
        /// </summary>
        public override GarvotorDevice GetDevice(int idx)
        {
            if (idx == 0)
                return Isd4000;
            return null;
        }

        /// <summary>
        /// Unsubscribes first. It then disconnects only when the config manager counts at most one
        /// use of this device, so a device shared with other screens stays connected.
        /// </summary>
        public override void Close()
        {
            if (Isd4000 != null)
            {
                Isd4000.ConnectionEvent -= Isd4000_ConnectionEvent;
                Isd4000.NewInfoReceived -= Isd4000_NewInfoReceived;

                if (seaView.ConfigMgr.CountDeviceUses(Isd4000) <= 1)
                    Isd4000.Disconnect();

                Isd4000 = null;
            }
        }

        /// <summary>
        /// On connect, settings are requested. For firmware below 264, offset becomes identity and
        /// the tare is removed again, so tare is rebuilt from the new offset.
        /// </summary>
        private void Isd4000_ConnectionEvent(bool connected)
        {
            if (connected)
            {
                Isd4000.GetSettings();
                if (Isd4000.firmwareVersion < 264)
                {
                    offset = new Quaternion(0, 0, 0, 1);
                    Tare3dModel(true);
                }
            }
        }

        /// <summary>
        /// The connection and settings pages are created fresh on each command and receive
        /// SetChildView, so they can swap or clear the overlay.
        /// </summary>
        private void ShowConnectionPage()
        {
            ConnectionViewModel cvm = new ConnectionViewModel(this, 0, false);
            cvm.SetView = SetChildView;
            ChildView = cvm.View; 
        }

        private void ShowSettingsPage()
        {
            ISD4000SettingsViewModel svm = new ISD4000SettingsViewModel(Isd4000);
            svm.SetView = SetChildView;
            ChildView = svm.View;
        }

        /// <summary>
        /// This page gets the view model directly. It is closed through CloseCmd, which also
        /// re-encodes viewOptions from the flags.
        /// </summary>
        private void ShowViewOptionsPage()
        {
            ChildView = new ViewOptionsView(this);
        }

        private void SetChildView(UIElement view)
        {
            ChildView = view;
        }

        /// <summary>
        /// Also resets the sample counter, so the next point starts at x = 0.
        /// </summary>
        private void ClearChart()
        {
            DepthGraph.Clear();
            depthSample = 0;
        }

        /// <summary>
        /// Status packets refresh the readings, the model, serial output, the graph and the log.
        /// Settings packets refresh HeadingOffset, and other data types are ignored.
        /// </summary>
        private void Isd4000_NewInfoReceived(ISD4000Device.DataType dataType)
        {
            switch (dataType)
            {
                case ISD4000Device.DataType.status:
                    Pressure = Isd4000.status.pressure;

                    Depth = Isd4000.status.depth;
                    if (UseFeet)
                        DepthStr = String.Format("{0:0.000} ft", Isd4000.status.depth * 3.28084);
                    else
                        DepthStr = String.Format("{0:0.000} m", Isd4000.status.depth);

                    Temperature = Isd4000.status.temperature;
                    Pitch = Isd4000.status.pitch;
                    Roll = Isd4000.status.roll;
                    Heading = Isd4000.status.heading;
                    HeadingGraphic = 360f - Isd4000.status.heading;
                    RollGraphic = 360 - Roll;

                    // The device's q0 is the scalar part, so it goes to W, and q1 to q3 go to X, Y
                    // and Z.
                    modelOrientation.W = Isd4000.status.q0;
                    modelOrientation.X = Isd4000.status.q1;
                    modelOrientation.Y = Isd4000.status.q2;
                    modelOrientation.Z = Isd4000.status.q3;

                    ModelTransform.Children[0] = new RotateTransform3D(new QuaternionRotation3D(tare * modelOrientation * offset));

                    // Sentence 1 always carries depth in metres, even when UseFeet is on, with
                    // pressure to four decimals and temperature to two.
                    if (serialOut.EnableStr1)
                    {
                        serialOut.SendData(serialOut.CreateNmeaData(String.Format("ISDPT,{0:0.000},M,{1:0.0000},B,{2:0.00},C",
                            Depth, Pressure, Temperature)));
                    }

                    // Add to graph
                    if (UseFeet)
                        DepthGraph.Add(new Point(depthSample++, Depth * 3.28084));
                    else
                        DepthGraph.Add(new Point(depthSample++, Depth));

                    // Keeps at most depthGraphWindowSize (600) points; the oldest is dropped while
                    // x keeps increasing from depthSample.
                    if (DepthGraph.Count > depthGraphWindowSize)
                        DepthGraph.RemoveAt(0);

                    if (Logging)
                        Isd4000.AddToLog();

                    // Without an IMU sensor, the heading, pitch, roll and model panels are forced
                    // off and sentence 2 is not sent. With a sensor, their visibility stays as the
                    // user set it.
                    HasAHRS = Isd4000.HasImuSensor;
                    if (!Isd4000.HasImuSensor)
                    {
                        HeadingVisible = false;
                        PitchVisible = false;
                        RollVisible = false;
                        ModelVisible = false;
                    }
                    else
                    {
                        if (serialOut.EnableStr2)
                        {
                            serialOut.SendData(serialOut.CreateNmeaData(String.Format("ISHPR,{0:0.0},{1:0.0},{2:0.0}", Heading, Pitch, Roll)));
                        }
                    }
                    break;
                case ISD4000Device.DataType.settings:
                    HeadingOffset = Isd4000.settings.headingOffset;
                    break;
            }
        }

        /// <summary>
        /// Packs the six visibility flags into viewOptions; for example, heading and model visible
        /// gives 0x02 | 0x10 = 0x12.
        /// </summary>
        private void EncodeViewOptions()
        {
            viewOptions = 0;
            if (TemperatureVisible)
                viewOptions |= 0x01;
            if(HeadingVisible)
                viewOptions |= 0x02;
            if(PitchVisible)
                viewOptions |= 0x04;
            if(RollVisible)
                viewOptions |= 0x08;
            if(ModelVisible)
                viewOptions |= 0x10;
            if(GraphVisible)
                viewOptions |= 0x20;
        }

        /// <summary>
        /// Keeps only the low six bits, so higher bits are dropped. For example, 0x25 turns on
        /// temperature, pitch and graph and turns the other panels off.
        /// </summary>
        public override void SetViewOptions(int options)
        {
            viewOptions = options & 0x3F;
            TemperatureVisible = (viewOptions & 0x01) == 0x01;
            HeadingVisible = (viewOptions & 0x02) == 0x02;
            PitchVisible = (viewOptions & 0x04) == 0x04;
            RollVisible = (viewOptions & 0x08) == 0x08;
            ModelVisible = (viewOptions & 0x10) == 0x10;
            GraphVisible = (viewOptions & 0x20) == 0x20;
        }
    }
}
