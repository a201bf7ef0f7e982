/*
 * Presents an ISM3D device's settings for editing and writes them back. The constructor subscribes
 * to the device's NewInfoReceived event and asks for its settings. Each settings or loadedSettings
 * report copies the device values into bindable properties, converting units and escaping the
 * interrogation string on the way. SetSettings and SaveSetingsFile go the other way through
 * ReadUiSettings, which lays the edited values over the device's settings and re-encodes the
 * string. Close detaches the handler and passes null to the owner's SetView callback, which
 * removes the page; the bootloader and magnetometer calibration pages are opened through that same
 * callback.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using GARVOTOR.Devices;
using MVVM;
using CustomControl;
using System.Collections.ObjectModel;

namespace UI.ISM3D
{
    public class ISM3DSettingsViewModel : BaseViewModel
    {
        /// <summary>
        /// Device whose settings are shown; every read and write in this class goes through it, and
        /// its NewInfoReceived event stays subscribed until Close runs.
        /// </summary>
        private ISM3DDevice ism3d;
        private int _wordLengthComboBox;
        /// <summary>
        /// Selected index of the word-length combo box; WordLength turns it into a bit count by
        /// adding 5.
        /// </summary>
        public int WordLengthComboBox
        {
            get { return _wordLengthComboBox; }
            set
            {
                if (_wordLengthComboBox == value) return;
                _wordLengthComboBox = value;
                NotifyPropertyChanged("WordLengthComboBox");
            }
        }

        private int _stopBitsComboBox;
        public int StopBitsComboBox
        {
            get { return _stopBitsComboBox; }
            set
            {
                if (_stopBitsComboBox == value) return;
                _stopBitsComboBox = value;
                NotifyPropertyChanged("StopBitsComboBox");
            }
        }

        /// <summary>
        /// Index of the visible settings page; NextCmd and PrevCmd keep it between 0 and 1 through
        /// their can-execute checks.
        /// </summary>
        private int _settingsPageIndex;
        public int SettingsPageIndex
        {
            get { return _settingsPageIndex; }
            set
            {
                if (_settingsPageIndex == value)
                    return;
                _settingsPageIndex = value;
                NotifyPropertyChanged("SettingsPageIndex");
            }
        }

        /// <summary>
        /// Held as text for the baud-rate box; ReadUiSettings parses it and falls back to 9600 when
        /// it is blank.
        /// </summary>
        private string _baudrate;
        public string Baudrate
        {
            get { return _baudrate; }
            set
            {
                if (_baudrate == value) return;
                _baudrate = value;
                NotifyPropertyChanged("Baudrate");
            }
        }

        private int _parity;
        public int Parity
        {
            get { return _parity; }
            set
            {
                if (_parity == value) return;
                _parity = value;
                NotifyPropertyChanged("Parity");
            }
        }

        private int _wordLength;
        public int WordLength
        {
            // The getter always recomputes from the combo box index, so the backing field only
            // mirrors it; index 3, for example, reads as 8.
            get { _wordLength = (WordLengthComboBox + 5); return _wordLength; }
            // Setting a bit count moves the combo box instead, so a device value of 7 selects
            // index 2 and raises the WordLengthComboBox notification.
            set { _wordLength = value; WordLengthComboBox = (_wordLength - 5); }
        }
        private int _stopBits;
        public int StopBits
        {
            // Stop bits are offset by one from the combo index: index 0 reads as 1 and index 1
            // reads as 2, and the setter subtracts 1 again.
            get { _stopBits = (StopBitsComboBox + 1); return _stopBits; }
            set { _stopBits = value; StopBitsComboBox = (_stopBits - 1); }
        }

        private int _serialMode;
        public int SerialMode
        {
            get { return _serialMode; }
            set
            {
                if (_serialMode == value) return;
                _serialMode = value;
                NotifyPropertyChanged("SerialMode");
            }
        }

        /// <summary>
        /// Unlike most setters here, the three offset setters notify on every assignment, even when
        /// the value has not changed.
        /// </summary>
        private float _headingOffset;
        public float HeadingOffset
        {
            get { return _headingOffset; }
            set
            {
                _headingOffset = value;
                NotifyPropertyChanged("HeadingOffset");
            }
        }

        private float _pitchOffset;
        public float PitchOffset
        {
            get { return _pitchOffset; }
            set
            {
                _pitchOffset = value;
                NotifyPropertyChanged("PitchOffset");
            }
        }

        private float _rollOffset;
        public float RollOffset
        {
            get { return _rollOffset; }
            set
            {
                _rollOffset = value;
                NotifyPropertyChanged("RollOffset");
            }
        }

        private bool _inertialMode;
        public bool InertialMode
        {
            get { return _inertialMode; }
            set
            {
                if (_inertialMode == value) return;
                _inertialMode = value;
                NotifyPropertyChanged("InertialMode");
            }
        }

        private bool _orientationHorizontal;
        public bool OrientationHorizontal
        {
            get { return _orientationHorizontal; }
            set
            {
                if (_orientationHorizontal == value) return;
                _orientationHorizontal = value;
                NotifyPropertyChanged("OrientationHorizontal");
            }
        }

        private bool _orientationInverted;
        public bool OrientationInverted
        {
            get { return _orientationInverted; }
            set
            {
                if (_orientationInverted == value) return;
                _orientationInverted = value;
                NotifyPropertyChanged("OrientationInverted");
            }
        }

        private bool _ahrsUseAutoInterval;
        public bool AhrsUseAutoInterval
        {
            get { return _ahrsUseAutoInterval; }
            set
            {
                if (_ahrsUseAutoInterval == value) return;
                _ahrsUseAutoInterval = value;
                NotifyPropertyChanged("AhrsUseAutoInterval");
            }
        }

        private bool _ahrsUseString;
        public bool AhrsUseString
        {
            get { return _ahrsUseString; }
            set
            {
                if (_ahrsUseString == value) return;
                _ahrsUseString = value;
                NotifyPropertyChanged("AhrsUseString");
            }
        }

        /// <summary>
        /// A rate equal to 1000 divided by the device's interval in milliseconds; 200 ms shows as
        /// 5, and ReadUiSettings divides 1000 by it again to get milliseconds back.
        /// </summary>
        private float _ahrsAutoInterval;
        public float AhrsAutoInterval
        {
            get { return _ahrsAutoInterval; }
            set
            {
                if (_ahrsAutoInterval == value) return;
                _ahrsAutoInterval = value;
                NotifyPropertyChanged("AhrsAutoInterval");
            }
        }

        /// <summary>
        /// Readable form of the device's interrogation string, with control characters written as
        /// tags by DecodeBinStr.
        /// </summary>
        private string _ahrsInterrogationStr;
        public string AhrsInterrogationStr
        {
            get { return _ahrsInterrogationStr; }
            set
            {
                if (_ahrsInterrogationStr == value) return;
                _ahrsInterrogationStr = value;
                NotifyPropertyChanged("AhrsInterrogationStr");
            }
        }

        /// <summary>
        /// Index into AhrsOutputStr, which matches the output string ID because entries are added
        /// in ID order starting at 0.
        /// </summary>
        private int _selectedAhrsOutputStr;
        public int SelectedAhrsOutputStr
        {
            get { return _selectedAhrsOutputStr; }
            set
            {
                if (_selectedAhrsOutputStr == value) return;
                _selectedAhrsOutputStr = value;
                NotifyPropertyChanged("SelectedAhrsOutputStr");
            }
        }

        /// <summary>
        /// Backing store for AhrsOutputStr; NewInfoReceived replaces the whole collection on each
        /// settings report rather than editing it in place.
        /// </summary>
        private ObservableCollection<string> _ahrsOutputStr { get; set; }
        public ObservableCollection<string> AhrsOutputStr
        {
            get { return _ahrsOutputStr; }
            set
            {
                if (_ahrsOutputStr == value) return;
                _ahrsOutputStr = value;
                NotifyPropertyChanged("AhrsOutputStr");
            }
        }

        /// <summary>
        /// Fixed list of offered baud rates filled by the constructor; the chosen value is held
        /// separately as text in Baudrate.
        /// </summary>
        public ObservableCollection<string> Baudrates { get; set; }

        public ICommand LoadSetingsFileCmd { get; set; }
        public ICommand SaveSetingsFileCmd { get; set; }
        public ICommand LoadDefaultCmd { get; set; }
        public ICommand BootloaderCmd { get; set; }
        public ICommand SetSettingsCmd { get; set; }
        public ICommand CloseCmd { get; set; }
        public ICommand MagCalibrateCmd { get; set; }
        public ICommand NextCmd { get; set; }
        public ICommand PrevCmd { get; set; }

        /// <summary>
        /// The handler is attached before GetSettings is called, so the settings report that
        /// answers the request reaches NewInfoReceived and fills the fields.
        /// </summary>
        public ISM3DSettingsViewModel(ISM3DDevice device)
        {
            View = new ISM3DSettingsView(this);
            ism3d = device;
            ism3d.NewInfoReceived += NewInfoReceived;
            ism3d.GetSettings();
            SettingsPageIndex = 0;

            LoadSetingsFileCmd = new RelayCommand((p) => { LoadSetingsFile(); });
            SaveSetingsFileCmd = new RelayCommand((p) => { SaveSetingsFile(); });
            LoadDefaultCmd = new RelayCommand((p) => { ism3d.LoadDefaultSettings(); });
            BootloaderCmd = new RelayCommand((p) => { ShowBootLoad(); });
            SetSettingsCmd = new RelayCommand((p) => { SetSettings(); });
            CloseCmd = new RelayCommand((p) => { Close(); });
            MagCalibrateCmd = new RelayCommand(p => { ShowMagCal(); });
            // NextCmd is enabled only on page 0 and PrevCmd only on page 1, so the index never
            // leaves the range 0 to 1.
            NextCmd = new RelayCommand((p) => { SettingsPageIndex++; }, (c) => SettingsPageIndex < 1);
            PrevCmd = new RelayCommand((p) => { SettingsPageIndex--; }, (c) => SettingsPageIndex > 0);

            // Starts empty so the output-string list can be bound before the first settings report
            // arrives.
            AhrsOutputStr = new ObservableCollection<string>();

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
        /// Shows the bootloader page in place of this one by passing its view to SetView, and hands
        /// on the same callback so that page can close or replace itself.
        /// </summary>
        private void ShowBootLoad()
        {
            var vm = new BootloaderViewModel(ism3d);
            vm.SetView = SetView;
            SetView(vm.View);
        }

        /// <summary>
        /// Same pattern for magnetometer calibration, which works on the device's ahrs object
        /// rather than on the device itself.
        /// </summary>
        private void ShowMagCal()
        {
            var vm = new UI.AHRS.MagCalViewModel(ism3d.ahrs);
            vm.SetView = SetView;
            SetView(vm.View);
        }

        /// <summary>
        /// Detaches from the device first so no further reports update this page, then passes null
        /// to SetView; in ISM3DViewModel that callback clears the child view, which re-enables and
        /// unblurs the main view.
        /// </summary>
        private void Close()
        {
            ism3d.NewInfoReceived -= NewInfoReceived;
            SetView(null);
        }

        /// <summary>
        /// Settings and loadedSettings reports are handled alike, so a settings file loaded through
        /// LoadSetingsFile fills the page the same way a device read does; all other data types are
        /// ignored.
        /// </summary>
        private void NewInfoReceived(ISM3DDevice.DataType dataType)
        {
            int i = 0;
            if (dataType == ISM3DDevice.DataType.loadedSettings || dataType == ISM3DDevice.DataType.settings)
            {
                Baudrate = ism3d.settings.baudrate.ToString();
                Parity = ((int)ism3d.settings.parity);
                // Assigned through WordLength and StopBits so the combo box indices are derived
                // from the device values.
                WordLength = ism3d.settings.wordLength;
                StopBits = ism3d.settings.stopBits;
                SerialMode = (int)ism3d.settings.serialMode;

                HeadingOffset = ism3d.settings.headingOffset;
                PitchOffset = ism3d.settings.pitchOffset;
                RollOffset = ism3d.settings.rollOffset;

                InertialMode = ism3d.settings.inertialMode;
                OrientationHorizontal = ism3d.settings.orientationHorizontal;
                OrientationInverted = ism3d.settings.orientationInverted;

                AhrsUseAutoInterval = ism3d.settings.ahrsUseAutoInterval;
                AhrsUseString = ism3d.settings.ahrsUseString;
                // Float division: an interval of 0 ms gives positive infinity, not an exception,
                // and ReadUiSettings turns that back into 0 because 1000 divided by infinity is 0.
                AhrsAutoInterval = 1000f / ism3d.settings.ahrsAutoIntervalMs;

                AhrsInterrogationStr = DecodeBinStr(ism3d.settings.ahrsInterrogationStr);
                // A new collection replaces the old one, so entries never pile up across repeated
                // reports.
                AhrsOutputStr = new ObservableCollection<string>();

                // Runs for IDs 0 through ahrsOutputStrCount inclusive, so a count of 3 gives four
                // entries; IDs past the end of the device's outputString array get placeholder
                // text instead of a description.
                for (i = 0; i <= ism3d.settings.ahrsOutputStrCount; i++)
                {
                    if(i < ism3d.outputString.Length)
                    {
                        AhrsOutputStr.Add("ID " + i + ": " + ism3d.outputString[i]);
                    }
                    else
                    {
                        AhrsOutputStr.Add("ID " + i + ": Update software for description");
                    }
                }
                // Set after the list is rebuilt so the selected index points into the new entries.
                SelectedAhrsOutputStr = ism3d.settings.ahrsOutputStr;
            }
        }

        /// <summary>
        /// Sends the edited values to the device and then closes the page, which also unsubscribes
        /// from further reports.
        /// </summary>
        private void SetSettings()
        {
            ism3d.SetSettings(ReadUiSettings(), true);
            Close();
        }

        /// <summary>
        /// result refers to the device's current settings, so fields not set here keep their device
        /// values.
        /// </summary>
        private ISM3DDevice.Settings ReadUiSettings()
        {
            var result = ism3d.settings;

            result.baudrate = 9600;
            // int.Parse throws on text that is not a whole number, so a non-numeric entry stops
            // the write before anything is sent or saved.
            if(!string.IsNullOrWhiteSpace(Baudrate)) result.baudrate = int.Parse(Baudrate);

            // Parity and serial mode go back as enum casts of the combo indices, just as
            // NewInfoReceived casts them to int, so the combo item order has to match the enum
            // order.
            result.parity = (ISM3DDevice.Settings.SerialParity)(Parity);
            result.wordLength = WordLength;
            result.stopBits = StopBits;
            result.serialMode = (ISM3DDevice.Settings.SerialMode)SerialMode;
            // mode is always written as 0; the page has no control for it.
            result.mode = 0;

            result.headingOffset = HeadingOffset;
            result.pitchOffset = PitchOffset;
            result.rollOffset = RollOffset;

            result.inertialMode = InertialMode;
            result.orientationHorizontal = OrientationHorizontal;
            result.orientationInverted = OrientationInverted;

            result.ahrsUseAutoInterval = AhrsUseAutoInterval;
            result.ahrsUseString = AhrsUseString;
            // A zero or negative rate writes 0 ms; otherwise 1000 divided by the rate is
            // truncated, so a rate of 3 gives 333 ms.
            if(AhrsAutoInterval > 0)
                result.ahrsAutoIntervalMs = (int)(1000 / AhrsAutoInterval);
            else
                result.ahrsAutoIntervalMs = 0;

            // EncodeStringToBin returns null when any tag cannot become a single byte, and in that
            // case an empty interrogation string is stored.
            result.ahrsInterrogationStr = EncodeStringToBin(AhrsInterrogationStr) ?? "";
            result.ahrsOutputStr = SelectedAhrsOutputStr;

            return result;
        }

        /// <summary>
        /// Only asks the device to read the chosen XML file; if the device then raises a
        /// loadedSettings report, NewInfoReceived refreshes the page from it.
        /// </summary>
        private void LoadSetingsFile()
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.DefaultExt = ".xml";
            dlg.Filter = "xml File (*.xml)|*.xml";
            if (dlg.ShowDialog() == true)
            {
                ism3d.LoadSettingFromFile(dlg.FileName);
            }
        }

        private void SaveSetingsFile()
        {
            var dlg = new SaveFileDialog();
            dlg.DefaultExt = ".xml";
            dlg.Filter = "xml File (*.xml)|*.xml";
            // The suggested name pads the part and serial numbers to four digits, so pn 12 and sn
            // 345 give "ISM3D settings 0012-0345"; the file gets the values on screen, read
            // through ReadUiSettings, not the last values read from the device.
            dlg.FileName = "ISM3D settings " + ism3d.pn.ToString("0000") + "-" + ism3d.sn.ToString("0000");
            if (dlg.ShowDialog() == true)
            {
                ism3d.SaveSettingToFile(dlg.FileName, ReadUiSettings());
            }
        }

        /// <summary>
        /// Printable ASCII, codes 32 to 126 but '&lt;', is copied as is. CR and LF become named tags and any
        /// other character becomes its decimal code in angle brackets, so character 2 becomes
        /// "&lt;2&gt;".
        /// </summary>
        private string DecodeBinStr(string str)
        {
            if (str == null) return null;
            string result = "";
            for(int i = 0; i < str.Length; i++)
            {
                // '<' would start a tag, so it is written as its code too.
                if (str[i] < 32 || str[i] > 126 || str[i] == '<')
                {
                    string tag;
                    if (str[i] == '\r') tag = "CR";
                    else if (str[i] == '\n') tag = "LF";
                    else tag = Convert.ToInt16(str[i]).ToString();
                    // The output round-trips through EncodeStringToBin for codes up to 255; "A\rB"
                    // becomes "A<CR>B" and encodes back to "A\rB".
                    result += "<" + tag + ">";
                }
                else result += str[i].ToString();
            }
            return result;
        }

        /// <summary>
        /// Reverses DecodeBinStr: each "&lt;...&gt;" tag becomes one character, given as a decimal
        /// code from 0 to 255 or as CR or LF in any letter case, and all other characters are
        /// copied. A null result rejects the whole string when a tag is empty, unclosed, unknown or
        /// out of range, such as "&lt;300&gt;" or "&lt;xy&gt;".
        /// </summary>
        private string EncodeStringToBin(string str)
        {
            if (str == null) return null;
            string result = "";
            string section = "";
            for(int i = 0; i < str.Length; i++)
            {
                if (str[i] == '<')
                {
                    section = GetSection(str, i + 1);
                    // Jumps over the tag text and its closing '>', and the loop's own increment
                    // then moves past it; for "A<13>B", at i = 1 the section is "13", i becomes 4
                    // and the next pass reads 'B'.
                    i += section.Length + 1;

                    int code;
                    // When the number parse fails the tag names are tried; any other text keeps
                    // code -1 and is rejected below, as is a parsed negative number.
                    if (!int.TryParse(section, out code))
                    {
                        code = -1;
                        switch (section.ToLower())
                        {
                            case "cr": code = 0x0D; break;
                            case "lf": code = 0x0A; break;
                        }
                    }

                    if (code >= 0 && code <= 255)
                        result += Convert.ToChar(code).ToString();
                    else return null;
                }
                else result += str[i].ToString();
            }
            return result;
        }

        /// <summary>
        /// Collects the text from index up to the next '&gt;'; with no '&gt;' it returns an empty
        /// string, which EncodeStringToBin then rejects as an unknown tag.
        /// </summary>
        private string GetSection(string str, int index)
        {
            string result = "";
            for(int i = index; i < str.Length; i++)
            {
                if (str[i] == '>') return result;
                result += str[i];
            }
            return string.Empty;
        }
    }
}
