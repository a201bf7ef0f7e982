/*
 * Lets the user view and edit an ISD4000 device's settings in a paged view. The constructor
 * creates the view, subscribes to the device's NewInfoReceived event and asks the device for its
 * settings. Each settings reply is then copied into bindable properties whose setters raise change
 * notifications for the view, while word length and stop bits are derived from combo-box indices.
 * SetSettings and SaveSetingsFile both rebuild a settings object from those properties through
 * ReadUiSettings, so what is sent or saved is whatever the view currently shows. Interrogation and
 * tare strings pass between device and view through DecodeBinStr and EncodeStringToBin, which turn
 * control characters into angle-bracket tags and back, and Close unsubscribes from the device.
 */
using GARVOTOR.Devices;
using MVVM;
using System;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Windows.Input;

namespace UI.ISD4000
{
    public class ISD4000SettingsViewModel : BaseViewModel
    {
        /// <summary>
        /// Device whose settings are edited; it is set once in the constructor and used by every
        /// command, and its settings object is the starting point for ReadUiSettings.
        /// </summary>
        GARVOTOR.Devices.ISD4000Device isd4000;

        // interface for the UI for parameters that need extra parsing in ISD4000SettingsView.
        int _wordLengthComboBox;
        /// <summary>
        /// Selected index of the word-length combo box; WordLength is derived from it as index + 5,
        /// so index 0 means 5 data bits and index 3 means 8.
        /// </summary>
        public int WordLengthComboBox
        {
            get { return _wordLengthComboBox; }
            set
            {
                // Assigning the same value returns early so no change notification is raised; most
                // setters below follow the same pattern.
                if (_wordLengthComboBox == value)
                {
                    return;
                }
                _wordLengthComboBox = value;
                // The name passed must match the property name exactly, or bindings on this
                // property are not refreshed.
                NotifyPropertyChanged("WordLengthComboBox");
            }
        }
        int _stopBitsComboBox;
        /// <summary>
        /// Selected index of the stop-bits combo box; StopBits is index + 1, so index 0 is one stop
        /// bit and index 1 is two.
        /// </summary>
        public int StopBitsComboBox
        {
            get { return _stopBitsComboBox; }
            set
            {
                if (_stopBitsComboBox == value)
                {
                    return;
                }
                _stopBitsComboBox = value;
                NotifyPropertyChanged("StopBitsComboBox");
            }
        }
        int _settingsPageIndex;
        /// <summary>
        /// Current page of the paged settings view; NextCmd and PrevCmd change it, and their
        /// can-execute checks keep it between 0 and 1, or 0 and 2 when enableAhrsSettings is set.
        /// </summary>
        public int SettingsPageIndex
        {
            get { return _settingsPageIndex; }
            set
            {
                if (_settingsPageIndex == value)
                {
                    return;
                }
                _settingsPageIndex = value;
                NotifyPropertyChanged("SettingsPageIndex");
            }
        }

        #region Backing Fields
        /// <summary>
        /// Baud rate is held as text so it can match an entry of Baudrates; ReadUiSettings parses
        /// it back to an int.
        /// </summary>
        string _baudrate;
        int _parity, _wordLength, _stopBits, _serialMode;
        float _headingOffset, _pitchOffset, _rollOffset;
        bool _inertialMode, _orientationHorizontal, _orientationInverted;
        bool _depthUseAutoInterval, _depthUseString;
        /// <summary>
        /// Output rate per second as shown to the user; the device holds a period in milliseconds,
        /// and NewInfoReceived and ReadUiSettings convert between the two.
        /// </summary>
        float _depthAutoInterval;
        /// <summary>
        /// Interrogation and tare strings hold the tagged text made by DecodeBinStr, not the raw
        /// device characters.
        /// </summary>
        string _depthInterrogationStr;
        bool _ahrsUseAutoInterval, _ahrsUseString;
        float _ahrsAutoInterval;
        string _ahrsInterrogationStr;
        /// <summary>
        /// Index into DepthOutputStr or AhrsOutputStr, which also equals the output string ID that
        /// is sent back to the device.
        /// </summary>
        int _selectedDepthOutputStr;
        int _selectedAhrsOutputStr;
        bool _tareUseString;
        string _tareStr;
        float _depthTare, _depthOffset, _latitude;
        #endregion

        #region Getter/Setters


        // Serial Settings
        public string Baudrate
        {
            get { return _baudrate; }
            set
            {
                if (_baudrate == value)
                {
                    return;
                }
                _baudrate = value;
                NotifyPropertyChanged("Baudrate");
            }
        }
        /// <summary>
        /// Holds the device's SerialParity value as an int; ReadUiSettings casts it back to the
        /// enum.
        /// </summary>
        public int Parity
        {
            get { return _parity; }
            set
            {
                if (_parity == value)
                {
                    return;
                }
                _parity = value;
                NotifyPropertyChanged("Parity");
            }
        }
        /// <summary>
        /// The getter recomputes the value from the combo box on every read instead of trusting
        /// _wordLength, so the combo box is the only source; combo index 3 returns 8.
        /// </summary>
        public int WordLength
        {
            get
            {
                _wordLength = WordLengthComboBox + 5;
                return _wordLength;
            }
            // No notification is raised here; the change reaches the view through
            // WordLengthComboBox, so a device value of 8 selects index 3.
            set
            {
                _wordLength = value;
                WordLengthComboBox = _wordLength - 5;
            }
        }
        public int StopBits
        {
            get
            {
                _stopBits = StopBitsComboBox + 1;
                return _stopBits;
            }
            // Like WordLength, this notifies only through the combo-box property; a device value
            // of 2 selects index 1.
            set
            {
                _stopBits = value;
                StopBitsComboBox = _stopBits - 1;
            }
        }
        /// <summary>
        /// Holds the device's SerialMode enum value as an int; ReadUiSettings casts it back.
        /// </summary>
        public int SerialMode
        {
            get { return _serialMode; }
            set
            {
                if (_serialMode == value)
                {
                    return;
                }
                _serialMode = value;
                NotifyPropertyChanged("SerialMode");
            }
        }
        // Offset Settings
        public float HeadingOffset
        {
            // Unlike most setters here, the three offset setters notify on every assignment, even
            // when the value is unchanged.
            get { return _headingOffset; }
            set
            {
                _headingOffset = value;
                NotifyPropertyChanged("HeadingOffset");
            }
        }
        public float PitchOffset
        {
            get { return _pitchOffset; }
            set
            {
                _pitchOffset = value;
                NotifyPropertyChanged("PitchOffset");
            }
        }
        public float RollOffset
        {
            get { return _rollOffset; }
            set
            {
                _rollOffset = value;
                NotifyPropertyChanged("RollOffset");
            }
        }
        public bool InertialMode
        {
            get { return _inertialMode; }
            set
            {
                if (_inertialMode == value)
                {
                    return;
                }
                _inertialMode = value;
                NotifyPropertyChanged("InertialMode");
            }
        }
        public bool OrientationHorizontal
        {
            get { return _orientationHorizontal; }
            set
            {
                if (_orientationHorizontal == value)
                {
                    return;
                }
                _orientationHorizontal = value;
                NotifyPropertyChanged("OrientationHorizontal");
            }
        }
        public bool OrientationInverted
        {
            get { return _orientationInverted; }
            set
            {
                if (_orientationInverted == value)
                {
                    return;
                }
                _orientationInverted = value;
                NotifyPropertyChanged("OrientationInverted");
            }
        }
        // Depth Output Settings
        public bool DepthUseAutoInterval
        {
            get { return _depthUseAutoInterval; }
            set
            {
                if (_depthUseAutoInterval == value)
                {
                    return;
                }
                _depthUseAutoInterval = value;
                NotifyPropertyChanged("DepthUseAutoInterval");
            }
        }
        public bool DepthUseString
        {
            get { return _depthUseString; }
            set
            {
                if (_depthUseString == value)
                {
                    return;
                }
                _depthUseString = value;
                NotifyPropertyChanged("DepthUseString");
            }
        }
        public float DepthAutoInterval
        {
            get { return _depthAutoInterval; }
            set
            {
                if (_depthAutoInterval == value)
                {
                    return;
                }
                _depthAutoInterval = value;
                NotifyPropertyChanged("DepthAutoInterval");
            }
        }
        public string DepthInterrogationStr
        {
            get { return _depthInterrogationStr; }
            set
            {
                if (_depthInterrogationStr == value)
                {
                    return;
                }
                _depthInterrogationStr = value;
                NotifyPropertyChanged("DepthInterrogationStr");
            }
        }
        public bool AhrsUseAutoInterval
        {
            get { return _ahrsUseAutoInterval; }
            set
            {
                if (_ahrsUseAutoInterval == value)
                {
                    return;
                }
                _ahrsUseAutoInterval = value;
                NotifyPropertyChanged("AhrsUseAutoInterval");
            }
        }
        public bool AhrsUseString
        {
            get { return _ahrsUseString; }
            set
            {
                if (_ahrsUseString == value)
                {
                    return;
                }
                _ahrsUseString = value;
                NotifyPropertyChanged("AhrsUseString");
            }
        }
        public float AhrsAutoInterval
        {
            get { return _ahrsAutoInterval; }
            set
            {
                if (_ahrsAutoInterval == value)
                {
                    return;
                }
                _ahrsAutoInterval = value;
                NotifyPropertyChanged("AhrsAutoInterval");
            }
        }
        public string AhrsInterrogationStr
        {
            get { return _ahrsInterrogationStr; }
            set
            {
                if (_ahrsInterrogationStr == value)
                {
                    return;
                }
                _ahrsInterrogationStr = value;
                NotifyPropertyChanged("AhrsInterrogationStr");
            }
        }
        public int SelectedDepthOutputStr
        {
            get { return _selectedDepthOutputStr; }
            set
            {
                if (_selectedDepthOutputStr == value)
                {
                    return;
                }
                _selectedDepthOutputStr = value;
                NotifyPropertyChanged("SelectedDepthOutputStr");
            }
        }
        public int SelectedAhrsOutputStr
        {
            get { return _selectedAhrsOutputStr; }
            set
            {
                if (_selectedAhrsOutputStr == value)
                {
                    return;
                }
                _selectedAhrsOutputStr = value;
                NotifyPropertyChanged("SelectedAhrsOutputStr");
            }
        }

        public bool TareUseString
        {
            get { return _tareUseString; }
            set
            {
                if (_tareUseString == value)
                {
                    return;
                }
                _tareUseString = value;
                NotifyPropertyChanged("TareUseString");
            }
        }

        public string TareStr
        {
            get { return _tareStr; }
            set
            {
                if (_tareStr == value)
                {
                    return;
                }
                _tareStr = value;
                NotifyPropertyChanged("TareStr");
            }
        }
        public float DepthTare
        {
            get { return _depthTare; }
            set
            {
                if (_depthTare == value)
                {
                    return;
                }
                _depthTare = value;
                NotifyPropertyChanged("DepthTare");
            }
        }
        public float DepthOffset
        {
            get { return _depthOffset; }
            set
            {
                if (_depthOffset == value)
                {
                    return;
                }
                _depthOffset = value;
                NotifyPropertyChanged("DepthOffset");
            }
        }
        public float Latitude
        {
            get { return _latitude; }
            set
            {
                if (_latitude == value)
                {
                    return;
                }
                _latitude = value;
                NotifyPropertyChanged("Latitude");
            }
        }
        /// <summary>
        /// Private auto-properties back the two output-string lists; NewInfoReceived replaces whole
        /// collections through the public setters so the view is told of the new list.
        /// </summary>
        ObservableCollection<string> _depthOutputStr { get; set; }
        public ObservableCollection<string> DepthOutputStr
        {
            get { return _depthOutputStr; }
            set
            {
                if (_depthOutputStr == value)
                {
                    return;
                }
                _depthOutputStr = value;
                NotifyPropertyChanged("DepthOutputStr");
            }
        }
        ObservableCollection<string> _ahrsOutputStr { get; set; }
        public ObservableCollection<string> AhrsOutputStr
        {
            get { return _ahrsOutputStr; }
            set
            {
                if (_ahrsOutputStr == value)
                {
                    return;
                }
                _ahrsOutputStr = value;
                NotifyPropertyChanged("AhrsOutputStr");
            }
        }

        /// <summary>
        /// Fixed list of selectable baud rates, filled once in the constructor; it never raises a
        /// change notification.
        /// </summary>
        public ObservableCollection<string> Baudrates { get; set; }


        #endregion

        #region Commands
        public ICommand LoadSetingsFileCmd { get; set; }
        public ICommand SaveSetingsFileCmd { get; set; }
        public ICommand LoadDefaultCmd { get; set; }
        public ICommand BootloaderCmd { get; set; }
        public ICommand SetSettingsCmd { get; set; }
        public ICommand CloseCmd { get; set; }
        public ICommand ISD4000PressureCalCmd { get; set; }
        public ICommand ISD4000TemperatureCalCmd { get; set; }
        public ICommand MagCalibrateCmd { get; set; }
        public ICommand TareCmd { get; set; }
        public ICommand ZeroGyroBiasCmd { get; set; }
        public ICommand NextCmd { get; set; }
        public ICommand PrevCmd { get; set; }
        #endregion

        /// <summary>
        /// Creates the view before wiring the device, then subscribes to NewInfoReceived before
        /// requesting settings, so the reply to GetSettings can reach this view model.
        /// </summary>
        public ISD4000SettingsViewModel(GARVOTOR.Devices.ISD4000Device device)
        {
            View = new ISD4000SettingsView(this);
            isd4000 = device;

            // Catching when new Setting data is received from the device. aka, replacing the settings.
            isd4000.NewInfoReceived += NewInfoReceived;

            // Auto-send a request for the settings to the device
            isd4000.GetSettings();


            // Commands for the UI for command buttons
            SettingsPageIndex = 0;
            // LoadDefaultCmd and TareCmd call the device directly; the other buttons go through
            // methods of this class.
            LoadSetingsFileCmd = new RelayCommand(p => LoadSetingsFile());
            SaveSetingsFileCmd = new RelayCommand(p => SaveSetingsFile());
            LoadDefaultCmd = new RelayCommand(p => isd4000.LoadDefaultSettings());
            BootloaderCmd = new RelayCommand(p => ShowBootLoad());
            SetSettingsCmd = new RelayCommand(p => SetSettings());
            CloseCmd = new RelayCommand(p => Close());
            ISD4000PressureCalCmd = new RelayCommand(p => ShowPressureCal());
            ISD4000TemperatureCalCmd = new RelayCommand(p => ShowTemperatureCal());
            MagCalibrateCmd = new RelayCommand(p => ShowMagCal());
            TareCmd = new RelayCommand(p => isd4000.TareDepth());
            ZeroGyroBiasCmd = new RelayCommand(p => ShowGyroCal());
            // Next stays enabled up to page 2 only when the device has an IMU; otherwise page 1 is
            // the last. On page 1 with no IMU, 1 < 1 is false and Next is disabled.
            NextCmd = new RelayCommand(p => SettingsPageIndex++, c => enableAhrsSettings == true ? SettingsPageIndex < 2 : SettingsPageIndex < 1);
            // Disabled on page 0, so this command never moves the index below zero.
            PrevCmd = new RelayCommand(p => SettingsPageIndex--, c => SettingsPageIndex > 0);

            // Populating the output strings
            DepthOutputStr = new ObservableCollection<string>();
            // Both lists stay empty until the first settings reply fills them.
            AhrsOutputStr = new ObservableCollection<string>();


            // Baudrates
            Baudrates = new ObservableCollection<string>();
            // Every entry must parse as an int, because ReadUiSettings feeds the chosen text to
            // int.Parse.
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

            // Set after NextCmd is built, which still works because its can-execute lambda reads
            // the field each time it is evaluated.
            enableAhrsSettings = isd4000.HasImuSensor;
        }

        private void ShowBootLoad()
        {
            // The child view model is given this view model's SetView delegate, so it switches
            // views in the same host that shows this one.
            BootloaderViewModel vm = new BootloaderViewModel(isd4000);
            vm.SetView = SetView;
            SetView(vm.View);
        }
        private void ShowPressureCal()
        {
            var vm = new ISD4000PressureCalViewModel(isd4000);
            vm.SetView = SetView;
            SetView(vm.View);
        }
        private void ShowTemperatureCal()
        {
            var vm = new ISD4000TemperatureCalViewModel(isd4000);
            vm.SetView = SetView;
            SetView(vm.View);
        }
        private void ShowMagCal()
        {
            // Magnetometer and gyro calibration are given the device's ahrs member rather than the
            // device itself.
            var vm = new AHRS.MagCalViewModel(isd4000.ahrs);
            vm.SetView = SetView;
            SetView(vm.View);
        }
        private void ShowGyroCal()
        {
            var vm = new AHRS.GyroCalViewModel(isd4000.ahrs);
            vm.SetView = SetView;
            SetView(vm.View);
        }
        private void Close()
        {
            // Unhook from the isd4000 since we're finished with it
            isd4000.NewInfoReceived -= NewInfoReceived;
            SetView(null);
        }

        /// <summary>
        /// True when the device reports an IMU sensor; it only gates how far NextCmd can page.
        /// </summary>
        bool enableAhrsSettings;
        // Handling when new Setting information is received from the device
        private void NewInfoReceived(ISD4000Device.DataType dataType)
        {
            // Runs for every data type the device reports; only full settings replies and tare
            // updates change anything, and all other types fall through to default.
            int i = 0;
            switch (dataType)
            {
                case ISD4000Device.DataType.loadedSettings:
                case ISD4000Device.DataType.settings:
                    // The baud rate becomes text so the view can match it against the Baudrates
                    // entries.
                    Baudrate = isd4000.settings.baudrate.ToString();
                    Parity = (int)isd4000.settings.parity;
                    // These go through the WordLength and StopBits setters, which move the
                    // combo-box indices: 8 data bits selects index 3, and 1 stop bit selects index
                    // 0.
                    WordLength = isd4000.settings.wordLength;
                    StopBits = isd4000.settings.stopBits;
                    SerialMode = (int)isd4000.settings.serialMode;
                    HeadingOffset = isd4000.settings.headingOffset;
                    PitchOffset = isd4000.settings.pitchOffset;
                    RollOffset = isd4000.settings.rollOffset;
                    InertialMode = isd4000.settings.inertialMode;
                    OrientationHorizontal = isd4000.settings.orientationHorizontal;
                    OrientationInverted = isd4000.settings.orientationInverted;
                    DepthUseAutoInterval = isd4000.settings.depthUseAutoInterval;
                    DepthUseString = isd4000.settings.depthUseString;
                    // The device period in milliseconds becomes a rate per second, so 250 ms gives
                    // 1000 / 250 = 4.0; ReadUiSettings reverses this.
                    DepthAutoInterval = 1000.0f / isd4000.settings.depthAutoIntervalMs;
                    // Raw characters are turned into tagged text for editing, so a trailing
                    // carriage return shows as <CR>.
                    DepthInterrogationStr = DecodeBinStr(isd4000.settings.depthInterrogationStr);
                    AhrsUseAutoInterval = isd4000.settings.ahrsUseAutoInterval;
                    AhrsUseString = isd4000.settings.ahrsUseString;
                    AhrsAutoInterval = 1000.0f / isd4000.settings.ahrsAutoIntervalMs;
                    AhrsInterrogationStr = DecodeBinStr(isd4000.settings.ahrsInterrogationStr);
                    TareUseString = isd4000.settings.useTareString;
                    TareStr = DecodeBinStr(isd4000.settings.tareStr);

                    // New collections are built instead of clearing the old ones, so the public
                    // setters notify the view of the replaced lists.
                    DepthOutputStr = new ObservableCollection<string>();
                    AhrsOutputStr = new ObservableCollection<string>();

                    // Because of <=, the loop runs count + 1 times, so a count of 3 yields IDs 0
                    // to 3. IDs past the known descriptions get a placeholder: with 2
                    // descriptions, IDs 2 and 3 show the update text.
                    for (i = 0; i <= isd4000.settings.depthOutputStrCount; i++)
                    {
                        if (i < isd4000.outputString.Length)
                        {
                            DepthOutputStr.Add("ID " + i + ": " + isd4000.outputString[i]);
                        }
                        else
                        {
                            DepthOutputStr.Add("ID " + i + ": Update software for description");
                        }
                    }
                    
                    for (i = 0; i <= isd4000.settings.ahrsOutputStrCount; i++)
                    {
                        if (i < isd4000.ahrsOutputString.Length)
                        {
                            AhrsOutputStr.Add("ID " + i + ": " + isd4000.ahrsOutputString[i]);
                        }
                        else
                        {
                            AhrsOutputStr.Add("ID " + i + ": Update software for description");
                        }
                    }
                    // The selections are set after the lists are rebuilt, so each index refers to
                    // the new entries.
                    SelectedDepthOutputStr = isd4000.settings.depthOutputStr;
                    SelectedAhrsOutputStr = isd4000.settings.ahrsOutputStr;
                    DepthTare = isd4000.settings.depthTare;
                    DepthOffset = isd4000.settings.depthOffset;
                    Latitude = isd4000.settings.latitude;

                    break;
                case ISD4000Device.DataType.tareUpdated:
                    // A tare reply refreshes only the tare value and leaves every other field the
                    // user is editing as it is.
                    DepthTare = isd4000.settings.depthTare;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Sends the edited settings first and then closes, so the view model stops listening to
        /// the device once the send call returns.
        /// </summary>
        private void SetSettings()
        {
            // Send the settings down to the device
            isd4000.SetSettings(ReadUiSettings(), true);
            // Close the window, unhooking from the device
            Close();
        }
        private GARVOTOR.Devices.ISD4000Device.Settings ReadUiSettings()
        {
            // Starts from the device's last known settings, so any field not assigned below keeps
            // its device value.
            ISD4000Device.Settings settings = isd4000.settings;
            // Blank baud text falls back to 9600; non-blank text goes through int.Parse, which
            // throws FormatException on non-numeric input.
            settings.baudrate = 9600;
            if (!string.IsNullOrWhiteSpace(Baudrate))
            {
                settings.baudrate = int.Parse(Baudrate);
            }
            settings.parity = (ISD4000Device.Settings.SerialParity)Parity;
            settings.wordLength = WordLength;
            settings.stopBits = StopBits;
            settings.serialMode = (ISD4000Device.Settings.SerialMode)SerialMode;
            settings.headingOffset = HeadingOffset;
            settings.pitchOffset = PitchOffset;
            settings.rollOffset = RollOffset;
            settings.inertialMode = InertialMode;
            settings.orientationHorizontal = OrientationHorizontal;
            settings.orientationInverted = OrientationInverted;
            settings.depthUseAutoInterval = DepthUseAutoInterval;
            settings.depthUseString = DepthUseString;
            // Converts the rate per second back to milliseconds, truncated: 4 gives 250 and 3
            // gives 333. A rate of zero or less stores 0 instead of dividing.
            if (DepthAutoInterval > 0)
            {
                settings.depthAutoIntervalMs = (int)(1000.0f / DepthAutoInterval);
            }
            else
            {
                settings.depthAutoIntervalMs = 0;
            }

            // EncodeStringToBin returns null for a null field or for any malformed tag; either way
            // an empty string is stored, so one bad tag empties the whole string.
            string s = EncodeStringToBin(DepthInterrogationStr);
            if (s == null)
            {
                s = "";
            }
            settings.depthInterrogationStr = s;

            settings.ahrsUseAutoInterval = AhrsUseAutoInterval;
            settings.ahrsUseString = AhrsUseString;

            // Same conversion as the depth interval: 10 per second becomes 100 ms, and zero or
            // less becomes 0.
            if (AhrsAutoInterval > 0)
            {
                settings.ahrsAutoIntervalMs = (int)(1000.0f / AhrsAutoInterval);
            }
            else
            {
                settings.ahrsAutoIntervalMs = 0;
            }
            s = EncodeStringToBin(AhrsInterrogationStr);
            if (s == null)
            {
                s = "";
            }
            settings.ahrsInterrogationStr = s;
            settings.useTareString = TareUseString;
            s = EncodeStringToBin(TareStr);
            if (s == null)
            {
                s = "";
            }
            settings.tareStr = s;
            settings.depthOutputStr = SelectedDepthOutputStr;
            settings.ahrsOutputStr = SelectedAhrsOutputStr;
            settings.depthTare = DepthTare;
            settings.depthOffset = DepthOffset;
            settings.latitude = Latitude;

            return settings;
        }

        /// <summary>
        /// Enum.IsDefined with a string matches member names exactly, so an unknown or differently
        /// cased name returns 0; otherwise the parsed member is converted to its integer value.
        /// </summary>
        private int GetEnumValue(Type enumType, string str)
        {
            if (!Enum.IsDefined(enumType, str))
            {
                return 0;
            }
            return Convert.ToInt32(Enum.Parse(enumType, str) as Enum);
        }

        /// <summary>
        /// Only hands the chosen path to the device; the fields on screen change only if the device
        /// then raises NewInfoReceived, which treats loadedSettings like settings.
        /// </summary>
        private void LoadSetingsFile()
        {
            // Configure open file dialog box
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.DefaultExt = ".xml";
            dlg.Filter = "xml File (*.xml)|*.xml";
            // Show open file dialog box
            bool? result = dlg.ShowDialog();
            // Process open file dialog box results
            if (result == true)
            {
                // Do the actual reading
                isd4000.LoadSettingFromFile(dlg.FileName);
            }
        }
        /// <summary>
        /// Saves what the view currently shows, through ReadUiSettings, not the device's last
        /// reported settings.
        /// </summary>
        private void SaveSetingsFile()
        {
            // Create SaveFileDialog
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.DefaultExt = ".xml";
            dlg.Filter = "xml File (*.xml)|*.xml";
            // The suggested name pads pn and sn to four digits, so 12 and 345 give "ISD4000
            // settings 0012-0345".
            dlg.FileName = "ISD4000 settings " + isd4000.pn.ToString("0000") + "-" + isd4000.sn.ToString("0000");
            // Display SaveFileDialog by calling ShowDialog method
            bool? result = dlg.ShowDialog();
            // Process save file dialog box results
            if (result == true)
            {
                // Do the actual saving
                isd4000.SaveSettingToFile(dlg.FileName, ReadUiSettings());
            }
        }

        /// <summary>
        /// Turns raw device bytes into editable text. Printable ASCII from space to tilde, but
        /// '&lt;', passes through, carriage return and line feed become &lt;CR&gt; and &lt;LF&gt;, and any other
        /// character becomes its numeric code in angle brackets. For example, "A\r\n" plus char 3
        /// gives "A&lt;CR&gt;&lt;LF&gt;&lt;3&gt;". EncodeStringToBin reverses this, so the two
        /// formats must stay in step.
        /// </summary>
        string DecodeBinStr(string str)
        {
            // Null input comes back as null rather than as an empty string.
            if (str == null)
            {
                return null;
            }
            string result = "";
            for (int i = 0; i < str.Length; i++)
            {
                // '<' would start a tag, so it is written as its code too.
                if (str[i] < ' ' || str[i] > '~' || str[i] == '<')
                {
                    string tag = null;
                    if (str[i] == '\r')
                    {
                        tag = "CR";
                    }
                    else if (str[i] == '\n')
                    {
                        tag = "LF";
                    }
                    else
                    {
                        try
                        {
                            // Convert.ToInt16 of a char gives its code, so char 200 becomes <200>
                            // and '<' becomes <60>; codes above 32767 overflow Int16 and end in
                            // the catch.
                            tag = Convert.ToInt16(str[i]).ToString();
                        }
                        catch
                        {
                            // An overflowing code yields the empty tag <>, which EncodeStringToBin
                            // cannot parse, so it returns null for that string.
                            tag = "";
                        }
                    }
                    result += "<" + tag + ">";
                }
                else
                {
                    // Printable characters other than '<', including '>', are copied unchanged.
                    result += str[i];
                }
            }
            return result;
        }
        /// <summary>
        /// Reverses DecodeBinStr. Text outside tags is copied, each &lt;number&gt; becomes the
        /// character with that code, and &lt;CR&gt; or &lt;LF&gt; in any letter case become 13 or
        /// 10. Any tag that is empty, unclosed, non-numeric or outside 0 to 255 makes the whole
        /// result null.
        /// </summary>
        string EncodeStringToBin(string str)
        {
            if (str == null)
            {
                return null;
            }
            string result = "";
            string intStr = "";
            for (int i = 0; i < str.Length; i++)
            {
                if (str[i] == '<')
                {
                    intStr = GetSection(str, i + 1);
                    // Skips the '<' and the tag body so that i rests on '>', and the loop's i++
                    // then moves past it: for "A<13>B", i goes from 1 to 4, then to 5 at 'B'.
                    i += intStr.Length + 1;
                    int val;
                    if (!int.TryParse(intStr, out val))
                    {
                        // -1 marks a tag name that is neither a number nor CR or LF, so the range
                        // check below rejects it.
                        val = -1;
                        switch (intStr.ToLower())
                        {
                            case "cr":
                                val = 13;
                                break;
                            case "lf":
                                val = 10;
                                break;
                            default:
                                break;
                        }
                    }
                    // Only byte values are accepted: <255> works, but <256> or <-1> makes the
                    // method return null.
                    if (val >= 0 && val <= 255)
                    {
                        result += Convert.ToChar(val);
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    // Characters outside tags, including a stray '>', are copied as they are.
                    result += str[i];
                }
            }
            return result;
        }
        /// <summary>
        /// Collects characters from index up to the first '&gt;'; with no '&gt;' it returns empty,
        /// so to EncodeStringToBin an unclosed tag looks the same as &lt;&gt;.
        /// </summary>
        string GetSection(string str, int index)
        {
            string result = "";
            for (int i = index; i < str.Length; i++)
            {
                if (str[i] == '>')
                {
                    return result;
                }
                result += str[i];
            }
            return string.Empty;
        }
    }
}
