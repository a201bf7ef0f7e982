/*
 * Drives the display for an ISA500 device: it attaches to the device's events, turns each status,
 * echo-data and settings update into bindable properties, and keeps a rolling distance graph, a
 * multi-echo graph and a rotated 3D model up to date. When enabled, range and heading/pitch/roll
 * lines are also sent through the serial-output view model. Other pages are shown as a child view
 * over the main view, which is disabled and blurred while a child is shown. The visibility flags
 * are packed into a bit mask when a child view is closed, and unpacked by SetViewOptions.
 * SetDevice must run before anything that reads Isa500, which is why the constructor calls it
 * before taring the model and setting UseFeet.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using GARVOTOR.Devices;
using MVVM;
using UI.AHRS;
using UI.StrOut;

namespace UI.ISA500
{
	/// <summary>
	/// View model for the altimeter display
	/// </summary>
	public class ISA500ViewModel : GARVOTORApplication
	{
		private bool _logging;
		private double _headingOffset;
		private ObservableCollection<Point> _distanceGraph;
		private ObservableCollection<CustomControl.MultiEchoGraph.EchoPoint> _multiEchoGraph;
		private UIElement _childView;
		private bool _enableParent;
		private double _blur;
		private Transform3DGroup _modelTransform;
		private Brush _ledColour;
		private double _rollGraphic;
		private double _headingGraphic;
		private bool _temperatureVisible;
		private bool _headingVisible;
		private bool _pitchVisible;
		private bool _rollVisible;
		private bool _modelVisible;
		private bool _graphVisible;
		private bool _hasAHRS;
		private bool _imuTestVis;
		private bool _newEchoData;
		private int _echoCount;
		private string _echoDistance;
		private double _echoCorrelation;
		private double _echoEnergy;
		private double _temperature;
		private double _roll;
		private double _pitch;
		private double _heading;
		private bool _useFeet;
		/// <summary>
		/// View model of the child page now shown; SetChildView clears it when the child hands back
		/// a view.
		/// </summary>
		private BaseViewModel vm;
		/// <summary>
		/// Largest number of points kept in DistanceGraph; older points are dropped from the front.
		/// </summary>
		private int EchoGraphWindowSize;
		/// <summary>
		/// X value for the next distance point. It keeps rising as points are dropped, so the graph
		/// slides, and only ClearChart resets it.
		/// </summary>
		private int pingCount;
		/// <summary>
		/// Fixed rotation applied after the device orientation; (√0.5, 0, 0, √0.5) is a 90° turn
		/// about X.
		/// </summary>
		private Quaternion offset;
		/// <summary>
		/// Stored already conjugated, so multiplying by it on the left undoes the reference
		/// orientation.
		/// </summary>
		private Quaternion tare;
		/// <summary>
		/// Last orientation quaternion read from the device status (W from q0, X from q1, Y from
		/// q2, Z from q3).
		/// </summary>
		private Quaternion modelOrientation;
		private StrOutViewModel serialOut;

		/// <summary>
		/// Turning logging on starts a new log in logDir. If logDir is blank, the field falls back
		/// to false but the change is still notified, so a bound toggle snaps back off.
		/// </summary>
		public bool Logging
		{
			get { return _logging; }
			set
			{
				if (_logging == value)
				{
					return;
				}
				_logging = value;
				if (_logging)
				{
					if (!string.IsNullOrWhiteSpace(logDir))
					{
						Isa500.NewLog(logDir);
					}
					else
					{
						_logging = false;
					}
				}
				this.NotifyPropertyChanged("Logging");
			}
		}

		public double HeadingOffset
		{
			get { return _headingOffset; }
			set
			{
				_headingOffset = value;
				this.NotifyPropertyChanged("HeadingOffset");
			}
		}

		public ObservableCollection<Point> DistanceGraph
		{
			get { return _distanceGraph; }
			set
			{
				if (_distanceGraph == value)
				{
					return;
				}
				_distanceGraph = value;
				this.NotifyPropertyChanged("DistanceGraph");
			}
		}

		public ObservableCollection<CustomControl.MultiEchoGraph.EchoPoint> MultiEchoGraph
		{
			get { return _multiEchoGraph; }
			set
			{
				if (_multiEchoGraph == value)
				{
					return;
				}
				_multiEchoGraph = value;
				this.NotifyPropertyChanged("MultiEchoGraph");
			}
		}

		/// <summary>
		/// A non-null child view disables the parent and blurs it by 10; null restores the parent
		/// with no blur.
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
				this.NotifyPropertyChanged("ChildView");
			}
		}

		public bool EnableParent
		{
			get { return _enableParent; }
			set
			{
				_enableParent = value;
				this.NotifyPropertyChanged("EnableParent");
			}
		}

		public double Blur
		{
			get { return _blur; }
			set
			{
				_blur = value;
				this.NotifyPropertyChanged("Blur");
			}
		}

		public Transform3DGroup ModelTransform
		{
			get { return _modelTransform; }
			set
			{
				if (_modelTransform == value)
				{
					return;
				}
				_modelTransform = value;
				this.NotifyPropertyChanged("ModelTransform");
			}
		}

		public Brush LedColour
		{
			get { return _ledColour; }
			set
			{
				if (_ledColour == value)
				{
					return;
				}
				_ledColour = value;
				this.NotifyPropertyChanged("LedColour");
			}
		}

		public double RollGraphic
		{
			get { return _rollGraphic; }
			set
			{
				if (_rollGraphic == value)
				{
					return;
				}
				_rollGraphic = value;
				this.NotifyPropertyChanged("RollGraphic");
			}
		}

		public double HeadingGraphic
		{
			get { return _headingGraphic; }
			set
			{
				if (_headingGraphic == value)
				{
					return;
				}
				_headingGraphic = value;
				this.NotifyPropertyChanged("HeadingGraphic");
			}
		}

		public bool TemperatureVisible
		{
			get { return _temperatureVisible; }
			set
			{
				if (_temperatureVisible == value)
				{
					return;
				}
				_temperatureVisible = value;
				this.NotifyPropertyChanged("TemperatureVisible");
			}
		}

		public bool HeadingVisible
		{
			get { return _headingVisible; }
			set
			{
				if (_headingVisible == value)
				{
					return;
				}
				_headingVisible = value;
				this.NotifyPropertyChanged("HeadingVisible");
			}
		}

		public bool PitchVisible
		{
			get { return _pitchVisible; }
			set
			{
				if (_pitchVisible == value)
				{
					return;
				}
				_pitchVisible = value;
				this.NotifyPropertyChanged("PitchVisible");
			}
		}

		public bool RollVisible
		{
			get { return _rollVisible; }
			set
			{
				if (_rollVisible == value)
				{
					return;
				}
				_rollVisible = value;
				this.NotifyPropertyChanged("RollVisible");
			}
		}

		public bool ModelVisible
		{
			get { return _modelVisible; }
			set
			{
				if (_modelVisible == value)
				{
					return;
				}
				_modelVisible = value;
				this.NotifyPropertyChanged("ModelVisible");
			}
		}

		public bool GraphVisible
		{
			get { return _graphVisible; }
			set
			{
				if (_graphVisible == value)
				{
					return;
				}
				_graphVisible = value;
				this.NotifyPropertyChanged("GraphVisible");
			}
		}

		public bool HasAHRS
		{
			get { return _hasAHRS; }
			set
			{
				if (_hasAHRS == value)
				{
					return;
				}
				_hasAHRS = value;
				this.NotifyPropertyChanged("HasAHRS");
			}
		}

		public bool ImuTestVis
		{
			get { return _imuTestVis; }
			set
			{
				_imuTestVis = value;
				this.NotifyPropertyChanged("ImuTestVis");
			}
		}

		public bool NewEchoData
		{
			get { return _newEchoData; }
			set
			{
				if (_newEchoData == value)
				{
					return;
				}
				_newEchoData = value;
				this.NotifyPropertyChanged("NewEchoData");
			}
		}

		public int EchoCount
		{
			get { return _echoCount; }
			set
			{
				if (_echoCount == value)
				{
					return;
				}
				_echoCount = value;
				this.NotifyPropertyChanged("EchoCount");
			}
		}

		public string EchoDistance
		{
			get { return _echoDistance; }
			set
			{
				if (_echoDistance == value)
				{
					return;
				}
				_echoDistance = value;
				this.NotifyPropertyChanged("EchoDistance");
			}
		}

		public double EchoCorrelation
		{
			get { return _echoCorrelation; }
			set
			{
				if (_echoCorrelation == value)
				{
					return;
				}
				_echoCorrelation = value;
				this.NotifyPropertyChanged("EchoCorrelation");
			}
		}

		public double EchoEnergy
		{
			get { return _echoEnergy; }
			set
			{
				if (_echoEnergy == value)
				{
					return;
				}
				_echoEnergy = value;
				this.NotifyPropertyChanged("EchoEnergy");
			}
		}

		public double Temperature
		{
			get { return _temperature; }
			set
			{
				if (_temperature == value)
				{
					return;
				}
				_temperature = value;
				this.NotifyPropertyChanged("Temperature");
			}
		}

		public double Roll
		{
			get { return _roll; }
			set
			{
				if (_roll == value)
				{
					return;
				}
				_roll = value;
				this.NotifyPropertyChanged("Roll");
			}
		}

		public double Pitch
		{
			get { return _pitch; }
			set
			{
				if (_pitch == value)
				{
					return;
				}
				_pitch = value;
				this.NotifyPropertyChanged("Pitch");
			}
		}

		public double Heading
		{
			get { return _heading; }
			set
			{
				if (_heading == value)
				{
					return;
				}
				_heading = value;
				this.NotifyPropertyChanged("Heading");
			}
		}

		/// <summary>
		/// Reformats EchoDistance on every set, even when the value is unchanged. The device gives
		/// a round-trip distance, so it is halved and, in feet, multiplied by 3.28084: a total of
		/// 10 shows as "5.000 m" or "16.404 ft". The getter reads Isa500.status, so a device must
		/// be set first.
		/// </summary>
		public bool UseFeet
		{
			get { return _useFeet; }
			set
			{
				_useFeet = value;
				if (UseFeet)
				{
					EchoDistance = string.Format("{0:0.000} ft", Isa500.status.echoTotalDistance / 2f * 3.28084);
				}
				else
				{
					EchoDistance = string.Format("{0:0.000} m", Isa500.status.echoTotalDistance / 2f);
				}
				this.NotifyPropertyChanged("UseFeet");
			}
		}

		public ICommand ShowConnectionCmd { get; set; }
		public ICommand PingCmd { get; set; }
		public ICommand ClrChartCmd { get; set; }
		public ICommand ShowSettingsCmd { get; set; }
		public ICommand ViewOptionsCmd { get; set; }
		public ICommand CloseCmd { get; set; }
		public ICommand TareCmd { get; set; }
		public ICommand UnTareCmd { get; set; }
		public ICommand ImuTestCmd { get; set; }
		public ICommand SerialOutCmd { get; set; }

		public ISA500Device Isa500 { get; set; }

		public ISA500ViewModel()
		{
			// The view is built before SetDevice, and the device is created here and wired in
			// through SetDevice.
			this.View = new ISA500View(this);
			this.SetDevice(0, new ISA500Device(uint.MaxValue));
			ChildView = null;
			EchoDistance = "0.000 m";
			EchoCorrelation = 0.707;
			EchoEnergy = 1;
			DistanceGraph = new ObservableCollection<Point>();
			MultiEchoGraph = new ObservableCollection<CustomControl.MultiEchoGraph.EchoPoint>();
			pingCount = 0;
			EchoGraphWindowSize = 100;
			logDir = "";
			// Identity quaternion, so the model starts unrotated until the first status arrives.
			modelOrientation = new Quaternion(0, 0, 0, 1);
			offset = new Quaternion(Math.Sqrt(0.5), 0, 0, Math.Sqrt(0.5));
			// Reads Isa500.firmwareVersion, so it has to follow SetDevice.
			this.Tare3dModel(true);
			// NewInfoReceived replaces Children[0] on each status, so this group must hold exactly
			// this one rotation at index 0.
			ModelTransform = new Transform3DGroup();
			ModelTransform.Children.Add(new RotateTransform3D(new QuaternionRotation3D(modelOrientation)));

			ShowConnectionCmd = new RelayCommand(p => this.ShowConnectionPage());
			PingCmd = new RelayCommand(p => Isa500.Ping());
			ClrChartCmd = new RelayCommand(p => this.ClearChart());
			ShowSettingsCmd = new RelayCommand(p => this.ShowSettingsPage());
			ViewOptionsCmd = new RelayCommand(p => this.ShowViewOptionsPage());
			// Closing a child page also saves the visibility flags, which may have just been
			// changed on the view-options page.
			CloseCmd = new RelayCommand(p =>
			{
				ChildView = null;
				this.EncodeViewOptions();
			});
			TareCmd = new RelayCommand(p => this.Tare3dModel(false));
			UnTareCmd = new RelayCommand(p => this.Tare3dModel(true));
			ImuTestCmd = new RelayCommand(p => this.ShowImuTest());
			SerialOutCmd = new RelayCommand(p => this.ShowSerialOut());

			this.ClearChart();
			HasAHRS = true;
			ImuTestVis = seaView.ConfigMgr.AllowImuScreen;
			UseFeet = false;
			// Str1 carries the range line and Str2 the heading/pitch/roll line, each enabled
			// separately in NewInfoReceived.
			serialOut = new StrOutViewModel("$ISRNG,r.rrr,M*xx<CR><LF>", "$ISHPR,h.h,p.p,r.r*xx<CR><LF>");
		}

		private void ShowImuTest()
		{
			AhrsTestViewModel ahrsTest = new AhrsTestViewModel(Isa500.ahrs);
			ahrsTest.SetView = new BaseViewModel.SetViewDelegate(this.SetChildView);
			ChildView = ahrsTest.View;
		}

		private void ShowSerialOut()
		{
			serialOut.SetView = new BaseViewModel.SetViewDelegate(this.SetChildView);
			ChildView = serialOut.View;
		}

		/// <summary>
		/// Set the tare orientation of the 3D model
		/// </summary>
		/// <param name="remove">True to remove the tare and use the default orientation</param>
		private void Tare3dModel(bool remove = false)
		{
			// With remove true, firmware that is non-zero and below 384 gets the fixed quaternion
			// (0.5, 0.5, 0.5, 0.5); any other value, including 0, uses offset. With remove false,
			// the current orientation becomes the reference: tare is conj(m·o), so tare·m·o is the
			// identity for unit quaternions and the model is drawn level at that moment.
			if (remove)
			{
				if (Isa500.firmwareVersion != 0 && Isa500.firmwareVersion < 384)
				{
					tare = new Quaternion(0.5, 0.5, 0.5, 0.5);
				}
				else
				{
					tare = offset;
				}
			}
			else
			{
				tare = modelOrientation * offset;
			}
			// For a unit quaternion the conjugate is its inverse, which is why tare is stored
			// conjugated.
			tare.Conjugate();
		}

		public override void SetDevice(int idx, GarvotorDevice device)
		{
			// Null and non-ISA500 devices are ignored. Close runs first so the previous device's
			// handlers are removed before the new device's are added.
			if (device != null && device is ISA500Device)
			{
				this.Close();
				Isa500 = device as ISA500Device;
				Isa500.targetPid = DevicePid.ISA500;
				Isa500.NewInfoReceived += this.NewInfoReceived;
				Isa500.ConnectionEvent += this.ConnectionEvent;
				// Turns on status polling with an interval of 100; each poll result comes back
				// through NewInfoReceived as a status update.
				Isa500.statusPoller.interval = 100;
				Isa500.statusPoller.enabled = true;
				Isa500.gps = seaView.ConfigMgr.gps;
			}
		}

		public override GarvotorDevice GetDevice(int idx)
		{
			if (idx == 0)
			{
				return Isa500;
			}
			return null;
		}

		public override void Close()
		{
			if (Isa500 != null)
			{
				Isa500.NewInfoReceived -= this.NewInfoReceived;
				Isa500.ConnectionEvent -= this.ConnectionEvent;
				// The device is disconnected only if this is its last counted use, since other
				// views may share it. Handlers are removed either way.
				if (seaView.ConfigMgr.CountDeviceUses(Isa500) <= 1)
				{
					Isa500.Disconnect();
				}
				Isa500 = null;
			}
		}

		/// <summary>
		/// On connect, settings are requested. Firmware below 384 switches offset to identity and
		/// resets the tare. For non-zero firmware that tare becomes the fixed quaternion; for
		/// firmware 0 it becomes identity.
		/// </summary>
		private void ConnectionEvent(bool connected)
		{
			if (connected)
			{
				Isa500.GetSettings();
				if (Isa500.firmwareVersion < 384)
				{
					offset = new Quaternion(0, 0, 0, 1);
					this.Tare3dModel(true);
				}
			}
		}

		private void ShowConnectionPage()
		{
			vm = new ConnectionViewModel(this, 0, false);
			vm.SetView = new BaseViewModel.SetViewDelegate(this.SetChildView);
			ChildView = vm.View;
		}

		private void ShowSettingsPage()
		{
			vm = new ISA500SettingsViewModel(Isa500);
			vm.SetView = new BaseViewModel.SetViewDelegate(this.SetChildView);
			ChildView = vm.View;
		}

		private void ShowViewOptionsPage()
		{
			ChildView = new ViewOptionsView(this);
		}

		/// <summary>
		/// Given to child view models as their SetView delegate. A child passing null returns to
		/// the main view.
		/// </summary>
		private void SetChildView(UIElement view)
		{
			vm = null;
			ChildView = view;
		}

		private void ClearChart()
		{
			MultiEchoGraph.Clear();
			DistanceGraph.Clear();
			pingCount = 0;
		}

		/// <summary>
		/// Handles each kind of device update. Status updates refresh the readouts, the model and
		/// the graphs; echo data rebuilds the multi-echo graph; settings refresh the heading
		/// offset.
		/// </summary>
		private void NewInfoReceived(ISA500Device.DataType dataType)
		{
			switch (dataType)
			{
				case ISA500Device.DataType.status:
					// The LED changes only when a new echo arrives, green if valid and red if not;
					// otherwise it keeps its last colour.
					if (Isa500.status.newEchoData)
					{
						if (Isa500.status.echoValid)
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
					if (UseFeet)
					{
						EchoDistance = string.Format("{0:0.000} ft", Isa500.status.echoTotalDistance / 2f * 3.28084);
					}
					else
					{
						EchoDistance = string.Format("{0:0.000} m", Isa500.status.echoTotalDistance / 2f);
					}
					// Correlation is scaled by energy, the same product used for each point in the
					// multi-echo graph.
					EchoCorrelation = Isa500.status.echoCorrolation * Isa500.status.echoEnergy;
					EchoEnergy = Isa500.status.echoEnergy;
					Temperature = Isa500.status.temperature;
					Pitch = Isa500.status.pitch;
					Roll = Isa500.status.roll;
					Heading = Isa500.status.heading;
					// Dial angles are mirrored: a heading of 30 gives 330 and a roll of 10 gives
					// 350.
					HeadingGraphic = 360f - Isa500.status.heading;
					RollGraphic = 360 - Roll;
					modelOrientation.W = Isa500.status.q0;
					modelOrientation.X = Isa500.status.q1;
					modelOrientation.Y = Isa500.status.q2;
					modelOrientation.Z = Isa500.status.q3;
					// Order matters with quaternions: offset turns the model first, then the
					// device orientation, then the tare reference is removed.
					ModelTransform.Children[0] = new RotateTransform3D(new QuaternionRotation3D(tare * modelOrientation * offset));

					if (Isa500.status.newEchoData)
					{
						if (Isa500.status.echoValid)
						{
							double distance = Isa500.status.echoTotalDistance / 2f;
							if (UseFeet)
							{
								distance *= 3.28084;
							}
							// Rounded to 2 places with banker's rounding, so 2.345 becomes 2.34.
							distance = Math.Round(distance, 2, MidpointRounding.ToEven);
							DistanceGraph.Add(new Point(pingCount, distance));
							// With the window size of 100, adding the 101st point removes the
							// oldest, and the graph always holds 100 points from then on.
							if (DistanceGraph.Count > EchoGraphWindowSize)
							{
								DistanceGraph.RemoveAt(0);
							}
							pingCount++;
							if (Logging)
							{
								Isa500.AddToLog();
							}
							Isa500.GetEchoData();
							if (serialOut.EnableStr1)
							{
								// The range line is always sent in metres with three decimals,
								// whatever UseFeet is set to.
								serialOut.SendData(serialOut.CreateNmeaData(string.Format("ISRNG,{0:0.000},M", Isa500.status.echoTotalDistance / 2f)));
							}
						}
						else if (serialOut.EnableStr1)
						{
							// An invalid echo still sends a range line, with 0.000 as the value.
							serialOut.SendData(serialOut.CreateNmeaData("ISRNG,0.000,M"));
						}
					}

					HasAHRS = Isa500.HasImuSensor;
					// Without an IMU the orientation readouts and model are hidden and no
					// heading/pitch/roll line is sent.
					if (!Isa500.HasImuSensor)
					{
						HeadingVisible = false;
						PitchVisible = false;
						RollVisible = false;
						ModelVisible = false;
					}
					else if (serialOut.EnableStr2)
					{
						serialOut.SendData(serialOut.CreateNmeaData(string.Format("ISHPR,{0:0.0},{1:0.0},{2:0.0}", Heading, Pitch, Roll)));
					}
					break;

				case ISA500Device.DataType.echoData:
					// Rebuilt from scratch on each update, so the graph shows only the latest set
					// of echoes.
					MultiEchoGraph.Clear();
					for (int i = 0; i < Isa500.echoData.Length; i++)
					{
						// Time of flight × speed of sound gives the round trip, so it is halved:
						// for example 0.01 × 1500 / 2 = 7.5.
						double echoDistance = Isa500.echoData[i].echoTotalTof * Isa500.settings.speedOfSound / 2f;
						if (UseFeet)
						{
							echoDistance *= 3.28084;
						}
						MultiEchoGraph.Add(new CustomControl.MultiEchoGraph.EchoPoint(echoDistance, Isa500.echoData[i].signalEnergy, Isa500.echoData[i].correlation * Isa500.echoData[i].signalEnergy));
					}
					break;

				case ISA500Device.DataType.settings:
					HeadingOffset = Isa500.settings.headingOffset;
					break;
			}
		}

		/// <summary>
		/// One bit per display: temperature 1, heading 2, pitch 4, roll 8, model 16, graph 32.
		/// Temperature and graph alone encode as 33.
		/// </summary>
		private void EncodeViewOptions()
		{
			viewOptions = 0;
			if (TemperatureVisible)
			{
				viewOptions |= 1;
			}
			if (HeadingVisible)
			{
				viewOptions |= 2;
			}
			if (PitchVisible)
			{
				viewOptions |= 4;
			}
			if (RollVisible)
			{
				viewOptions |= 8;
			}
			if (ModelVisible)
			{
				viewOptions |= 16;
			}
			if (GraphVisible)
			{
				viewOptions |= 32;
			}
		}

		public override void SetViewOptions(int options)
		{
			// Bits above 32 are masked off, so 65 leaves only bit 1 and shows only the
			// temperature.
			viewOptions = options & 63;
			TemperatureVisible = (viewOptions & 1) == 1;
			HeadingVisible = (viewOptions & 2) == 2;
			PitchVisible = (viewOptions & 4) == 4;
			RollVisible = (viewOptions & 8) == 8;
			ModelVisible = (viewOptions & 16) == 16;
			GraphVisible = (viewOptions & 32) == 32;
		}
	}
}
