/*
 * Runs a WPF survey screen for one ISA500 device. Status messages arrive through NewInfoReceived,
 * which copies echo, temperature and attitude values into bound properties and redraws a 3D model
 * as tare * orientation * offset. While logging with a GPS fix, it also appends (longitude,
 * latitude, distance) points to TerrainPoints. Turning DisplayMode on converts those points into a
 * metric SurfaceData grid, and points can also be read back from a CSV log. SetDevice and Close
 * attach and detach the device and GPS handlers as a pair, and child pages replace ChildView while
 * the main view is disabled and blurred.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using GARVOTOR.Devices;
using MVVM;
using HelixToolkit.Wpf;
using GARVOTOR.core;

namespace UI.ISA500HydroSurvey
{
    /// <summary>
    /// Gives the host one device, at index 0, through SetDevice, GetDevice and Close; everything
    /// else goes through bound properties and commands.
    /// </summary>
    public class ISA500HydroSurveyViewModel : GARVOTORApplication
    {
        #region Public Properties

        /// <summary>
        /// Whether new valid echoes that have a GPS fix are written to the log and added to
        /// TerrainPoints.
        /// </summary>
        private bool _logging;
        public bool Logging
        {
            get { return _logging; }
            set
            {
                if (_logging == value) return;
                _logging = value;

                if (_logging) // clear any existing log data
                {
                    // Logging can only start when logDir holds a path; otherwise the value falls
                    // back to false. The notification below still fires, so a bound toggle is
                    // reset. A new log is opened only if the device has none yet, so toggling
                    // logging off and on does not start a new log here.
                    if (!string.IsNullOrWhiteSpace(logDir))
                    {
                        if (Isa500.logInitialised == false)
                            Isa500.NewLog(logDir);
                    }
                    else
                    {
                        _logging = false;
                    }
                }
                NotifyPropertyChanged("Logging");
            }
        }

        private bool _displayMode;
        public bool DisplayMode
        {
            get { return _displayMode; }
            set
            {
                if (_displayMode == value) return;
                _displayMode = value;

                // Only a change to true rebuilds SurfaceData. A change to false just clears the
                // flag, so ClearChart and LoadLogFile set it to false to make the next switch to
                // true rebuild from the current points.
                if (DisplayMode == true)
                    Update3D();

                NotifyPropertyChanged("DisplayMode");
            }
        }

        /// <summary>
        /// Mirrors the heading offset in the device settings and is refreshed whenever a settings
        /// message arrives.
        /// </summary>
        private double _headingOffset = 0;
        public double HeadingOffset
        {
            get { return _headingOffset; }
            set
            {
                _headingOffset = value;
                NotifyPropertyChanged("HeadingOffset");
            }
        }

        private UIElement _childView;
        public UIElement ChildView
        {
            get { return _childView; }
            set
            {
                // A child page disables the main controls and sets Blur to 10. Setting null,
                // through CloseCmd or a child passing null to SetChildView, restores both.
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

        /// <summary>
        /// Holds one RotateTransform3D at index 0, which NewInfoReceived and TestValues replace on
        /// every update.
        /// </summary>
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

        /// <summary>
        /// Green after a valid new echo and red after an invalid one; unchanged by status messages
        /// that carry no new echo.
        /// </summary>
        private Brush _ledColour;
        public Brush LedColour
        {
            get { return _ledColour; }
            set
            {
                if (_ledColour == value) return;
                _ledColour = value;
                NotifyPropertyChanged("LedColour");
            }
        }

        /// <summary>
        /// Drawing angle equal to 360 minus the roll, so the graphic turns the opposite way, e.g.
        /// 6.2 becomes 353.8.
        /// </summary>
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

        /// <summary>
        /// Drawing angle equal to 360 minus the heading, e.g. 345.1 becomes 14.9.
        /// </summary>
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

        private bool _headingVisible;
        public bool HeadingVisible
        {
            get { return _headingVisible; }
            set
            {
                if (_headingVisible == value) return;
                _headingVisible = value;
                NotifyPropertyChanged("HeadingVisible");
            }
        }

        private bool _pitchVisible;
        public bool PitchVisible
        {
            get { return _pitchVisible; }
            set
            {
                if (_pitchVisible == value) return;
                _pitchVisible = value;
                NotifyPropertyChanged("PitchVisible");
            }
        }

        private bool _rollVisible;
        public bool RollVisible
        {
            get { return _rollVisible; }
            set
            {
                if (_rollVisible == value) return;
                _rollVisible = value;
                NotifyPropertyChanged("RollVisible");
            }
        }

        private bool _modelVisible;
        public bool ModelVisible
        {
            get { return _modelVisible; }
            set
            {
                if (_modelVisible == value) return;
                _modelVisible = value;
                NotifyPropertyChanged("ModelVisible");
            }
        }

        /// <summary>
        /// Copied from HasImuSensor on every status message.
        /// </summary>
        private bool _hasAHRS;
        public bool HasAHRS
        {
            get { return _hasAHRS; }
            set
            {
                if (_hasAHRS == value) return;
                _hasAHRS = value;
                NotifyPropertyChanged("HasAHRS");
            }
        }


        private string _gpsStatus;
        public string GpsStatus
        {
            get { return _gpsStatus; }
            set
            {
                _gpsStatus = value;
                NotifyPropertyChanged("GpsStatus");
            }
        }

        private string _latitude;
        public string Latitude
        {
            get { return _latitude; }
            set
            {
                if (_latitude == value) return;
                _latitude = value;
                NotifyPropertyChanged("Latitude");
            }
        }

        private string _longitude;
        public string Longitude
        {
            get { return _longitude; }
            set
            {
                if (_longitude == value) return;
                _longitude = value;
                NotifyPropertyChanged("Longitude");
            }
        }

        private bool _newEchoData;
        public bool NewEchoData
        {
            get { return _newEchoData; }
            set
            {
                if (_newEchoData == value) return;
                _newEchoData = value;
                NotifyPropertyChanged("NewEchoData");
            }
        }

        private int _echoCount;
        public int EchoCount
        {
            get { return _echoCount; }
            set
            {
                if (_echoCount == value) return;
                _echoCount = value;
                NotifyPropertyChanged("EchoCount");
            }
        }

        /// <summary>
        /// Half of the device's echoTotalDistance, with three decimals and a metre suffix; e.g.
        /// 65.0 gives "32.500 m".
        /// </summary>
        private string _echoDistance;
        public string EchoDistance
        {
            get { return _echoDistance; }
            set
            {
                if (_echoDistance == value) return;
                _echoDistance = value;
                NotifyPropertyChanged("EchoDistance");
            }
        }

        /// <summary>
        /// Product of the device's correlation and energy values, e.g. 0.8 and 0.5 give 0.4.
        /// </summary>
        private double _echoCorrelation;
        public double EchoCorrelation
        {
            get { return _echoCorrelation; }
            set
            {
                if (_echoCorrelation == value) return;
                _echoCorrelation = value;
                NotifyPropertyChanged("EchoCorrelation");
            }
        }

        private double _echoEnergy;
        public double EchoEnergy
        {
            get { return _echoEnergy; }
            set
            {
                if (_echoEnergy == value) return;
                _echoEnergy = value;
                NotifyPropertyChanged("EchoEnergy");
            }
        }

        private double _temperature;
        public double Temperature
        {
            get { return _temperature; }
            set
            {
                if (_temperature == value) return;
                _temperature = value;
                NotifyPropertyChanged("Temperature");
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

        /// <summary>
        /// Raw survey points as (longitude, latitude, half echo distance), kept in degrees. They
        /// are filled live while logging or loaded from a CSV file.
        /// </summary>
        private ObservableCollection<Point3D> _terrainPoints;
        public ObservableCollection<Point3D> TerrainPoints
        {
            get { return _terrainPoints; }
            set
            {
                if (_terrainPoints == value) return;
                _terrainPoints = value;
                NotifyPropertyChanged("TerrainPoints");
            }
        }

        /// <summary>
        /// Metric form of TerrainPoints built by Update3D. A new array is assigned each time, so
        /// the change is always announced.
        /// </summary>
        private Point3D[] _surfaceData;
        public Point3D[] SurfaceData
        {
            get { return _surfaceData; }
            set
            {
                if (_surfaceData == value) return;
                _surfaceData = value;
                NotifyPropertyChanged("SurfaceData");
            }
        }

        private Brush _surfaceBrush;
        public Brush SurfaceBrush
        {
            get { return _surfaceBrush; }
            set
            {
                if (_surfaceBrush == value) return;
                _surfaceBrush = value;
                NotifyPropertyChanged("SurfaceBrush");
            }
        }

        /// <summary>
        /// Last fixed GPS position as (longitude, latitude); it is not reset when the fix is lost.
        /// </summary>
        private Point _position;
        public Point Position
        {
            get { return _position; }
            set
            {
                if (_position == value) return;
                _position = value;
                NotifyPropertyChanged("Position");
            }
        }

        // Commands
        public ICommand ShowConnectionCmd { get; set; }
        public ICommand PingCmd { get; set; }
        public ICommand ClrChartCmd { get; set; }
        public ICommand ShowSettingsCmd { get; set; }
        public ICommand CloseCmd { get; set; }
        public ICommand OpenCmd { get; set; }
        public ICommand HelpCmd { get; set; }
        public ICommand TareCmd { get; set; }
        public ICommand UnTareCmd { get; set; }


        #endregion

        /// <summary>
        /// Replaced by SetDevice and set to null by Close. Most methods here read it directly, so
        /// the constructor assigns one through SetDevice before anything else uses it.
        /// </summary>
        public ISA500Device Isa500 { get; set; }

        /// <summary>
        /// View model of the open connection or settings page; cleared by SetChildView.
        /// </summary>
        BaseViewModel vm; // currently selected view model

        #region 3D Model

        /// <summary>
        /// Fixed rotation applied after the device orientation. It starts as a 90° turn about X (w
        /// and x both √0.5) and becomes identity on connection to firmware below 384.
        /// </summary>
        Quaternion offset;
        /// <summary>
        /// Inverse rotation applied before the device orientation, so the pose captured at tare
        /// time displays as no rotation.
        /// </summary>
        Quaternion tare;
        /// <summary>
        /// Latest device orientation, with W, X, Y and Z taken from q0, q1, q2 and q3.
        /// </summary>
        Quaternion modelOrientation;

        #endregion

        /// <summary>
        /// Created on the first help request and reused afterwards.
        /// </summary>
        HydroSurveyHelp helpWindow;

        public ISA500HydroSurveyViewModel() : base()
        {
            // The view receives this object before any property is set.
            View = new ISA500HydroSurveyView(this);

            // Must run before Tare3dModel and ClearChart, which both read Isa500. Close does
            // nothing here because no device is attached yet.
            SetDevice(0, new ISA500Device(uint.MaxValue)); // dummy Isa-500 until real one gets assigned
            helpWindow = null;

            ChildView = null;
            EchoDistance = "0.000 m";
            EchoCorrelation = 0.707;
            EchoEnergy = 1;
            // Set before ClearChart, which passes it to NewLog.
            logDir = "";

            modelOrientation = new Quaternion(0.0, 0.0, 0.0, 1.0);
            offset = new Quaternion(Math.Sqrt(0.5), 0.0, 0.0, Math.Sqrt(0.5));

            // Needs offset and modelOrientation from above. It starts untared, so tare is the
            // inverse of the fixed rotation only.
            Tare3dModel(true);

            // Children[0] must exist before any status arrives, because updates replace that child
            // instead of adding one.
            ModelTransform = new Transform3DGroup();
            ModelTransform.Children.Add(new RotateTransform3D(new QuaternionRotation3D(modelOrientation)));

            // Created before ClearChart, which clears it.
            TerrainPoints = new ObservableCollection<Point3D>();
            Position = new Point(0, 0); // zero means no position data available

            // Commands
            ShowConnectionCmd = new RelayCommand(p => ShowConnectionPage());
            PingCmd = new RelayCommand(p => Isa500.Ping());
            ClrChartCmd = new RelayCommand(p => ClearChart());
            ShowSettingsCmd = new RelayCommand(p => ShowSettingsPage());
            CloseCmd = new RelayCommand(p => ChildView = null);
            OpenCmd = new RelayCommand(p => LoadLogFile());
            HelpCmd = new RelayCommand(p => ShowHelp());
            TareCmd = new RelayCommand(p => Tare3dModel());
            UnTareCmd = new RelayCommand(p => Tare3dModel(true));

            // Relies on Isa500, logDir and TerrainPoints being set above.
            ClearChart(); // also initialises a new data log

            // AHRS is active on a freshly connected Isa-500
            HasAHRS = true;

            // GPS status default values
            GpsStatus = "waiting for data";

            // generate a lighting gradient map to colour the terrain model with
            SurfaceBrush = BrushHelper.CreateRainbowBrush(true);
        }

        /// <summary>
        /// With remove false, tare becomes the inverse of orientation * offset, so tare *
        /// orientation * offset is identity at that moment. With remove true, tare only cancels the
        /// fixed rotation. Firmware below 384, other than 0, uses (0.5, 0.5, 0.5, 0.5) instead of
        /// offset, a 120° turn about the (1,1,1) axis. Conjugate equals the inverse for unit
        /// quaternions.
        /// </summary>
        private void Tare3dModel(bool remove = false)
        {
            if (remove)
            {
                if (Isa500.firmwareVersion < 384 && Isa500.firmwareVersion != 0)
                    tare = new Quaternion(0.5, 0.5, 0.5, 0.5);
                else
                    tare = offset;
            }
            else
                tare = modelOrientation * offset;

            // we need the opposite rotation to un-do the effect
            tare.Conjugate();
        }

        /// <summary>
        /// Handles updates from the shared GPS object. A valid fix updates the text fields and
        /// Position with five decimals; a lost fix blanks only the text.
        /// </summary>
        private void Gps_NewGPSData()
        {
            if (Isa500.gps.fixQuality != GPS.FixQuality.invalid)
            {
                Longitude = Isa500.gps.Longitude.ToString("0.00000");
                Latitude = Isa500.gps.Latitude.ToString("0.00000");
                Position = new Point(Isa500.gps.Longitude, Isa500.gps.Latitude);
                GpsStatus = "fix ok";
            }
            else
            {
                Longitude = "";
                Latitude = "";
                GpsStatus = "wating for fix";
            }
        }

        /// <summary>
        /// Fills the display with fixed sample readings and a synthetic surface. It uses the same
        /// transform composition and ZoomExtents call as live data.
        /// </summary>
        private void TestValues()
        {
            Temperature = 7.84;
            EchoDistance = "32.493 m";
            EchoCorrelation = 0.5;
            EchoEnergy = 0.6;
            Heading = 345.1;
            Pitch = 11.2;
            Roll = 6.2;

            HeadingGraphic = 360 - Heading;
            RollGraphic = 360 - Roll;

            modelOrientation.X = -0.6324;
            modelOrientation.Y = 0.4437;
            modelOrientation.Z = 0.419;
            modelOrientation.W = -0.4769;

            ModelTransform.Children[0] = new RotateTransform3D(new QuaternionRotation3D(tare * modelOrientation * offset));

            // A grid of 30 columns by 15 rows gives 450 points, filled row by row and spaced
            // 0.000009 degrees, about 1 m after Update3D. Height is 5 - sin - cos, so it stays
            // between 3 and 7; the first point is 4.
            double m = 15;
            double n = 30;
            Point3D[] tdata = new Point3D[(int)(n * m)];

            int i = 0;
            for (double y = 0; y < m; y++)
            {
                for (double x = 0; x < n; x++)
                {
                    tdata[i++] = new Point3D(x * 0.000009, y * 0.000009, 5 - Math.Sin(x / n * Math.PI * 2) - Math.Cos(y / m * Math.PI * 2));
                }
            }
            TerrainPoints = new ObservableCollection<Point3D>(tdata);
            ((ISA500HydroSurveyView)View).ZoomExtents();
        }

        /// <summary>
        /// Lets the user pick a CSV log, shows its points and hands the same file name to the
        /// device with SetLogFile.
        /// </summary>
        private void LoadLogFile()
        {
            // Configure open file dialog box
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.DefaultExt = ".csv"; // Default file extension
            dialog.Filter = "csv File (*.csv)|*.csv"; // Filter files by extension

            // Show open file dialog box and process results
            bool? result = dialog.ShowDialog();
            if (result == true)
            {
                // Cleared first so a later switch to true rebuilds the surface from the loaded
                // points.
                DisplayMode = false;
                TerrainPoints = new ObservableCollection<Point3D>(LoadLogFile(dialog.FileName));
                ((ISA500HydroSurveyView)View).ZoomExtents();
                // Switched off so live echoes are not appended to the loaded points.
                Logging = false;

                Isa500.SetLogFile(dialog.FileName);
            }
        }

        /// <summary>
        /// Called by the ConnectionViewModel base class to set the device for this application
        /// </summary>
        /// <param name="idx">The index of the Isa-500 device</param>
        /// <param name="device">The actual device object</param>
        public override void SetDevice(int idx, GarvotorDevice device)
        {
            // Null devices and devices that are not ISA500 are ignored, and the current device
            // stays attached.
            if (device != null)
            {
                if (device is ISA500Device)
                {
                    // Detaches the handlers of the previous device first, so no event is handled
                    // twice.
                    Close();

                    Isa500 = (ISA500Device)device;
                    Isa500.targetPid = DevicePid.ISA500;
                    Isa500.NewInfoReceived += NewInfoReceived;
                    Isa500.ConnectionEvent += ConnectionEvent;

                    // must have this polling set on
                    Isa500.statusPoller.interval = 100; // 10Hz
                    Isa500.statusPoller.enabled = true;

                    // The GPS object is shared application-wide, so Close must remove this handler
                    // again.
                    Isa500.gps = seaView.ConfigMgr.gps; // use the global object
                    Isa500.gps.NewGPSData += Gps_NewGPSData;
                }
            }
        }

        /// <summary>
        /// Only index 0 exists; any other index returns null.
        /// </summary>
        public override GarvotorDevice GetDevice(int idx)
        {
            if (idx == 0)
                return Isa500;
            return null;
        }

        /// <summary>
        /// Removes all three handlers added by SetDevice. It disconnects only when CountDeviceUses
        /// reports one user or fewer, so a device still in use elsewhere stays connected.
        /// </summary>
        public override void Close()
        {
            if (Isa500 != null)
            {
                Isa500.NewInfoReceived -= NewInfoReceived;
                Isa500.ConnectionEvent -= ConnectionEvent;
                Isa500.gps.NewGPSData -= Gps_NewGPSData;

                if (seaView.ConfigMgr.CountDeviceUses(Isa500) <= 1)
                {
                    Isa500.Disconnect();
                }

                Isa500 = null;
            }
        }

        /// <summary>
        /// On connect it requests settings, whose reply updates HeadingOffset. Firmware below 384
        /// drops the fixed rotation and resets the tare; Tare3dModel then uses (0.5, 0.5, 0.5, 0.5)
        /// for those versions unless the version reads 0.
        /// </summary>
        private void ConnectionEvent(bool connected)
        {
            if (connected)
            {
                Isa500.GetSettings(); // get up to date settings

                if (Isa500.firmwareVersion < 384)
                {
                    offset = new Quaternion(0.0, 0.0, 0.0, 1.0);
                    Tare3dModel(true);
                }
            }
        }

        private void ShowConnectionPage()
        {
            // The child page reports back through SetChildView, which also clears vm.
            vm = new ConnectionViewModel(this, 0, false);
            vm.SetView = SetChildView;
            ChildView = vm.View;
        }

        /// <summary>
        /// Keeps a single help window and shows it only when it is not already visible.
        /// </summary>
        private void ShowHelp()
        {
            if (helpWindow == null)
                helpWindow = new HydroSurveyHelp();

            if (!helpWindow.IsVisible)
                helpWindow.Show();
        }

        private void ShowSettingsPage()
        {
            vm = new UI.ISA500.ISA500SettingsViewModel(Isa500);
            vm.SetView = SetChildView;
            ChildView = vm.View;
        }

        /// <summary>
        /// Callback for child pages. It drops the child view model and shows the given view; null
        /// returns to the main screen through the ChildView setter.
        /// </summary>
        private void SetChildView(UIElement view)
        {
            vm = null;
            ChildView = view;
        }

        private void ClearChart()
        {
            // Cleared so that switching DisplayMode on again rebuilds the surface from the emptied
            // points.
            DisplayMode = false;

            Isa500.NewLog(logDir); // clear any echo logging data and A/D stream log

            TerrainPoints.Clear();
        }

        /// <summary>
        /// Status messages update every live reading, the LED, the 3D model and the logged points.
        /// Settings messages update HeadingOffset, and any other type is ignored.
        /// </summary>
        private void NewInfoReceived(ISA500Device.DataType dataType)
        {
            switch (dataType)
            {
                case ISA500Device.DataType.status:
                    if (Isa500.status.newEchoData == true)
                    {
                        if (Isa500.status.echoValid == true)
                        {
                            LedColour = new SolidColorBrush(Colors.Green);
                        }
                        else
                        {
                            LedColour = new SolidColorBrush(Colors.Red);
                        }
                    }

                    NewEchoData = Isa500.status.newEchoData;
                    EchoCount = Isa500.status.echoCount;
                    // The same half distance later becomes the Z value of a logged point.
                    EchoDistance = string.Format("{0:0.000} m", Isa500.status.echoTotalDistance / 2);
                    EchoCorrelation = Isa500.status.echoCorrolation * Isa500.status.echoEnergy;
                    EchoEnergy = Isa500.status.echoEnergy;
                    Temperature = Isa500.status.temperature;
                    Pitch = Isa500.status.pitch;
                    Roll = Isa500.status.roll;
                    Heading = Isa500.status.heading;

                    HeadingGraphic = 360 - Isa500.status.heading;
                    RollGraphic = 360 - Roll;

                    // The device's q0 is the scalar part, so it maps to W.
                    modelOrientation.W = Isa500.status.q0;
                    modelOrientation.X = Isa500.status.q1;
                    modelOrientation.Y = Isa500.status.q2;
                    modelOrientation.Z = Isa500.status.q3;
                    // Tare is applied first, then the device orientation, then offset. The order
                    // matters because quaternion products do not commute.
                    ModelTransform.Children[0] = new RotateTransform3D(new QuaternionRotation3D(tare * modelOrientation * offset));

                    // A point is stored only for a new valid echo, while Logging is on and the GPS
                    // fix is not invalid. The point stays in degrees until Update3D converts it.
                    if ((Isa500.status.newEchoData == true) && (Isa500.status.echoValid == true))
                    {
                        double distance = Isa500.status.echoTotalDistance / 2;

                        if (Logging == true)
                            if (Isa500.gps.fixQuality != GPS.FixQuality.invalid)
                            {
                                Isa500.AddToLog(); // log to file
                                TerrainPoints.Add(new Point3D(Isa500.gps.Longitude, Isa500.gps.Latitude, distance)); // add to data
                            }
                    }

                    // Without an IMU, all attitude displays are hidden; only SetViewOptions turns
                    // them on again.
                    HasAHRS = Isa500.HasImuSensor;
                    if (Isa500.HasImuSensor == false)
                    {
                        HeadingVisible = false;
                        PitchVisible = false;
                        RollVisible = false;
                        ModelVisible = false;
                    }
                    break;

                case ISA500Device.DataType.settings:
                    HeadingOffset = Isa500.settings.headingOffset;
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Converts TerrainPoints from degrees to metres measured from the largest longitude and
        /// latitude, so every X and Y is zero or positive and Z is copied unchanged. Each
        /// difference is converted to radians and scaled by 6371000, the mean Earth radius in
        /// metres. For small angles Asin stays close to its argument, so 0.000009 degrees gives
        /// about 1.0 m.
        /// </summary>
        private void Update3D()
        {
            Point3D[] data = new Point3D[TerrainPoints.Count];

            // find the highest values
            double maxX = double.MinValue;
            double maxY = double.MinValue;

            for (int i = 0; i < TerrainPoints.Count; i++)
            {
                maxX = Math.Max(maxX, TerrainPoints[i].X);
                maxY = Math.Max(maxY, TerrainPoints[i].Y);
            }

            for (int i = 0; i < TerrainPoints.Count; i++)
            {
                data[i].X = Math.Asin((maxX - TerrainPoints[i].X) * (Math.PI / 180)) * 6371000;
                data[i].Y = Math.Asin((maxY - TerrainPoints[i].Y) * (Math.PI / 180)) * 6371000;
                data[i].Z = TerrainPoints[i].Z;
            }

            SurfaceData = data;

            ((ISA500HydroSurveyView)View).ZoomExtents();
        }

        public override void SetViewOptions(int options)
        {
            // Example: options 0b1010110 keep 0b010110, so heading, pitch and model are shown and
            // roll is hidden. Bits 0 and 5 are kept in viewOptions but not read here.
            viewOptions = options & 0b111111; // we only use the first six bits
            HeadingVisible = ((viewOptions & 0b000010) == 0b000010);
            PitchVisible = ((viewOptions & 0b000100) == 0b000100);
            RollVisible = ((viewOptions & 0b001000) == 0b001000);
            ModelVisible = ((viewOptions & 0b010000) == 0b010000);
        }

        /// <summary>
        /// Returns the first column whose lower-cased header contains heading, so "Distance (m)"
        /// matches "distance". The heading argument must already be lower case. Returns -1 when no
        /// column matches.
        /// </summary>
        private int GetIdx(string heading, string[] headings)
        {
            for (int i = 0; i < headings.Length; i++)
            {
                if (headings[i].ToLower().Contains(heading))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Reads a CSV log into (longitude, latitude, distance) points, the same layout used for
        /// live points. A missing file, or a header lacking any of the three columns, gives an
        /// empty list.
        /// </summary>
        private List<Point3D> LoadLogFile(string fileName)
        {
            string ln;
            string[] heads;
            double d, x, y;
            List<Point3D> data = new List<Point3D>();

            if (File.Exists(fileName))
            {
                // Disposed on leaving the block, so an exception does not leave the file locked.
                using StreamReader sr = new StreamReader(fileName);
                
                // The first line must be the header. An empty file has none, so no column is found.
                ln = sr.ReadLine();
                heads = (ln ?? "").Split(',');

                // find out what columns we're dealing with
                int di = GetIdx("distance", heads);
                int xi = GetIdx("longitude", heads);
                int yi = GetIdx("latitude", heads);
                // Highest of the three column indices; a row needs more fields than this. For
                // example, indices 3, 1 and 2 need at least 4 fields.
                int totalCols = Math.Max(Math.Max(di, xi), yi);

                if (di != -1 && xi != -1 && yi != -1)
                {
                    while ((ln = sr.ReadLine()) != null)
                    {
                        heads = ln.Split(',');

                        // Rows that are too short, or that hold any unparsable value, are skipped
                        // without error.
                        if (heads.Length > totalCols) // enough values to read
                        {
                            if (double.TryParse(heads[di], out d) &&
                                double.TryParse(heads[xi], out x) &&
                                double.TryParse(heads[yi], out y))
                            {
                                if ((x != 0 || y != 0)) // exclude points before GPS fix
                                    data.Add(new Point3D(x, y, d));
                            }
                        }
                    }
                }

                sr.Close();
            }

            return data;
        }
    }
}
