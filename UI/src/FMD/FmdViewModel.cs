/*
 * Drives a WPF screen that uses an ISA500 echo device and an ISD4000 depth device to record levels
 * at points along a pipe. The constructor attaches both devices through SetDevice, sets display
 * defaults, builds the 3D orientation transform and binds each command to a private handler.
 * Device callbacks then push data in. ISD4000 status packets update Depth. ISA500 status packets
 * update orientation, temperature and the LED, and request echo data. The first strong echo
 * becomes Level, and all strong echoes fill MultiEchoGraph. Readings that pair a distance with a
 * level collect in PipeReadings, and SetFmdSettings writes pipe-derived sonar settings to the
 * ISA500 when a settings packet arrives or the setup overlay closes.
 */
namespace UI.FMD
{
    using System;
    using System.Windows.Input;
    using GARVOTOR.Devices;
    using static CustomControl.MultiEchoGraph;
    using System.Collections.ObjectModel;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Media3D;
    using System.Windows.Controls;
    using MVVM;
    using seaView;
	
	public class FmdViewModel : GARVOTORApplication
	{	
        #region Properties

        /// <summary>
        /// The PipeAngle setter keeps this at the negated angle, so 90 gives -90.
        /// </summary>
        double _pipeAngleInv;
        public double PipeAngleInv
		{
            get { return _pipeAngleInv; }
            set
            {
                if (_pipeAngleInv == value) return;
                _pipeAngleInv = value;
                NotifyPropertyChanged("PipeAngleInv");
            }
        }

        double _depth;
        public double Depth
		{
            get { return _depth; }
            set
            {
                if (_depth == value) return;
                _depth = value;
                NotifyPropertyChanged("Depth");
            }
        }

        double _pipeDepth;
        public double PipeDepth
		{
            get { return _pipeDepth; }
            set
            {
                if (_pipeDepth == value) return;
                _pipeDepth = value;
                NotifyPropertyChanged("PipeDepth");
            }
        }

        /// <summary>
        /// Unlike the guarded setters above, Level, Distance, PipeLength, PipeDiameter and
        /// PipeAngle raise a change notification on every assignment, even when the value is
        /// unchanged.
        /// </summary>
        double _level;
        public double Level
		{
            get { return _level; }
            set 
            {
                _level = value;
                NotifyPropertyChanged("Level");
            }
        }

        /// <summary>
        /// ShowAddReading fills this from the pipe geometry, and the user can edit it afterwards.
        /// AddReadingCmd is enabled only while it lies in 0..PipeLength inclusive.
        /// </summary>
        double _distance;
        public double Distance
		{
            get { return _distance; }
            set 
            {                
                _distance = value;
                NotifyPropertyChanged("Distance");
            }
        }

        double _pipeLength;
        public double PipeLength
		{
            get { return _pipeLength; }
            set 
            {
                _pipeLength = value;
                NotifyPropertyChanged("PipeLength");
            }
        }

        /// <summary>
        /// SetFmdSettings derives the sonar maximum range from this value as diameter plus 15%. At
        /// 1 or less it also switches to the short minimum range and the short pulse width.
        /// </summary>
        double _pipeDiameter;
        public double PipeDiameter
		{
            get { return _pipeDiameter; }
            set
            {
                _pipeDiameter = value;
                NotifyPropertyChanged("PipeDiameter");
            }
        }

        /// <summary>
        /// In degrees. ShowAddReading converts it to radians before taking its sine.
        /// </summary>
        double _pipeAngle;
        public double PipeAngle
		{
            get { return _pipeAngle; }
            set 
            { 
                _pipeAngle = value;   
                PipeAngleInv = _pipeAngle * -1;
                NotifyPropertyChanged("PipeAngle"); 
            }
        }

        /// <summary>
        /// Starts as NaN. SetFmdSettings replaces it with the device's maxRange after each settings
        /// write.
        /// </summary>
        double _multiEchoXAxisMax;
        public double MultiEchoXAxisMax
		{
            get { return _multiEchoXAxisMax; }
            set
            {
                _multiEchoXAxisMax = value;
                NotifyPropertyChanged("MultiEchoXAxisMax");
            }
        }

        /// <summary>
        /// Only SetFmdSettings reads this, sending it as a float. Echo ranges are computed from
        /// Isa500.settings.speedOfSound, not from this property directly.
        /// </summary>
        double _speedOfSound;
        public double SpeedOfSound
		{
            get { return _speedOfSound; }
            set
            {
                _speedOfSound = value;
                NotifyPropertyChanged("SpeedOfSound");
            }
        }

        /// <summary>
        /// Sent unchanged as txPulseAmplitude by SetFmdSettings.
        /// </summary>
        int _transmitPower;
        public int TransmitPower
		{
            get { return _transmitPower; }
            set
            {
                _transmitPower = value;
                NotifyPropertyChanged("TransmitPower");
            }
        }

        #endregion

        #region Popup and Edit

        /// <summary>
        /// Selecting a reading opens the edit panel, and clearing the selection closes it.
        /// CloseReadingEditCmd collapses the panel without changing the selection.
        /// </summary>
        PipeReading _selectedReading;
        public PipeReading SelectedReading
		{
            get { return _selectedReading; }
            set
            {
                _selectedReading = value;
                if (_selectedReading != null) ShowReadingEdit = Visibility.Visible;
                else ShowReadingEdit = Visibility.Collapsed;
                NotifyPropertyChanged("SelectedReading");
            }
        }

        ObservableCollection<PipeReading> _pipeReadings;
        public ObservableCollection<PipeReading> PipeReadings
		{
            get { return _pipeReadings; }
            set
            {
                _pipeReadings = value;
                NotifyPropertyChanged("PipeReadings");
            }
        }

        /// <summary>
        /// Cleared when the ISA500 flags new echo data and rebuilt on every echoData packet, so it
        /// only ever holds points from the latest echo set.
        /// </summary>
        ObservableCollection<EchoPoint> _multiEchoGraph;
        public ObservableCollection<EchoPoint> MultiEchoGraph
		{
            get { return _multiEchoGraph; }
            set
            {
                if (_multiEchoGraph == value) return;

                _multiEchoGraph = value;
                NotifyPropertyChanged("MultiEchoGraph");
            }
        }

        /// <summary>
        /// Holds an overlay for the connection or setup pages. While one is set, the parent is
        /// disabled and blurred with radius 10; setting null restores both. The connection pages
        /// close themselves through SetChildView.
        /// </summary>
        UIElement _childView;
        public UIElement ChildView
		{
            get { return _childView; }
            set
            {
                _childView = value;
                if (_childView != null)
                {
                    EnableParent = false;
                    Blur = 10;
                }
                else
                {
                    EnableParent = true;
                    Blur = 0;
                }

                NotifyPropertyChanged("ChildView");
            }
        }

        bool _enableParent;
        public bool EnableParent
		{
            get { return _enableParent; }
            set 
            { 
                _enableParent = value;
                NotifyPropertyChanged("EnableParent"); 
            }
        }

        double _blur;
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
        /// Child 0 holds the model rotation. NewInfoReceived replaces that child in place instead
        /// of adding one, so the rotation must stay at index 0.
        /// </summary>
        Transform3DGroup _modelTransform;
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
        /// Turns red when the ISA500 flags new echo data. It stays red if no echo reaches the 0.1
        /// energy threshold, and turns green once a strong echo sets Level.
        /// </summary>
        Brush _ledColour;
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

        #endregion

        #region Visibility (UI)

        Visibility _showAddReadingPopup;
        public Visibility ShowAddReadingPopup
		{
            get { return _showAddReadingPopup; }
            set 
            {
                if (_showAddReadingPopup == value) return;
                _showAddReadingPopup = value;
                NotifyPropertyChanged("ShowAddReadingPopup");
            }
        }

        Visibility _showReadingEdit;
        public Visibility ShowReadingEdit
		{
            get { return _showReadingEdit; }
            set
            {
                if (_showReadingEdit == value) return;        
                _showReadingEdit = value;
                NotifyPropertyChanged("ShowReadingEdit");
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// The constructor binds each command to a handler below. Only AddReadingCmd has a
        /// can-execute condition.
        /// </summary>
        public ICommand ShowConnectionCmd { get; set; }
        public ICommand PingCmd { get; set; }
        public ICommand ClrChartCmd { get; set; }
        public ICommand ShowSettingsCmd { get; set; }
        public ICommand DeleteReadingCmd { get; set; }
        public ICommand ShowAddReadingCmd { get; set; }
        public ICommand AddReadingCmd { get; set; }
        public ICommand CancelReadingCmd { get; set; }
        public ICommand CloseReadingEditCmd { get; set; }
        public ICommand ClearAllCmd { get; set; }
        public ICommand CloseCmd { get; set; }
        public ICommand TareDepthCmd { get; set; }
        public ICommand HelpCmd { get; set; }
        public ICommand TareCmd { get; set; }
        public ICommand UnTareCmd { get; set; }

        #endregion

        #region Devices
        
        /// <summary>
        /// The constructor fills this with ten rates, from 300 to 115200, stored as strings.
        /// </summary>
        public ObservableCollection<string> Baudrates { get; set; }
        /// <summary>
        /// Replace these only through SetDevice, which moves the event handlers. A direct
        /// assignment would leave the handlers attached to the old device.
        /// </summary>
        public ISA500Device Isa500 { get; set; }
        public ISD4000Device Isd4000 { get; set; }    

        #endregion

        bool _hasAHRS;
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

        /// <summary>
        /// Reset to false at the start of every status packet. It becomes true once an echoData
        /// packet has been processed. It also becomes true straight away when the flagged echo is
        /// not valid, because then no echo data is requested.
        /// </summary>
        bool _newEchoData;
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

        int _echoCount;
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

        double _echoCorrelation;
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

        double _echoEnergy;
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

        /// <summary>
        /// Held only while the connection overlay is shown; SetChildView drops both.
        /// </summary>
        BaseViewModel isa500ConnectionVm;
        BaseViewModel isd4000ConnectionVm;
        /// <summary>
        /// Mounting rotation applied after the device orientation. The constructor sets 90 degrees
        /// about X. ConnectionEvent switches it to identity for firmware below 384 and back to 90
        /// degrees otherwise.
        /// </summary>
        Quaternion offset;
        /// <summary>
        /// Device addresses passed to the constructor. An entry of 0xFFFFFFFF licenses any ISA500.
        /// </summary>
        List<UInt32> licenedDevices;
        FmdHelp helpWindow;
        /// <summary>
        /// Gates every ISA500 packet in NewInfoReceived. It is recomputed only when an ISA500
        /// connects.
        /// </summary>
        bool licensed;

        double _temperature;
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

        double _roll;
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

        double _pitch;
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

        double _heading;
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
        /// Raw device orientation, written one component at a time from status q0..q3, with q0 as
        /// W.
        /// </summary>
        Quaternion modelOrientation;
        /// <summary>
        /// Conjugated reference orientation. It is multiplied in front of every displayed rotation,
        /// tare * modelOrientation * offset.
        /// </summary>
        Quaternion tare;

        /// <summary>
        /// The call order matters. SetDevice must run before Tare3dModel and the licence logging,
        /// because both read Isa500. modelOrientation and offset must be set before the first tare.
        /// The licence list is only logged here: licensed stays false until ConnectionEvent checks
        /// the connected address.
        /// </summary>
        public FmdViewModel(List<UInt32> devices)
		{
            View = new FmdView(this);

            // SetDevice picks the slot by device type, not by the index passed. GetDevice maps 0
            // and 1 back to these two devices.
            SetDevice(0, new ISA500Device(uint.MaxValue));
            SetDevice(1, new ISD4000Device(uint.MaxValue));

            MultiEchoXAxisMax = double.NaN;
            licenedDevices = devices;

            ChildView = null;

            SpeedOfSound = 1482;
            TransmitPower = 80;

            EchoCorrelation = 0;
            EchoEnergy = 0;

            PipeReadings = new ObservableCollection<PipeReading>();
            MultiEchoGraph = new ObservableCollection<EchoPoint>();

            modelOrientation = new Quaternion(0, 0, 0, 1);
            offset = new Quaternion(Math.Sqrt(0.5), 0, 0, Math.Sqrt(0.5));          
            Tare3dModel(true);

            ModelTransform = new Transform3DGroup();
            ModelTransform.Children.Add(new RotateTransform3D(new QuaternionRotation3D(modelOrientation)));

            ShowConnectionCmd = new RelayCommand(p => ShowConnectionPage());
            PingCmd = new RelayCommand(p => Isa500.Ping());         
            ClrChartCmd = new RelayCommand(p => ClearChart());
            ShowSettingsCmd = new RelayCommand(p => ShowSettingsPage());                      
            DeleteReadingCmd = new RelayCommand(p => DeleteReading((PipeReading)p));
            ShowAddReadingCmd = new RelayCommand(p => ShowAddReading());
            // With the defaults (PipeDepth 20, Depth 0, angle 90), ShowAddReading gives Distance
            // 20. That is inside 0..50, so the command is enabled.
            AddReadingCmd = new RelayCommand(p => AddReading(true), c => Distance >= 0 && Distance <= PipeLength);
            // Reuses AddReading with false, so the popup closes and nothing is added.
            CancelReadingCmd = new RelayCommand(p => AddReading(false));
            CloseReadingEditCmd = new RelayCommand(p => ShowReadingEdit = Visibility.Collapsed);
            ClearAllCmd = new RelayCommand(p => PipeReadings.Clear());
            TareDepthCmd = new RelayCommand(p => Isd4000.TareDepth());
            HelpCmd = new RelayCommand(p => ShowHelp());
            TareCmd = new RelayCommand(p => Tare3dModel(false));
            UnTareCmd = new RelayCommand(p => Tare3dModel(true));

            HasAHRS = true;
            SelectedReading = null;
            ShowAddReadingPopup = Visibility.Collapsed;           

            PipeDiameter = 2;
            PipeLength = 50;
            PipeAngle = 90;
            Level = 0; 
            Depth = 0;            
            PipeDepth = 20;

            licensed = false;
            NewEchoData = false;

            // An empty list only logs a notice, because licensed is already false.
            if (licenedDevices.Count > 0)
            {
                if (licenedDevices.Contains(0xFFFFFFFF))
                {
                    Isa500.Log.AddLine("Licensed for any ISA500");
                    licensed = true;
                }
                else
                {
                    Isa500.Log.AddLine("Licensed for the following ISA500's");

                    foreach (UInt32 uid in licenedDevices)
                    {                        
                        // Splits the 32-bit address into two 16-bit halves, printed in decimal and
                        // padded to four digits. For example, 0x00030010 logs 0003-0016.
                        int high = (int)(uid >> 16);
                        int low = (int)uid & 0xFFFF;
                        Isa500.Log.AddLine(high.ToString("0000") + "-" + low.ToString("0000"));
                    }
                }
            }
            else Isa500.Log.AddLine("A license is required to use this software");

            // Writes the pipe-derived settings to the ISA500 before removing the overlay, so edits
            // made on the setup page take effect on close.
            CloseCmd = new RelayCommand(p =>
            {
                SetFmdSettings();
                SetChildView(null);
            });

            Baudrates = new ObservableCollection<string>();
            Baudrates.Add("300");
            Baudrates.Add("600");
            Baudrates.Add("1200");
            Baudrates.Add("2400");
            Baudrates.Add("4800");
            Baudrates.Add("9600");
            Baudrates.Add("19200");
            Baudrates.Add("38400");
            Baudrates.Add("57600");
            Baudrates.Add("115200");
        }

        /// <summary>
        /// With remove false, the current pose becomes the zero. tare is the inverse of
        /// modelOrientation * offset, so the displayed rotation is the identity until the device
        /// moves. With remove true, tare inverts offset alone, making the display offset⁻¹ * q *
        /// offset. For a nonzero firmware version below 384 it instead inverts a fixed quaternion;
        /// a version of 0 takes the offset branch. Conjugate gives the inverse only for unit
        /// quaternions, and every constant used here is unit length.
        /// </summary>
        private void Tare3dModel(bool remove = false)
		{
            if (remove)
			{
                if (Isa500.firmwareVersion != 0 && Isa500.firmwareVersion < 384)
                    tare = new Quaternion(0.5, 0.5, 0.5, 0.5);
                else tare = offset;
            }
            else tare = modelOrientation * offset;
            tare.Conjugate();
        }

        private void TestValues()
		{           
            Temperature = 7.84;
            EchoCorrelation = 0.5;
            EchoEnergy = 0.6;
            Heading = 345.1;
            Pitch = 11.2;
            Roll = 6.2;
            modelOrientation.X = -0.6324;
            modelOrientation.Y = 0.4437;
            modelOrientation.Z = 0.419;
            modelOrientation.W = -0.4769;
            ModelTransform.Children[0] = new RotateTransform3D(new QuaternionRotation3D(tare * modelOrientation * offset));

            PipeDiameter = 2;
            PipeLength = 50;
            Level = 1.43;
            PipeDepth = 30;
            PipeAngle = 38;
            Depth = 4;

            MultiEchoGraph.Add(new EchoPoint(0.45, 0.2, 0.03));
            MultiEchoGraph.Add(new EchoPoint(1.43, 0.8, 0.7));
            MultiEchoGraph.Add(new EchoPoint(2.10, 0.3, 0.1));

            PipeReadings.Add(new PipeReading(2, 1.97));
            PipeReadings.Add(new PipeReading(5, 1.95));
            PipeReadings.Add(new PipeReading(10, 1.50));
            PipeReadings.Add(new PipeReading(12, 0.90));
            PipeReadings.Add(new PipeReading(20, 0.0));
            PipeReadings.Add(new PipeReading(30, 0.0));
        }  

        /// <summary>
        /// Creates the help window once and reuses it. It is shown again only when it is not
        /// already visible.
        /// </summary>
        private void ShowHelp()
		{
            if (helpWindow == null)            
                helpWindow = new FmdHelp();            

            if (!helpWindow.IsVisible)            
                helpWindow.Show();            
        }             

        /// <summary>
        /// Prefills Distance as the length along a pipe inclined at PipeAngle that covers the drop
        /// from Depth to PipeDepth. For example, PipeDepth 30, Depth 4 and angle 30 give 26 / 0.5 =
        /// 52. When the sine is exactly zero, as at angle 0, the previous Distance is kept.
        /// </summary>
        private void ShowAddReading()
        {
            ShowAddReadingPopup = Visibility.Visible;
            double sinAngle = Math.Sin(PipeAngle * (Math.PI / 180));
            if (sinAngle != 0) Distance = (PipeDepth - Depth) / sinAngle;
        }

        /// <summary>
        /// Stores copies of the current Distance and Level, so later Level updates leave stored
        /// readings unchanged.
        /// </summary>
        private void AddReading(bool add)
        {
            if (add) PipeReadings.Add(new PipeReading(Distance, Level));
            ShowAddReadingPopup = Visibility.Collapsed;
        }

        private void DeleteReading(PipeReading reading)
        {
            PipeReadings.Remove(reading);
        }

        /// <summary>
        /// Chooses by runtime type and ignores idx; a null device changes nothing. The previous
        /// device of the same kind is closed first so its handlers are detached and not attached
        /// twice. The new ISA500 status poller gets interval 100 and the ISD4000 gets 200, both
        /// enabled.
        /// </summary>
        public override void SetDevice(int idx, GarvotorDevice device)
        {
            if (device != null)
            {
                if (device is ISA500Device)
                {
                    CloseISA500();

                    Isa500 = device as ISA500Device;
                    Isa500.targetPid = DevicePid.ISA500;
                    Isa500.NewInfoReceived += NewInfoReceived;
                    Isa500.ConnectionEvent += ConnectionEvent;
                    Isa500.statusPoller.interval = 100;
                    Isa500.statusPoller.enabled = true;
                }

                if (device is ISD4000Device)
                {
                    CloseISD4000();

                    Isd4000 = device as ISD4000Device;
                    Isd4000.targetPid = DevicePid.ISD4000;
                    Isd4000.NewInfoReceived += Isd4000_NewInfoReceived;
                    Isd4000.ConnectionEvent += Isd4000_ConnectionEvent;
                    Isd4000.statusPoller.interval = 200;
                    Isd4000.statusPoller.enabled = true;
                }
            }
        }

        /// <summary>
        /// Uses the same index scheme as the constructor: 0 is the ISA500, 1 is the ISD4000, and
        /// any other index returns null.
        /// </summary>
        public override GarvotorDevice GetDevice(int idx)
        {
            if (idx == 0) return Isa500;
            else if (idx == 1) return Isd4000;
            else return null;
        }

        /// <summary>
        /// Releases both devices the same way a replacement in SetDevice does.
        /// </summary>
        public override void Close()
        {
            CloseISA500();
            CloseISD4000();
        }

        /// <summary>
        /// Handlers are always detached, but Disconnect runs only when ConfigMgr counts at most one
        /// use of the device; with a higher count the device is left connected. Isa500 is null
        /// afterwards until SetDevice runs again.
        /// </summary>
        private void CloseISA500()
        {
            if (Isa500 != null)
            {
                Isa500.NewInfoReceived -= NewInfoReceived;
                Isa500.ConnectionEvent -= ConnectionEvent;
                if (ConfigMgr.CountDeviceUses(Isa500) <= 1)
                    Isa500.Disconnect();
                Isa500 = null;
            }
        }

        private void CloseISD4000()
        {
            if (Isd4000 != null)
            {
                Isd4000.NewInfoReceived -= Isd4000_NewInfoReceived;
                Isd4000.ConnectionEvent -= Isd4000_ConnectionEvent;
                if (ConfigMgr.CountDeviceUses(Isd4000) <= 1)
                    Isd4000.Disconnect();
                Isd4000 = null;
            }
        }

        /// <summary>
        /// On connect, re-checks the licence against the connected address, requests settings, and
        /// chooses the mounting offset by firmware version. Below 384 it switches to identity and
        /// resets the tare. A disconnect changes nothing, so licensed keeps its last value.
        /// </summary>
        private void ConnectionEvent(bool connected)
        {
            if (connected)
            {
                if (licenedDevices.Contains(Isa500.address.val) || licenedDevices.Contains(0xFFFFFFFF))
                    licensed = true;
                else licensed = false;

                Isa500.GetSettings();

                if (Isa500.firmwareVersion < 384)
                {
                    offset = new Quaternion(0, 0, 0, 1);
                    Tare3dModel(true);
                }
                // A newer unit after an older one gets the mounting offset back.
                else if (offset.IsIdentity)
                {
                    offset = new Quaternion(Math.Sqrt(0.5), 0, 0, Math.Sqrt(0.5));
                    Tare3dModel(true);
                }
            }
        }

        /// <summary>
        /// Creates fresh connection view models for slots 0 and 1 on each call and stacks their
        /// views in one overlay. Either page can close the overlay through SetChildView.
        /// </summary>
        private void ShowConnectionPage()
        {           
            isa500ConnectionVm = new ConnectionViewModel(this, 0, false);
            isa500ConnectionVm.SetView = SetChildView;

            isd4000ConnectionVm = new ConnectionViewModel(this, 1, false);
            isd4000ConnectionVm.SetView = SetChildView;      

            StackPanel panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center }; 
            panel.Children.Add(isa500ConnectionVm.View);            
            panel.Children.Add(isd4000ConnectionVm.View);
            ChildView = panel;
        }

        private void ShowSettingsPage()
        {
            ChildView = new FmdSetupView(this);
        }

        /// <summary>
        /// Drops both connection view models along with the overlay. Passing null re-enables and
        /// unblurs the parent through the ChildView setter.
        /// </summary>
        private void SetChildView(UIElement view)
        {
            isa500ConnectionVm = null;
            isd4000ConnectionVm = null;
            ChildView = view;      
        }

        /// <summary>
        /// Clears the echo graph and also all stored readings; ClearAllCmd clears only the
        /// readings.
        /// </summary>
        private void ClearChart()
        {
            MultiEchoGraph.Clear();
            PipeReadings.Clear();       
        }

        private void Isd4000_ConnectionEvent(bool connected)
        {
            if (connected)            
                Isa500.Log.AddLine("ISD4000 " + Isd4000.AddressToString() + " connected");            
        }        

        /// <summary>
        /// Only status packets are used. Their depth feeds the Distance that ShowAddReading
        /// computes.
        /// </summary>
        private void Isd4000_NewInfoReceived(ISD4000Device.DataType dataType)
        {
            if (dataType == ISD4000Device.DataType.status)            
                Depth = Isd4000.status.depth;
        }
          
        /// <summary>
        /// Ignores every packet while unlicensed. A status packet refreshes orientation and sensor
        /// values. When the device flags new echo data, it also resets the result and requests the
        /// echo data, whose arrival as an echoData packet fills the graph. A settings packet
        /// triggers SetFmdSettings.
        /// </summary>
        private void NewInfoReceived(ISA500Device.DataType dataType)
        {
            if (!licensed) return;

            switch (dataType)
            {
                case ISA500Device.DataType.status:
                    EchoCount = Isa500.status.echoCount;

                    Temperature = Isa500.status.temperature;

                    Pitch = Isa500.status.pitch;
                    Roll = Isa500.status.roll;
                    Heading = Isa500.status.heading;

                    modelOrientation.W = Isa500.status.q0;
                    modelOrientation.X = Isa500.status.q1;
                    modelOrientation.Y = Isa500.status.q2;
                    modelOrientation.Z = Isa500.status.q3;

                    // Rebuilt on every status packet from the latest raw quaternion, with tare in
                    // front and offset behind.
                    ModelTransform.Children[0] = new RotateTransform3D(new QuaternionRotation3D(tare * modelOrientation * offset));

                    NewEchoData = false;

                    // Clears the previous result so a stale Level and graph are not shown while
                    // waiting. An invalid echo ends the cycle at once, with Level 0 and the LED
                    // left red.
                    if (Isa500.status.newEchoData)
                    {
                        MultiEchoGraph.Clear();
                        LedColour = new SolidColorBrush(Colors.Red);

                        Level = 0;
                        EchoCorrelation = 0;
                        EchoEnergy = 0;

                        if (Isa500.status.echoValid)
                            Isa500.GetEchoData();
                        else NewEchoData = true;
                    }

                    HasAHRS = Isa500.HasImuSensor;
                    break;

                case ISA500Device.DataType.echoData:
                    // Echoes below 0.1 signal energy are dropped. Only the first echo above the
                    // threshold, in array order, sets Level, correlation, energy and the green
                    // LED. Range is time of flight times speed divided by 2, because the time
                    // covers the trip out and back: 0.002 s at 1482 gives 1.482.
                    bool setlevel = false;

                    MultiEchoGraph.Clear();

                    for (int i = 0; i < Isa500.echoData.Length; ++i)
                    {
                        if (Isa500.echoData[i].signalEnergy >= 0.1)
                        {
                            if (!setlevel)
                            {
                                Level = Isa500.echoData[i].echoTotalTof * Isa500.settings.speedOfSound / 2;
                                EchoCorrelation = Isa500.echoData[i].correlation;
                                EchoEnergy = Isa500.echoData[i].signalEnergy;
                                LedColour = new SolidColorBrush(Colors.Green);
                                setlevel = true;
                            }

                            // Each point is range, energy, and correlation times energy. For
                            // example, correlation 0.8 with energy 0.5 plots 0.4.
                            MultiEchoGraph.Add(new EchoPoint(Isa500.echoData[i].echoTotalTof * Isa500.settings.speedOfSound / 2, Isa500.echoData[i].signalEnergy, Isa500.echoData[i].correlation * Isa500.echoData[i].signalEnergy));
                        }
                    }

                    NewEchoData = true;
                    break;             

                case ISA500Device.DataType.settings:
                    SetFmdSettings();
                    break;

                default: break;
            }
        }

        /// <summary>
        /// Starts from the device's current settings, overwrites every field this screen controls,
        /// and writes them back. maxRange is the diameter plus 15%, so 2 gives 2.3. Pipes of
        /// diameter 1 or less get minRange 0.1 and a txPulseWidthUs of 50, instead of 0.3 and 200.
        /// </summary>
        private void SetFmdSettings()
        {
            ISA500Device.Settings settings = Isa500.settings;

            settings.speedOfSound = (float)SpeedOfSound;
            settings.minRange = 0.3f;
            settings.maxRange = (float)(PipeDiameter + (PipeDiameter * 0.15));
            settings.distanceOffset = 0.0f;
            settings.frequency = 500000;
            settings.txPulseWidthUs = 200;
            settings.txPulseAmplitude = TransmitPower;
            settings.echoAnalyseMode = ISA500Device.Settings.EchoAnalyseMode.first;

            if (PipeDiameter <= 1)
            {
                settings.minRange = 0.1f;
                settings.txPulseWidthUs = 50;
            }

            settings.correlationThreasholdLow = 0.4f;
            settings.correlationThreasholdHigh = 0.5f;

            settings.headingOffset = 0;
            settings.pitchOffset = 0;
            settings.rollOffset = 0;
            settings.useTiltCorrection = false;
            settings.orientationHorizontal = false;
            settings.orientationInverted = false;

            settings.useMaxValueOnMissedPing = false;

            settings.pingUseTrigger = false;
            settings.pingTriggerEdge = false;
            settings.pingUseAutoInterval = false;
            settings.pingUseString = false;

            settings.ahrsUseTrigger = false;
            settings.ahrsTriggerEdge = false;
            settings.ahrsUseAutoInterval = false;
            settings.ahrsUseString = false;

            settings.aOutMode = ISA500Device.Settings.AnalogueMode.off;

            Isa500.SetSettings(settings, true);

            // Reads maxRange back from the device object rather than reusing the local value.
            MultiEchoXAxisMax = Isa500.settings.maxRange;
        }

        /// <summary>
        /// One stored reading: the distance along the pipe and the level recorded there.
        /// </summary>
        public class PipeReading
        {
            public double Distance { get; set; }
            public double Level { get; set; }

            public PipeReading(double d, double l)
            {
                Distance = d;
                Level = l;
            }
        }
	}
}
