/*
 * Edits an ISA500 device's settings in a paged form and writes them back to the device or to an
 * XML file. The constructor subscribes to the device's NewInfoReceived event and requests its
 * settings; each settings or loaded-settings event copies the device values into the bindable
 * properties, converting units and combo indexes on the way. ReadUiSettings runs the reverse
 * conversion into a Settings value, which SetSettings sends to the device and SaveSetingsFile
 * writes to disk. The two interrogation strings are shown with control characters as angle-bracket
 * tags by DecodeBinStr, and EncodeStringToBin turns the tags back into characters before they are
 * stored. Child view models for bootloader and calibration take over the view through SetView, and
 * Close detaches from the device.
 */
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using GARVOTOR.Devices;
using static GARVOTOR.Devices.ISA500Device;


namespace UI.ISA500
{
    /// <summary>
    /// Holds the form state in change-notifying properties. Most setters return early when the
    /// value is unchanged, so assigning a field's current value raises no PropertyChanged.
    /// </summary>
    public class ISA500SettingsViewModel : MVVM.BaseViewModel
    {
        // command properties
        public ISA500Device isa500 { get; set; }
        /// <summary>
        /// Fixed list of baud rate choices, filled in the constructor as text because Baudrate is a
        /// string; ReadUiSettings parses it back to an int.
        /// </summary>
        public ObservableCollection<string> Baudrates { get; set; }
        public ICommand LoadSetingsFileCmd { get; set; }
        public ICommand SaveSetingsFileCmd { get; set; }
        public ICommand LoadDefaultCmd { get; set; }
        public ICommand MagCalibrateCmd { get; set; }
        public ICommand ZeroGyroBiasCmd { get; set; }
        public ICommand BootloaderCmd { get; set; }
        public ICommand SetSettingsCmd { get; set; }
        public ICommand CloseCmd { get; set; }
        public ICommand NextCmd { get; set; }
        public ICommand PrevCmd { get; set; }
        
        // For description see ISA500Device.Settings members
        private int _wordLengthComboBox;
        /// <summary>
        /// Combo index for the word length. WordLength derives from it as index + 5, so index 0 is
        /// 5 bits and index 3 is 8 bits.
        /// </summary>
        public int WordLengthComboBox { get { return _wordLengthComboBox; } set { if (_wordLengthComboBox == value) { return; } _wordLengthComboBox = value; NotifyPropertyChanged("WordLengthComboBox"); } }

        private int _stopBitsComboBox;
        public int StopBitsComboBox { get { return _stopBitsComboBox; } set { if (_stopBitsComboBox == value) { return; } _stopBitsComboBox = value; NotifyPropertyChanged("StopBitsComboBox"); } }

        private int _settingsPageIndex;
        public int SettingsPageIndex { get { return _settingsPageIndex; } set { if (_settingsPageIndex == value) { return; } _settingsPageIndex = value; NotifyPropertyChanged("SettingsPageIndex"); } }

        private string _baudrate;
        public string Baudrate { get { return _baudrate; } set { if (_baudrate == value) { return; } _baudrate = value; NotifyPropertyChanged("Baudrate"); } }

        private int _parity;
        public int Parity { get { return _parity; } set { if (_parity == value) { return; } _parity = value; NotifyPropertyChanged("Parity"); } }

        private int _wordLength;
        /// <summary>
        /// Has no backing state of its own: the getter recomputes from WordLengthComboBox, and the
        /// setter stores value - 5 there, so notification comes from WordLengthComboBox. Setting 8
        /// gives combo index 3.
        /// </summary>
        public int WordLength { get { _wordLength = WordLengthComboBox + 5; return _wordLength; } set { _wordLength = value; WordLengthComboBox = _wordLength - 5; } }

        private int _stopBits;
        /// <summary>
        /// Works like WordLength with an offset of 1: StopBits 1 maps to combo index 0 and 2 maps
        /// to index 1.
        /// </summary>
        public int StopBits { get { _stopBits = StopBitsComboBox + 1; return _stopBits; } set { _stopBits = value; StopBitsComboBox = _stopBits - 1; } }

        private int _serialMode;
        public int SerialMode { get { return _serialMode; } set { if (_serialMode == value) { return; } _serialMode = value; NotifyPropertyChanged("SerialMode"); } }

        private float _speedOfSound;
        /// <summary>
        /// SpeedOfSound, TxPulseWidthUs and TxPulseAmplitude all feed SetMinRangeLimit, so changing
        /// any of them recomputes MinRangeLimit before its own notification is raised.
        /// </summary>
        public float SpeedOfSound { get { return _speedOfSound; } set { if (_speedOfSound == value) { return; } _speedOfSound = value; SetMinRangeLimit(); NotifyPropertyChanged("SpeedOfSound"); } }

        private float _minRange;
        public float MinRange { get { return _minRange; } set { if (_minRange == value) { return; } _minRange = value; NotifyPropertyChanged("MinRange"); } }

        private float _maxRange;
        public float MaxRange { get { return _maxRange; } set { if (_maxRange == value) { return; } _maxRange = value; NotifyPropertyChanged("MaxRange"); } }

        private float _distanceOffset;
        public float DistanceOffset { get { return _distanceOffset; } set { if (_distanceOffset == value) { return; } _distanceOffset = value; NotifyPropertyChanged("DistanceOffset"); } }

        private float _frequency;
        public float Frequency { get { return _frequency; } set { if (_frequency == value) { return; } _frequency = value; NotifyPropertyChanged("Frequency"); } }

        private int _txPulseWidthUs;
        public int TxPulseWidthUs { get { return _txPulseWidthUs; } set { if (_txPulseWidthUs == value) { return; } _txPulseWidthUs = value; SetMinRangeLimit(); NotifyPropertyChanged("TxPulseWidthUs"); } }

        private int _txPulseAmplitude;
        public int TxPulseAmplitude { get { return _txPulseAmplitude; } set { if (_txPulseAmplitude == value) { return; } _txPulseAmplitude = value; SetMinRangeLimit(); NotifyPropertyChanged("TxPulseAmplitude"); } }

        private int _echoAnalyseMode;
        public int EchoAnalyseMode { get { return _echoAnalyseMode; } set { if (_echoAnalyseMode == value) { return; } _echoAnalyseMode = value; NotifyPropertyChanged("EchoAnalyseMode"); } }

        private int _detectionMode;
        public int DetectionMode { get { return _detectionMode; } set { if (_detectionMode == value) { return; } _detectionMode = value; NotifyPropertyChanged("DetectionMode"); } }

        private float _correlationThreasholdLow;
        public float CorrelationThreasholdLow { get { return _correlationThreasholdLow; } set { if (_correlationThreasholdLow == value) { return; } _correlationThreasholdLow = value; NotifyPropertyChanged("CorrelationThreasholdLow"); } }

        private float _correlationThreasholdHigh;
        public float CorrelationThreasholdHigh { get { return _correlationThreasholdHigh; } set { if (_correlationThreasholdHigh == value) { return; } _correlationThreasholdHigh = value; NotifyPropertyChanged("CorrelationThreasholdHigh"); } }

        private float _headingOffset;
        /// <summary>
        /// The three offset setters have no equality check, so they raise PropertyChanged on every
        /// assignment, even one with an unchanged value.
        /// </summary>
        public float HeadingOffset { get { return _headingOffset; } set { _headingOffset = value; NotifyPropertyChanged("HeadingOffset"); } }

        private float _pitchOffset;
        public float PitchOffset { get { return _pitchOffset; } set { _pitchOffset = value; NotifyPropertyChanged("PitchOffset"); } }

        private float _rollOffset;
        public float RollOffset { get { return _rollOffset; } set { _rollOffset = value; NotifyPropertyChanged("RollOffset"); } }

        private bool _useOrientationCorrection;
        public bool UseOrientationCorrection { get { return _useOrientationCorrection; } set { if (_useOrientationCorrection == value) { return; } _useOrientationCorrection = value; NotifyPropertyChanged("UseOrientationCorrection"); } }

        private bool _orientationHorizontal;
        public bool OrientationHorizontal { get { return _orientationHorizontal; } set { if (_orientationHorizontal == value) { return; } _orientationHorizontal = value; NotifyPropertyChanged("OrientationHorizontal"); } }

        private bool _orientationInverted;
        public bool OrientationInverted { get { return _orientationInverted; } set { if (_orientationInverted == value) { return; } _orientationInverted = value; NotifyPropertyChanged("OrientationInverted"); } }

        private bool _useMaxValueOnMissedPing;
        public bool UseMaxValueOnMissedPing { get { return _useMaxValueOnMissedPing; } set { if (_useMaxValueOnMissedPing == value) { return; } _useMaxValueOnMissedPing = value; NotifyPropertyChanged("UseMaxValueOnMissedPing"); } }

        private bool _pingUseTrigger;
        public bool PingUseTrigger { get { return _pingUseTrigger; } set { if (_pingUseTrigger == value) { return; } _pingUseTrigger = value; NotifyPropertyChanged("PingUseTrigger"); } }

        private bool _pingTriggerEdge;
        public bool PingTriggerEdge { get { return _pingTriggerEdge; } set { if (_pingTriggerEdge == value) { return; } _pingTriggerEdge = value; NotifyPropertyChanged("PingTriggerEdge"); } }

        private bool _pingUseAutoInterval;
        public bool PingUseAutoInterval { get { return _pingUseAutoInterval; } set { if (_pingUseAutoInterval == value) { return; } _pingUseAutoInterval = value; NotifyPropertyChanged("PingUseAutoInterval"); } }

        private bool _pingUseString;
        public bool PingUseString { get { return _pingUseString; } set { if (_pingUseString == value) { return; } _pingUseString = value; NotifyPropertyChanged("PingUseString"); } }

        private float _pingAutoInterval;
        public float PingAutoInterval { get { return _pingAutoInterval; } set { if (_pingAutoInterval == value) { return; } _pingAutoInterval = value; NotifyPropertyChanged("PingAutoInterval"); } }

        private string _pingInterrogationStr;
        public string PingInterrogationStr { get { return _pingInterrogationStr; } set { if (_pingInterrogationStr == value) { return; } _pingInterrogationStr = value; NotifyPropertyChanged("PingInterrogationStr"); } }

        private bool _ahrsUseTrigger;
        public bool AhrsUseTrigger { get { return _ahrsUseTrigger; } set { if (_ahrsUseTrigger == value) { return; } _ahrsUseTrigger = value; NotifyPropertyChanged("AhrsUseTrigger"); } }

        private bool _ahrsTriggerEdge;
        public bool AhrsTriggerEdge { get { return _ahrsTriggerEdge; } set { if (_ahrsTriggerEdge == value) { return; } _ahrsTriggerEdge = value; NotifyPropertyChanged("AhrsTriggerEdge"); } }

        private bool _ahrsUseAutoInterval;
        public bool AhrsUseAutoInterval { get { return _ahrsUseAutoInterval; } set { if (_ahrsUseAutoInterval == value) { return; } _ahrsUseAutoInterval = value; NotifyPropertyChanged("AhrsUseAutoInterval"); } }

        private bool _ahrsUseString;
        public bool AhrsUseString { get { return _ahrsUseString; } set { if (_ahrsUseString == value) { return; } _ahrsUseString = value; NotifyPropertyChanged("AhrsUseString"); } }

        private float _ahrsAutoInterval;
        public float AhrsAutoInterval { get { return _ahrsAutoInterval; } set { if (_ahrsAutoInterval == value) { return; } _ahrsAutoInterval = value; NotifyPropertyChanged("AhrsAutoInterval"); } }

        private string _ahrsInterrogationStr;
        public string AhrsInterrogationStr { get { return _ahrsInterrogationStr; } set { if (_ahrsInterrogationStr == value) { return; } _ahrsInterrogationStr = value; NotifyPropertyChanged("AhrsInterrogationStr"); } }

        private int _selectedPingOutputStr;
        public int SelectedPingOutputStr { get { return _selectedPingOutputStr; } set { if (_selectedPingOutputStr == value) { return; } _selectedPingOutputStr = value; NotifyPropertyChanged("SelectedPingOutputStr"); } }

        private int _selectedAhrsOutputStr;
        public int SelectedAhrsOutputStr { get { return _selectedAhrsOutputStr; } set { if (_selectedAhrsOutputStr == value) { return; } _selectedAhrsOutputStr = value; NotifyPropertyChanged("SelectedAhrsOutputStr"); } }
        
        private bool _aOutEnabled;
        public bool AOutEnabled { get { return _aOutEnabled; } set { if (_aOutEnabled == value) { return; } _aOutEnabled = value; NotifyPropertyChanged("AOutEnabled"); } }

        private bool _aOutModeCurrent;
        public bool AOutModeCurrent { get { return _aOutModeCurrent; } set { if (_aOutModeCurrent == value) { return; } _aOutModeCurrent = value; NotifyPropertyChanged("AOutModeCurrent"); } }

        private float _aOutMinRange;
        public float AOutMinRange { get { return _aOutMinRange; } set { if (_aOutMinRange == value) { return; } _aOutMinRange = value; NotifyPropertyChanged("AOutMinRange"); } }

        private float _aOutMaxRange;
        public float AOutMaxRange { get { return _aOutMaxRange; } set { if (_aOutMaxRange == value) { return; } _aOutMaxRange = value; NotifyPropertyChanged("AOutMaxRange"); } }

        private float _aOutMinVal;
        public float AOutMinVal { get { return _aOutMinVal; } set { if (_aOutMinVal == value) { return; } _aOutMinVal = value; NotifyPropertyChanged("AOutMinVal"); } }

        private float _aOutMaxVal;
        public float AOutMaxVal { get { return _aOutMaxVal; } set { if (_aOutMaxVal == value) { return; } _aOutMaxVal = value; NotifyPropertyChanged("AOutMaxVal"); } }
        
        private ObservableCollection<string> _pingOutputStr;
        public ObservableCollection<string> PingOutputStr { get { return _pingOutputStr; } set { if (_pingOutputStr == value) { return; } _pingOutputStr = value; NotifyPropertyChanged("PingOutputStr"); } }

        private ObservableCollection<string> _ahrsOutputStr;
        public ObservableCollection<string> AhrsOutputStr { get { return _ahrsOutputStr; } set { if (_ahrsOutputStr == value) { return; } _ahrsOutputStr = value; NotifyPropertyChanged("AhrsOutputStr"); } }

        /// <summary>
        /// Lowest allowed minimum range, written only by SetMinRangeLimit. In the constructor
        /// SpeedOfSound and the pulse values are assigned 0, which equals their defaults, so the
        /// limit stays 0 until one of them really changes.
        /// </summary>
        private float _minRangeLimit;
        public float MinRangeLimit { get { return _minRangeLimit; } set { if (_minRangeLimit == value) { return; } _minRangeLimit = value; NotifyPropertyChanged("MinRangeLimit"); } }

        private bool _v189;
        /// <summary>
        /// Set in the constructor from the device firmware version; like the offsets it notifies on
        /// every assignment.
        /// </summary>
        public bool V189 { get { return _v189; } set { _v189 = value; NotifyPropertyChanged("V189"); } }

        /// <summary>
        /// Holds the bootloader or magnetometer calibration view model while it is shown; Close
        /// clears it.
        /// </summary>
        private MVVM.BaseViewModel vm;
        /// <summary>
        /// True when the device has an IMU sensor; it allows NextCmd to reach one more settings
        /// page.
        /// </summary>
        private bool enableAhrsSettings;


        /// <summary>
        /// Takes a device, subscribes to its settings events and requests its settings. The form
        /// stays at the defaults set here until NewInfoReceived runs.
        /// </summary>
        public ISA500SettingsViewModel(ISA500Device device)
        {
            // Most defaults below equal the field defaults and so raise nothing. Baudrate "" and
            // the -1 values for SerialMode and the selections do change state; -1 is outside any
            // list's index range.
            Baudrate = "";
            Parity = 0;
            // Goes through the combo mapping: 8 gives WordLengthComboBox 3 and StopBits 1 gives
            // StopBitsComboBox 0.
            WordLength = 8;
            StopBits = 1;
            SerialMode = -1;
            SpeedOfSound = 0;
            MinRange = 0;
            MaxRange = 0;
            Frequency = 0;
            TxPulseWidthUs = 0;
            TxPulseAmplitude = 0;
            EchoAnalyseMode = 0;
            CorrelationThreasholdLow = 0;
            CorrelationThreasholdHigh = 0;
            HeadingOffset = 0;
            UseOrientationCorrection = false;
            OrientationHorizontal = false;
            OrientationInverted = false;
            UseMaxValueOnMissedPing = false;
            PingUseTrigger = false;
            PingTriggerEdge = false;
            PingUseAutoInterval = false;
            PingUseString = false;
            PingAutoInterval = 0;
            PingInterrogationStr = "";
            AhrsUseTrigger = false;
            AhrsTriggerEdge = false;
            AhrsUseAutoInterval = false;
            AhrsUseString = false;
            AhrsAutoInterval = 0;
            AhrsInterrogationStr = "";
            SelectedPingOutputStr = -1;
            SelectedAhrsOutputStr = -1;
            AOutEnabled = false;
            AOutModeCurrent = false;
            AOutMinRange = 0;
            AOutMaxRange = 0;
            AOutMinVal = 0;
            AOutMaxVal = 0;
            V189 = false;

            SettingsPageIndex = 0;
            // The view is created with this model before the device is attached, so any binding it
            // reads at creation sees the defaults above with isa500 still null.
            View = new ISA500SettingsView(this);

            isa500 = device;
            // Subscribing before GetSettings means a settings reply raised during or after that
            // call reaches NewInfoReceived.
            isa500.NewInfoReceived += NewInfoReceived;
            isa500.GetSettings();

            // V189 becomes true only when firmwareVersion is 393 or higher; below that it keeps
            // the false set above.
            if(isa500.firmwareVersion >= 393)
            {
                V189 = true;
            }

            // Read once here, so the page limit for NextCmd is fixed for the life of this model.
            enableAhrsSettings = isa500.HasImuSensor;

            // Commands
            LoadSetingsFileCmd = new MVVM.RelayCommand(p => LoadSetingsFile());
            SaveSetingsFileCmd = new MVVM.RelayCommand(p => SaveSetingsFile());
            LoadDefaultCmd = new MVVM.RelayCommand(p => isa500.LoadDefaultSettings());
            MagCalibrateCmd = new MVVM.RelayCommand(p => ShowMagCal());
            ZeroGyroBiasCmd = new MVVM.RelayCommand(p => ShowGyroCal());
            BootloaderCmd = new MVVM.RelayCommand(p => ShowBootLoad());
            SetSettingsCmd = new MVVM.RelayCommand(p => SetSettings());
            CloseCmd = new MVVM.RelayCommand(p => Close());
            // Next is allowed only while the index is below 3 with an IMU, or below 2 without one,
            // so the highest reachable page index is 3 or 2. Prev stops at 0.
            NextCmd = new MVVM.RelayCommand(p => SettingsPageIndex++, c => enableAhrsSettings ? SettingsPageIndex < 3 : SettingsPageIndex < 2);
            PrevCmd = new MVVM.RelayCommand(p => SettingsPageIndex--, c => SettingsPageIndex > 0);


            // Baudrates
            Baudrates = new ObservableCollection<string>();
            // Entries run from 300 to 115200, each double the one before except the step from
            // 38400 to 57600.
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

            PingOutputStr = new ObservableCollection<string>();
            AhrsOutputStr = new ObservableCollection<string>();



            // First fill of the output-string lists from every description the device object
            // knows. NewInfoReceived later rebuilds both lists to the counts the device reports.
            for (int i = 0; i < isa500.outputString.Length; i++)
            {
                PingOutputStr.Add("ID " + i.ToString() + ": " + isa500.outputString[i]);
            }

            for (int i = 0; i < isa500.ahrsOutputString.Length; i++)
            {
                AhrsOutputStr.Add("ID " + i.ToString() + ": " + isa500.ahrsOutputString[i]);
            }

            // Only logs the state; the view model is still built, and its fields keep their
            // defaults while no settings arrive.
            if (!isa500.connected)
            {
                isa500.Log.AddLine("Device not connected, can't read settings");
            }
        }

        /// <summary>
        /// Minimum range is pulse time in seconds times speed of sound times an amplitude factor,
        /// floored at 0.06. Example: 100 µs, 1500, amplitude 100 gives factor 1.1 + 0.9 = 2.0 and
        /// 0.00005 × 1500 × 2.0 = 0.15.
        /// </summary>
        private void SetMinRangeLimit()
        {
            // Factor grows linearly with amplitude: 1.1 at amplitude 0 and 1.1 + 0.009 per step.
            float transducerReductionF = 1.1f + 0.009f * TxPulseAmplitude;
            float calcMinRange = ((float)TxPulseWidthUs / 2000000) * SpeedOfSound * transducerReductionF;
            // The floor keeps the limit at 0.06 for short or zero pulses and a zero speed of
            // sound, which would otherwise give 0.
            if (calcMinRange < 0.06f) { calcMinRange = 0.06f; }
            MinRangeLimit = calcMinRange;
        }
       
        /// <summary>
        /// The child model gets this model's SetView so it can change the shown view itself; the
        /// child's view is then shown in place of this one.
        /// </summary>
        private void ShowBootLoad()
        {
            vm = new BootloaderViewModel(isa500);
            vm.SetView = SetView;
            SetView(vm.View);
        }

        private void ShowMagCal()
        {
            vm = new AHRS.MagCalViewModel(isa500.ahrs);
            vm.SetView = SetView;
            SetView(vm.View);
        }
        /// <summary>
        /// Same pattern as ShowMagCal, but the calibration model is held only in a local, so the vm
        /// field keeps whatever it held before.
        /// </summary>
        private void ShowGyroCal()
        {
            AHRS.GyroCalViewModel gyroCalVm = new AHRS.GyroCalViewModel(isa500.ahrs);
            gyroCalVm.SetView = SetView;
            SetView(gyroCalVm.View);
        }

        /// <summary>
        /// Releases the view and child model and hands a null view to SetView.
        /// </summary>
        private void Close()
        {
            View = null;
            vm = null;
            // The handler must be removed before isa500 is set to null, because that reference is
            // the only path to the event. After Close, commands that use isa500 have no device to
            // act on.
            isa500.NewInfoReceived -= NewInfoReceived;
            isa500 = null;
            SetView(null);
        }

        /// <summary>
        /// Reacts only to the settings and loadedSettings event types; other data types leave the
        /// form unchanged. Copies every device value into a property, converting units where the UI
        /// shows another scale.
        /// </summary>
        private void NewInfoReceived(DataType dataType)
        {
            if (dataType == DataType.loadedSettings || dataType == DataType.settings)
            {
                Baudrate = isa500.settings.baudrate.ToString();
                Parity = (int)isa500.settings.parity;
                // Goes through the WordLength and StopBits mappings, so the combo index properties
                // are what notify.
                WordLength = isa500.settings.wordLength;
                StopBits = isa500.settings.stopBits;
                SerialMode = (int)isa500.settings.serialMode;
                SpeedOfSound = isa500.settings.speedOfSound;
                MinRange = isa500.settings.minRange;
                MaxRange = isa500.settings.maxRange;
                DistanceOffset = isa500.settings.distanceOffset;
                // UI frequency is the device value divided by 1000: 500000 shows as 500, and
                // ReadUiSettings multiplies back by 1000.
                Frequency = isa500.settings.frequency / 1000f;
                TxPulseWidthUs = isa500.settings.txPulseWidthUs;
                TxPulseAmplitude = isa500.settings.txPulseAmplitude;
                EchoAnalyseMode = (int)isa500.settings.echoAnalyseMode;
                DetectionMode = (int)isa500.settings.detectionMode;
                CorrelationThreasholdLow = isa500.settings.correlationThreasholdLow;
                CorrelationThreasholdHigh = isa500.settings.correlationThreasholdHigh;
                HeadingOffset = isa500.settings.headingOffset;
                PitchOffset = isa500.settings.pitchOffset;
                RollOffset = isa500.settings.rollOffset;
                UseOrientationCorrection = isa500.settings.useTiltCorrection;
                OrientationHorizontal = isa500.settings.orientationHorizontal;
                OrientationInverted = isa500.settings.orientationInverted;
                UseMaxValueOnMissedPing = isa500.settings.useMaxValueOnMissedPing;
                PingUseTrigger = isa500.settings.pingUseTrigger;
                PingTriggerEdge = isa500.settings.pingTriggerEdge;
                PingUseAutoInterval = isa500.settings.pingUseAutoInterval;
                PingUseString = isa500.settings.pingUseString;
                // Converts a period in milliseconds to a per-second rate: 200 ms gives 5. A 0 ms
                // period gives float infinity, and ReadUiSettings turns that back into 0 ms, since
                // 1000 / infinity truncates to 0.
                PingAutoInterval = 1000f / isa500.settings.pingAutoIntervalMs;
                // Stored strings may hold control characters, so they are shown with tags such as
                // <CR> for editing.
                PingInterrogationStr = DecodeBinStr(isa500.settings.pingInterrogationStr);
                AhrsUseTrigger = isa500.settings.ahrsUseTrigger;
                AhrsTriggerEdge = isa500.settings.ahrsTriggerEdge;
                AhrsUseAutoInterval = isa500.settings.ahrsUseAutoInterval;
                AhrsUseString = isa500.settings.ahrsUseString;
                AhrsAutoInterval = 1000f / isa500.settings.ahrsAutoIntervalMs;
                AhrsInterrogationStr = DecodeBinStr(isa500.settings.ahrsInterrogationStr);
                // Both flags are cleared first and then set from the mode: off leaves both false,
                // current sets both true, and any other non-off mode sets only AOutEnabled.
                AOutModeCurrent = false;
                AOutEnabled = false;
                if(isa500.settings.aOutMode != Settings.AnalogueMode.off)
                {
                    AOutEnabled = true;
                    if(isa500.settings.aOutMode == Settings.AnalogueMode.current)
                        AOutModeCurrent = true;
                }
                AOutMinRange = isa500.settings.aOutMinRange;
                AOutMaxRange = isa500.settings.aOutMaxRange;
                AOutMinVal = isa500.settings.aOutMinVal;
                AOutMaxVal = isa500.settings.aOutMaxVal;

                // The lists are rebuilt in place; PingOutputStr and AhrsOutputStr are not
                // replaced, so no PropertyChanged is raised for them.
                PingOutputStr.Clear();
                AhrsOutputStr.Clear();

                // The loop uses <=, so a count of N gives N + 1 entries, IDs 0 to N. With a count
                // of 5 and four known descriptions, IDs 0–3 get descriptions and IDs 4 and 5 get
                // the placeholder text.
                for (int i = 0; i <= isa500.settings.pingOutputStrCount; i++)
                {
                    if(i < isa500.outputString.Length)
                    {
                        PingOutputStr.Add("ID " + i.ToString() + ": " + isa500.outputString[i]);
                    } 
                    else
                    {
                        PingOutputStr.Add("ID " + i.ToString() + ": Update software for description");

                    }
                }
                for (int i = 0; i <= isa500.settings.ahrsOutputStrCount; i++)
                {
                    if (i < isa500.ahrsOutputString.Length)
                    {
                        AhrsOutputStr.Add("ID " + i.ToString() + ": " + isa500.ahrsOutputString[i]);
                    }
                    else
                    {
                        AhrsOutputStr.Add("ID " + i.ToString() + ": Update software for description");

                    }
                }

                // Set after both lists are rebuilt, so each index refers to the new entries.
                SelectedPingOutputStr = isa500.settings.pingOutputStr;
                SelectedAhrsOutputStr = isa500.settings.ahrsOutputStr;
            }
        }

        /// <summary>
        /// Sends the form values to the device and then closes; the meaning of the true flag lies
        /// in ISA500Device.SetSettings.
        /// </summary>
        private void SetSettings()
        {
            isa500.SetSettings(ReadUiSettings(), true);
            Close();
        }

        /// <summary>
        /// Builds the Settings to send or save from the form, starting from isa500.settings so
        /// fields the form does not show keep the device's values. Enum fields take the stored int
        /// by plain cast, with no range check.
        /// </summary>
        private Settings ReadUiSettings()
        {
            // Copy device properties not in UI
            Settings settings = isa500.settings;

            // Baudrate
            settings.baudrate = 9600;
            // Empty or whitespace-only text leaves the 9600 fallback; other text goes to
            // int.Parse, which throws FormatException if it is not an integer.
            if(!String.IsNullOrWhiteSpace(Baudrate))
                settings.baudrate = int.Parse(Baudrate);
            // Parity
            settings.parity = (Settings.SerialParity)Parity;
            // WordLength
            settings.wordLength = WordLength;
            // Stopbits
            settings.stopBits = StopBits;
            // Mode
            settings.serialMode = (Settings.SerialMode)SerialMode;
            // Speed of sound
            settings.speedOfSound = SpeedOfSound;
            // MinRange
            settings.minRange = MinRange;
            // MaxRange
            settings.maxRange = MaxRange;
            // Dist. Ofs
            settings.distanceOffset = DistanceOffset;
            // Frequency
            settings.frequency = (int)(Frequency * 1000.0);
            // Tx pulse width
            settings.txPulseWidthUs = TxPulseWidthUs;
            // Tx pulse ampl
            settings.txPulseAmplitude = TxPulseAmplitude;
            // Analyse mode
            settings.echoAnalyseMode = (Settings.EchoAnalyseMode)EchoAnalyseMode;
            // Detection mode
            settings.detectionMode = (Settings.DetectionMode)DetectionMode;
            // Correlation threshold low
            settings.correlationThreasholdLow = CorrelationThreasholdLow;
            // Correlation threshold high
            settings.correlationThreasholdHigh = CorrelationThreasholdHigh;
            // Heading offset
            settings.headingOffset = HeadingOffset;
            // Tilt Offset 0 degree
            settings.pitchOffset = PitchOffset;
            // Tilt Offset 90 degree
            settings.rollOffset = RollOffset;
            // Use tilt
            settings.useTiltCorrection = UseOrientationCorrection;
            // Orientation horizontal
            settings.orientationHorizontal = OrientationHorizontal;
            // Orientation inverted
            settings.orientationInverted = OrientationInverted;
            // Use max val on missed ping
            settings.useMaxValueOnMissedPing = UseMaxValueOnMissedPing;
            // Trigger
            settings.pingUseTrigger = PingUseTrigger;
            // Trigger on rising edge 
            settings.pingTriggerEdge = PingTriggerEdge;
            // Auto mode setting
            settings.pingUseAutoInterval = PingUseAutoInterval;
            // Serial interrogation setting
            settings.pingUseString = PingUseString;
            // Converts the rate back to a period, truncated: 5 gives 200 ms, 3 gives 333 ms. Zero
            // or a negative rate is stored as 0 ms.
            if (PingAutoInterval > 0)
            {
                settings.pingAutoIntervalMs = (int)(1000f / PingAutoInterval);
            }
            else
            {
                settings.pingAutoIntervalMs = 0;
            }

            // Interogation string
            string enc = EncodeStringToBin(PingInterrogationStr);
            // EncodeStringToBin returns null for a malformed tag, so such an input stores an empty
            // interrogation string and not a partial one.
            if (enc == null) enc = "";
            settings.pingInterrogationStr = enc;

            // Trigger
            settings.ahrsUseTrigger = AhrsUseTrigger;
            // Trigger on rising edge 
            settings.ahrsTriggerEdge = AhrsTriggerEdge;
            // Auto mode setting
            settings.ahrsUseAutoInterval = AhrsUseAutoInterval;
            // Serial interrogation setting
            settings.ahrsUseString = AhrsUseString;
            // Same rate-to-period conversion as for ping, with 0 ms for a rate of zero or less.
            if (AhrsAutoInterval > 0)
            {
                settings.ahrsAutoIntervalMs = (int)(1000f / AhrsAutoInterval);
            }
            else
            {
                settings.ahrsAutoIntervalMs = 0;
            }
            settings.ahrsInterrogationStr = AhrsInterrogationStr;
            // Interogation string
            enc = EncodeStringToBin(AhrsInterrogationStr);
            if (enc == null) enc = "";
            // This encoded value is what stays in the settings; as for ping, a malformed tag
            // stores an empty string.
            settings.ahrsInterrogationStr = enc;
            // Output string
            settings.pingOutputStr = SelectedPingOutputStr;
            // Output string
            settings.ahrsOutputStr = SelectedAhrsOutputStr;
            // Analogue output mode
            settings.aOutMode = Settings.AnalogueMode.off;
            // Reverse of the mapping in NewInfoReceived: disabled is off, enabled with current is
            // current, and enabled without current is voltage.
            if(AOutEnabled)
            {
                if (AOutModeCurrent)
                    settings.aOutMode = Settings.AnalogueMode.current;
                else
                    settings.aOutMode = Settings.AnalogueMode.voltage;
            }
            // Analogue out min. depth
            settings.aOutMinRange = AOutMinRange;
            // Analogue out max. depth
            settings.aOutMaxRange = AOutMaxRange;
            // Analogue out min. value
            settings.aOutMinVal = AOutMinVal;
            // Analogue out max. value
            settings.aOutMaxVal = AOutMaxVal;

            return settings;
        }

        /// <summary>
        /// Returns the int value of the enum member with the given name, or 0 when no member has
        /// that exact name; Enum.IsDefined compares names case-sensitively.
        /// </summary>
        private int GetEnumValue(Type enumType, string str)
        {
            if(!Enum.IsDefined(enumType, str))
            {
                return 0;
            }
            return Convert.ToInt32((Enum.Parse(enumType, str) as Enum));
        }

        /// <summary>
        /// Lets the user pick an XML file and hands the path to the device; the form fields change
        /// only when NewInfoReceived runs.
        /// </summary>
        private void LoadSetingsFile()
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.DefaultExt = ".xml";
            ofd.Filter = "xml File (*.xml)|*.xml";

            // ShowDialog returns a nullable bool, so comparing with true treats both cancel and
            // null as no selection.
            if (ofd.ShowDialog() == true)
            {
                isa500.LoadSettingFromFile(ofd.FileName);
            }
        }

        /// <summary>
        /// Saves the current form values from ReadUiSettings, not the device's last read settings,
        /// so unsent edits are written to the file.
        /// </summary>
        private void SaveSetingsFile()
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.DefaultExt = ".xml";
            sfd.Filter = "xml File (*.xml)|*.xml";
            // Part and serial numbers are padded to at least four digits, so pn 12 and sn 345 give
            // "ISA500 settings 0012-0345".
            sfd.FileName = "ISA500 settings " + isa500.pn.ToString("0000") + "-" + isa500.sn.ToString("0000");

            if (sfd.ShowDialog() == true)
            {
                isa500.SaveSettingToFile(sfd.FileName, ReadUiSettings());
            }
        }

        /// <summary>
        /// Turns characters outside printable ASCII 32–126, and '&lt;', into editable tags. CR and LF become
        /// &lt;CR&gt; and &lt;LF&gt;, and others become their decimal code, so "#d\r\n" gives
        /// "#d&lt;CR&gt;&lt;LF&gt;" and a tab gives "&lt;9&gt;". Null returns null.
        /// </summary>
        private string DecodeBinStr(string str)
        {
            if (str == null) return null;
            string decStr = "";
            for(int i = 0; i < str.Length; i++)
            {
                // '<' would start a tag, so it is written as its code too.
                if(str[i] < 32 || str[i] > 126 || str[i] == '<')
                {
                    string tag;
                    // CR and LF get names; any other flagged character, including those above 255,
                    // gets its decimal code, so a code such as 8364 gives <8364>, which
                    // EncodeStringToBin rejects as out of range.
                    if (str[i] == '\r')
                        tag = "CR";
                    else if(str[i] == '\n')
                        tag = "LF";
                    else
                        tag = Convert.ToInt16(str[i]).ToString();

                    // Builds the result by repeated concatenation, one tag or character at a time.
                    decStr += "<" + tag +  ">";
                } else
                {
                    decStr += str[i].ToString();
                }
            }
            return decStr;
        }

        /// <summary>
        /// This is the inverse of DecodeBinStr. A tag holds a decimal 0–255 or CR/LF in any case,
        /// so "a&lt;cr&gt;b" gives "a\rb". Any '&lt;' starts a tag; DecodeBinStr writes a literal
        /// one as &lt;60&gt;. A tag that is empty, unterminated, non-numeric or out of range
        /// makes the whole result null. An empty input returns an empty string.
        /// </summary>
        private string EncodeStringToBin(string str)
        {
            // A null input returns null; this is not the same as a malformed tag, which also gives
            // null but only after scanning.
            if (str == null) return null;
            string newStr = "";
            string section = "";
            // After the null check this only filters the empty string, which skips the loop and
            // returns "".
            if (!String.IsNullOrEmpty(str))
            {
                for (int i = 0; i < str.Length; i++)
                {
                    if (str[i] == '<')
                    {

                        // GetSection returns the text up to the next '>', or an empty string when
                        // there is none.
                        section = GetSection(str, i + 1);
                        // Moves i onto the closing '>', and the loop's i++ then steps past it. For
                        // "a<13>b" at i = 1, the section is "13", i becomes 4 on '>', and the next
                        // pass reads 'b'.
                        i += section.Length + 1;

                        int dec;
                        // Decimal text wins; only text that fails to parse is tried as a CR or LF
                        // name, compared in lower case. Int32.TryParse with its default style
                        // accepts surrounding whitespace and a sign, so "<-1>" parses and is then
                        // rejected by the range check.
                        if (!Int32.TryParse(section, out dec))
                        {
                            dec = -1;
                            switch (section.ToLower())
                            {
                                case "cr":
                                    dec = 13;
                                    break;
                                case "lf":
                                    dec = 10;
                                    break;
                            }
                        }

                        // Only codes 0 to 255 become characters; Convert.ToChar maps the code to
                        // the char with that value.
                        if (dec >= 0 && dec <= 255)
                        {
                            newStr += Convert.ToChar(dec).ToString();
                        } else
                        {
                            // An empty section from "<>" or an unterminated "<13", a name other
                            // than CR or LF, or a number outside 0–255 stops the scan, and the
                            // whole result is null.
                            return null;
                        }
                    }
                    else
                    {
                        newStr += str[i].ToString();
                    }
                }
            }
            return newStr;
        }

        /// <summary>
        /// Collects characters from index up to, but not including, the first '&gt;' after it.
        /// </summary>
        private string GetSection(string str, int index)
        {
            string section = "";

            // Starts at index, which the caller passes as one past the '<', so the opening bracket
            // is never part of the section.
            for (int i = index; i < str.Length; i++)
            {
                if(str[i] == '>')
                {
                    return section;
                }
                section += str[i].ToString();
            }

            // Reaching the end without a '>' gives an empty string, the same result as "<>", which
            // the caller treats as a failed tag.
            return String.Empty;
        }
    }
}
