/*
 * Runs a pressure-calibration screen for an ISD4000 device. It shows live pressure readings and
 * lets the user collect up to five applied-versus-measured points. It writes those points to the
 * device as a calibration or as verification points, and reports whether the verification errors
 * lie within 0.01% of full scale. Device events arrive in NewInfoReceived, which smooths live
 * readings, feeds a rolling 100-sample graph and rebuilds the certificate lists when a certificate
 * arrives. Button presses reach RunCal, a four-stage state machine that sets currentDisplayInfo to
 * choose what UpdateDisplay shows. UpdateDisplay re-sorts calData and rebuilds Points and
 * ErrorGraph, so it must run after any change to calData or to the display mode.
 */
using GARVOTOR.Devices;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Serialization;

namespace UI.ISD4000
{
    /// <summary>
    /// Every property setter below skips unchanged values and otherwise raises
    /// NotifyPropertyChanged with the property's name.
    /// </summary>
    public class ISD4000PressureCalViewModel : MVVM.BaseViewModel
    {
        #region Fields

        /// <summary>
        /// The live readings are low-pass filtered in NewInfoReceived rather than copied straight
        /// from the device status.
        /// </summary>
        private double _unCalPressure;
        private double _pressure; 
        private DateTime _calDate;
        private DateTime _verifyDate;
        private string _serialNum;
        private string _calCertNum;
        private string _calOrganisation;
        private string _calPerson;
        private string _calEquipment;
        private string _calEquipmentSn;
        private string _calOther;
        /// <summary>
        /// Full-scale pressure from the device status; PassThreshold is derived from it on every
        /// status update.
        /// </summary>
        private float _maxPressure;
        private ObservableCollection<DisplayPoint> _points;
        private ObservableCollection<Point> _pressureGraph;
        private ObservableCollection<Point> _errorGraph;

        private bool _showCalValues;
        /// <summary>
        /// Mirrors CalProgress as 0 start, 1 collectPoints, 2 save, 3 verify, and is set at the end
        /// of RunCal.
        /// </summary>
        private int _calScreen;
        private double _appliedPressure;
        /// <summary>
        /// Allowed absolute error, equal to 0.01% of MaxPressure; a point whose E lies outside plus
        /// or minus this value is coloured red and fails the verification check.
        /// </summary>
        private double _passThreshold;
        /// <summary>
        /// One-based index into calData of the point being entered or edited; a value of Count+1
        /// means the next AddPoint appends.
        /// </summary>
        private int _currentPoint;
        private string _msg;
        private ObservableCollection<DisplayPoint> _verifyPoint;
        private ObservableCollection<DisplayPoint> _calPoints;
        private ObservableCollection<Point> _calErrorGraph;
        private ObservableCollection<Point> _verifyCalErrorGraph;
        /// <summary>
        /// Points entered during the current calibration or verification run, kept in ascending
        /// applied pressure by UpdateDisplay; the point commands allow at most five entries.
        /// </summary>
        private List<CalData> calData;
        private List<CalData> verifyCalData;

        /// <summary>
        /// X coordinate for the rolling pressure graph; it only increases, so old samples scroll
        /// off instead of overlapping new ones.
        /// </summary>
        private int graphSample;
        /// <summary>
        /// Selects the source that UpdateDisplay copies into Points: the entered points with
        /// calibrated or raw readings, or the device certificate's calibration or verification
        /// list.
        /// </summary>
        DisplayInfo currentDisplayInfo;
        /// <summary>
        /// Current step of the RunCal state machine; it also decides whether the live graph plots
        /// raw or calibrated pressure.
        /// </summary>
        CalStage CalProgress;
        /// <summary>
        /// Set once the first status event has re-requested the certificate, so that request is
        /// sent only once.
        /// </summary>
        bool GotCert;

        #endregion

        #region Properties

        public ISD4000Device isd4000 { get; set; }
        public double UnCalPressure
        {
            get
            {
                return _unCalPressure;
            }

            set
            {
                if (_unCalPressure == value)
                {
                    return;
                }

                _unCalPressure = value; NotifyPropertyChanged("UnCalPressure");
            }
        }
        public double Pressure
        {
            get
            {
                return _pressure;
            }

            set
            {
                if (_pressure == value)
                {
                    return;
                }

                _pressure = value; NotifyPropertyChanged("Pressure");
            }
        }
        public DateTime CalDate
        {
            get
            {
                return _calDate;
            }

            set
            {
                if (_calDate == value)
                {
                    return;
                }

                _calDate = value; NotifyPropertyChanged("CalDate");
            }
        }
        public DateTime VerifyDate
        {
            get
            {
                return _verifyDate;
            }

            set
            {
                if (_verifyDate == value)
                {
                    return;
                }

                _verifyDate = value; NotifyPropertyChanged("VerifyDate");
            }
        }
        public string SerialNum
        {
            get
            {
                return _serialNum;
            }

            set
            {
                if (_serialNum == value)
                {
                    return;
                }

                _serialNum = value; NotifyPropertyChanged("SerialNum");
            }
        }
        public string CalCertNum
        {
            get
            {
                return _calCertNum;
            }

            set
            {
                if (_calCertNum == value)
                {
                    return;
                }

                _calCertNum = value; NotifyPropertyChanged("CalCertNum");
            }
        }
        public string CalOrganisation
        {
            get
            {
                return _calOrganisation;
            }

            set
            {
                if (_calOrganisation == value)
                {
                    return;
                }

                _calOrganisation = value; NotifyPropertyChanged("CalOrganisation");
            }
        }
        public string CalPerson
        {
            get
            {
                return _calPerson;
            }

            set
            {
                if (_calPerson == value)
                {
                    return;
                }

                _calPerson = value; NotifyPropertyChanged("CalPerson");
            }
        }
        public string CalEquipment
        {
            get
            {
                return _calEquipment;
            }

            set
            {
                if (_calEquipment == value)
                {
                    return;
                }

                _calEquipment = value; NotifyPropertyChanged("CalEquipment");
            }
        }
        public string CalEquipmentSn
        {
            get
            {
                return _calEquipmentSn;
            }

            set
            {
                if (_calEquipmentSn == value)
                {
                    return;
                }

                _calEquipmentSn = value; NotifyPropertyChanged("CalEquipmentSn");
            }
        }
        public string CalOther
        {
            get
            {
                return _calOther;
            }

            set
            {
                if (_calOther == value)
                {
                    return;
                }

                _calOther = value; NotifyPropertyChanged("CalOther");
            }
        }
        public float MaxPressure
        {
            get
            {
                return _maxPressure;
            }

            set
            {
                if (_maxPressure == value)
                {
                    return;
                }

                _maxPressure = value; NotifyPropertyChanged("MaxPressure");
            }
        }
        /// <summary>
        /// Rows currently shown, rebuilt by UpdateDisplay from the source chosen by
        /// currentDisplayInfo.
        /// </summary>
        public ObservableCollection<DisplayPoint> Points
        {
            get
            {
                return _points;
            }

            set
            {
                if (_points == value)
                {
                    return;
                }

                _points = value; NotifyPropertyChanged("Points");
            }
        }
        /// <summary>
        /// Rolling live graph, capped at 100 samples by NewInfoReceived.
        /// </summary>
        public ObservableCollection<Point> PressureGraph
        {
            get
            {
                return _pressureGraph;
            }

            set
            {
                if (_pressureGraph == value)
                {
                    return;
                }

                _pressureGraph = value; NotifyPropertyChanged("PressureGraph");
            }
        }
        /// <summary>
        /// Error of each displayed point plotted against its one-based row position, rebuilt
        /// together with Points.
        /// </summary>
        public ObservableCollection<System.Windows.Point> ErrorGraph
        {
            get
            {
                return _errorGraph;
            }

            set
            {
                if (_errorGraph == value)
                {
                    return;
                }

                _errorGraph = value; NotifyPropertyChanged("ErrorGraph");
            }
        }
        public bool ShowCalValues
        {
            get
            {
                return _showCalValues;
            }

            set
            {
                if (_showCalValues == value)
                {
                    return;
                }

                _showCalValues = value;
                // Switches between the certificate's calibration and verification lists and
                // rebuilds Points at once; the certificate handler only reads this flag.
                if (_showCalValues)
                {
                    currentDisplayInfo = DisplayInfo.isd4000Cal;
                }
                else
                {
                    currentDisplayInfo = DisplayInfo.isd4000Verify;
                }


                NotifyPropertyChanged("ShowCalValues");
                UpdateDisplay();
            }
        }
        public int CalScreen
        {
            get
            {
                return _calScreen;
            }

            set
            {
                if (_calScreen == value)
                {
                    return;
                }

                _calScreen = value; NotifyPropertyChanged("CalScreen");
            }
        }
        public double AppliedPressure
        {
            get
            {
                return _appliedPressure;
            }

            set
            {
                if (_appliedPressure == value)
                {
                    return;
                }

                _appliedPressure = value; NotifyPropertyChanged("AppliedPressure");
            }
        }
        public double PassThreshold
        {
            get
            {
                return _passThreshold;
            }

            set
            {
                if (_passThreshold == value)
                {
                    return;
                }

                _passThreshold = value; NotifyPropertyChanged("PassThreshold");
            }
        }
        public int CurrentPoint
        {
            get
            {
                return _currentPoint;
            }

            set
            {
                if (_currentPoint == value)
                {
                    return;
                }

                _currentPoint = value; NotifyPropertyChanged("CurrentPoint");
            }
        }
        public string Msg
        {
            get
            {
                return _msg;
            }

            set
            {
                if (_msg == value)
                {
                    return;
                }

                _msg = value; NotifyPropertyChanged("Msg");
            }
        }
        public ObservableCollection<DisplayPoint> VerifyPoints
        {
            get
            {
                return _verifyPoint;
            }

            set
            {
                if (_verifyPoint == value)
                {
                    return;
                }

                _verifyPoint = value; NotifyPropertyChanged("VerifyPoints");
            }
        }
        public ObservableCollection<DisplayPoint> CalPoints
        {
            get
            {
                return _calPoints;
            }

            set
            {
                if (_calPoints == value)
                {
                    return;
                }

                _calPoints = value; NotifyPropertyChanged("CalPoints");
            }
        }
        public ObservableCollection<Point> CalErrorGraph
        {
            get
            {
                return _calErrorGraph;
            }

            set
            {
                if (_calErrorGraph == value)
                {
                    return;
                }

                _calErrorGraph = value; NotifyPropertyChanged("CalErrorGraph");
            }
        }
        public ObservableCollection<Point> VerifyCalErrorGraph
        {
            get
            {
                return _verifyCalErrorGraph;
            }

            set
            {
                if (_verifyCalErrorGraph == value)
                {
                    return;
                }

                _verifyCalErrorGraph = value; NotifyPropertyChanged("VerifyCalErrorGraph");
            }
        }

        #endregion

        public ICommand CloseViewCmd { get; set; }
        public ICommand CalCmd { get; set; }

        public ICommand PrevPointCmd { get; set; }
        public ICommand NextPointCmd { get; set; }
        public ICommand DeletePointCmd { get; set; }
        public ICommand AddPointCmd { get; set; }
        public ICommand LoadCalCmd { get; set; }
        public ICommand SaveCalCmd { get; set; }

        public ISD4000PressureCalViewModel(ISD4000Device device)
        {
            View = new ISD4000PressureCalView(this);
            isd4000 = device;
            GotCert = false;

            calData = new List<CalData>();
            verifyCalData = new List<CalData>();
            Points = new ObservableCollection<DisplayPoint>();
            PressureGraph = new ObservableCollection<Point>();
            ErrorGraph = new ObservableCollection<Point>();

            // CurrentPoint starts at 1, the first empty slot of the empty calData.
            CurrentPoint = 1;
            AppliedPressure = 0.0;

            currentDisplayInfo = DisplayInfo.isd4000Cal;
            CalProgress = CalStage.start;
            graphSample = 0;
            Msg = "";

            // PassThreshold stays 0.0 until the first status event supplies MaxPressure, so a
            // certificate handled before then marks every non-zero error red.
            PassThreshold = 0.0;


            SerialNum = isd4000.AddressToString();

            CloseViewCmd = new MVVM.RelayCommand(
                p => Close()
                );
            // The command parameter must be a boxed int: 1 is next or save, -1 is cancel, and 3
            // uses the existing calibration at the start stage; a parameter of any other type
            // throws InvalidCastException at the cast.
            CalCmd = new MVVM.RelayCommand(
               p => RunCal((System.Int32)p)
               );

            // The second lambda is the can-execute condition; together the two conditions keep
            // CurrentPoint between 1 and 5, so no more than five points can be addressed.
            PrevPointCmd = new MVVM.RelayCommand(
                p => CurrentPoint--,
                c => CurrentPoint > 1
                );
            NextPointCmd = new MVVM.RelayCommand(
                p => CurrentPoint++,
                c => CurrentPoint < 5
                );
            // Deleting is allowed only when CurrentPoint addresses an existing entry. After
            // removal the display is rebuilt and CurrentPoint moves to the empty slot after the
            // last entry; for example, deleting point 2 of 4 leaves 3 entries and sets
            // CurrentPoint to 4.
            DeletePointCmd = new MVVM.RelayCommand(
                p =>
                {
                    calData.RemoveAt(CurrentPoint - 1);
                    UpdateDisplay();
                    CurrentPoint = calData.Count + 1;
                },
            c => CurrentPoint <= calData.Count
                );
            // Stores the current live readings, together with the user's AppliedPressure, in the
            // slot given by CurrentPoint.
            AddPointCmd = new MVVM.RelayCommand(
                p => AddPoint(CurrentPoint, AppliedPressure, Pressure, UnCalPressure)
                );
            LoadCalCmd = new MVVM.RelayCommand(
                p => LoadCalFromFile()
                );
            SaveCalCmd = new MVVM.RelayCommand(
                p => SaveCalToFile()
                );


            // Subscribing before the request means a certificate reply raised by it reaches
            // NewInfoReceived; Close removes the handler again.
            isd4000.NewInfoReceived += NewInfoReceived;
            isd4000.GetPressureCalCert();
        }

        /// <summary>
        /// handles the data received from the device and adjusts the display accordingly
        /// </summary>
        /// <param name="dataType"></param>
        private void NewInfoReceived(ISD4000Device.DataType dataType)
        {
            switch (dataType)
            {
                case ISD4000Device.DataType.status:

                    // A reading that moves by more than 0.005 is taken as it is; smaller changes
                    // are blended with weight 0.03. Example: shown 10.000 and new 10.004 give
                    // 0.03*10.004 + 0.97*10.000 = 10.00012.
                    const double smoothing = 0.03; //smoothing
                    if (Math.Abs(UnCalPressure - isd4000.status.unCalPressure) > 0.005) { UnCalPressure = isd4000.status.unCalPressure; }
                    else { UnCalPressure = smoothing * isd4000.status.unCalPressure + (1 - smoothing) * UnCalPressure; }

                    if (Math.Abs(Pressure - isd4000.status.pressure) > 0.005) { Pressure = isd4000.status.pressure; }
                    else { Pressure = smoothing * isd4000.status.pressure + (1 - smoothing) * Pressure; }

                    MaxPressure = isd4000.status.maxPressure;
                    // Sets the threshold to 0.01% of full scale. Example: MaxPressure 100 gives
                    // (100/100)*0.01 = 0.01, so errors up to plus or minus 0.01 pass.
                    PassThreshold = (MaxPressure / 100.0) * 0.01;

                    // While calibration points are being collected the graph plots the
                    // uncalibrated reading, and in every other stage the calibrated one.
                    if (CalProgress == CalStage.collectPoints)
                    {
                        PressureGraph.Add(new Point(graphSample++, UnCalPressure));
                    }
                    else
                    {
                        PressureGraph.Add(new Point(graphSample++, Pressure));
                    }
                    // Keeps the rolling graph to the latest 100 samples; graphSample keeps rising so
                    // the x axis scrolls instead of restarting.
                    if (PressureGraph.Count > 100) { PressureGraph.RemoveAt(0); }

                    // The constructor has already asked for the certificate; this sends one more
                    // request on the first status event and then never again for this instance.
                    if (GotCert == false)
                    {
                        isd4000.GetPressureCalCert();
                        GotCert = true;
                    }
                    break;

                case ISD4000Device.DataType.pressureCalCert:

                    // Copies the certificate header fields, then rebuilds both certificate lists
                    // and their error graphs from scratch.
                    CalDate = isd4000.pressureCalCert.date;
                    CalCertNum = isd4000.pressureCalCert.number;
                    CalOrganisation = isd4000.pressureCalCert.organisation;
                    CalPerson = isd4000.pressureCalCert.person;
                    CalEquipment = isd4000.pressureCalCert.equipment;
                    CalEquipmentSn = isd4000.pressureCalCert.equipmentSn;
                    CalOther = isd4000.pressureCalCert.other;
                    VerifyDate = isd4000.pressureCalCert.verifyDate;

                    // The certificate collections are created on the first certificate and only
                    // cleared on later ones, so the same collection objects stay bound from one
                    // certificate to the next.
                    if (CalPoints == null)
                    {
                        CalPoints = new ObservableCollection<DisplayPoint>();
                    }
                    if (VerifyPoints == null)
                    {
                        VerifyPoints = new ObservableCollection<DisplayPoint>();
                    }
                    if (CalErrorGraph == null)
                    {
                        CalErrorGraph = new ObservableCollection<Point>();
                    }
                    if (VerifyCalErrorGraph == null)
                    {
                        VerifyCalErrorGraph = new ObservableCollection<Point>();
                    }


                    CalPoints.Clear();
                    VerifyPoints.Clear();
                    CalErrorGraph.Clear();
                    VerifyCalErrorGraph.Clear();
                    // Calibration points are shown in black with no pass/fail colouring, but their
                    // error is still plotted against the one-based point index.
                    for (int i = 0; i < isd4000.pressureCalCert.calPoints.Length; i++)
                    {
                        DisplayPoint p = new DisplayPoint(isd4000.pressureCalCert.calPoints[i].measured, isd4000.pressureCalCert.calPoints[i].applied);
                        p.TextColour = Brushes.Black;
                        CalPoints.Add(p);
                        CalErrorGraph.Add(new Point(i + 1, p.E));
                    }
                    // Verification points are judged against the current PassThreshold. Example:
                    // with a threshold of 0.01, measured 9.985 and applied 10.000 give E = 0.015,
                    // so the entry is red.
                    for (int i = 0; i < isd4000.pressureCalCert.verifyPoints.Length; i++)
                    {
                        DisplayPoint p = new DisplayPoint(isd4000.pressureCalCert.verifyPoints[i].measured, isd4000.pressureCalCert.verifyPoints[i].applied);

                        if (p.E > PassThreshold | p.E < -PassThreshold)
                        {
                            p.TextColour = Brushes.Red;
                        }
                        else
                        {
                            p.TextColour = Brushes.Green;
                        }

                        VerifyPoints.Add(p);
                        VerifyCalErrorGraph.Add(new Point(i + 1, p.E));
                    }

                    // Resets the display mode to the certificate list chosen by ShowCalValues,
                    // replacing any calValues or unCalValues mode set by RunCal or AddPoint, and
                    // then rebuilds Points from that list.
                    if (ShowCalValues)
                    {
                        currentDisplayInfo = DisplayInfo.isd4000Cal;
                    }
                    else
                    {
                        currentDisplayInfo = DisplayInfo.isd4000Verify;
                    }
                    UpdateDisplay();

                    // The pass message is only shown when there are at least two verification
                    // points, so an empty or single-point certificate shows no verdict. The
                    // verdict judges the verification points, whichever list is shown.
                    if (VerifyPoints.Count >= 2)
                    {
                        // One failing point is enough to give the out-of-calibration message.
                        if (VerifyPoints.Any(p => p.E > PassThreshold | p.E < -PassThreshold))
                        {
                            Msg = "Device out of calibration";
                        }
                        else
                        {
                            Msg = "Calibration to 0.01% FS accuracy \nconfirmed " + VerifyDate.ToString("dd-MMM-yyyy");
                        }
                    }
                    else
                    {
                        Msg = "";
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Add the new point to the local list and corresponding display list
        /// </summary>
        /// <param name="idx"></param>
        /// <param name="appliedPressure"></param>
        /// <param name="measuredPressure"></param>
        /// <param name="measuredPressureUnCal"></param>
        private void AddPoint(int idx, double appliedPressure, double measuredPressure, double measuredPressureUnCal)
        {            
            // idx is one-based. If it addresses an existing entry, that entry is overwritten in
            // place. Otherwise the point is appended at the end whatever idx is, and CurrentPoint
            // moves to the next empty slot; after the fifth point CurrentPoint is left as it was.
            if (calData.Count >= idx)
            {
                calData[idx - 1].measuredUnCal = measuredPressureUnCal;
                calData[idx - 1].measured = measuredPressure;
                calData[idx - 1].applied = appliedPressure;
            }
            else
            {
                calData.Add(new CalData(measuredPressureUnCal, measuredPressure, appliedPressure));
                if (calData.Count < 5) { CurrentPoint = calData.Count + 1; }
            }

            // Rebuilding after every add keeps Points, ErrorGraph and the sort order of calData in
            // step with the new entry.
            currentDisplayInfo = DisplayInfo.calValues;
            UpdateDisplay();

            // Only the verification stage judges the entered points; PointsInSpec reads Points, so
            // it has to run after UpdateDisplay has rebuilt them.
            if (CalProgress == CalStage.verify)
            {
                if (!PointsInSpec())
                {
                    Msg = "Device out of calibration";
                }
                else
                {
                    Msg = "";
                }
            }
            
        }

        /// <summary>
        /// Update the display to match new points
        /// </summary>
        private void UpdateDisplay()
        {
            // Points and ErrorGraph are rebuilt from scratch on every call.
            Points.Clear();
            // The current point is flagged before sorting so CurrentPoint can follow the same
            // entry to its new position after reordering by applied pressure. Only the modes that
            // show calData clear the flag again, so only they set it.
            if(calData.Count >= CurrentPoint && (currentDisplayInfo == DisplayInfo.calValues || currentDisplayInfo == DisplayInfo.unCalValues))
            {
                calData[CurrentPoint - 1].selected = true;
            }
            switch (currentDisplayInfo)
            {
                case DisplayInfo.calValues:
                    // The sort builds a new list rather than sorting in place, and OrderBy is
                    // stable, so equal applied pressures keep their entry order. Example: entries
                    // with applied 20 and 10 and CurrentPoint 1 become 10, 20, and CurrentPoint
                    // becomes 2.
                    calData = new List<CalData>(calData.OrderBy(i => i.applied));
                    for (int i = 0; i < calData.Count; i++)
                    {                        
                        Points.Add(new DisplayPoint(calData[i].measured, calData[i].applied));
                        if (calData[i].selected)
                        {
                            calData[i].selected = false;
                            CurrentPoint = i + 1;
                        }
                    }
                    break;

                case DisplayInfo.unCalValues:
                    // Same as calValues, but the raw reading is shown, so the error column is
                    // applied minus uncalibrated pressure.
                    calData = new List<CalData>(calData.OrderBy(i => i.applied));
                    for (int i = 0; i < calData.Count; i++)
                    {
                        Points.Add(new DisplayPoint(calData[i].measuredUnCal, calData[i].applied));
                        if (calData[i].selected)
                        {
                            calData[i].selected = false;
                            CurrentPoint = i + 1;
                        }
                    }
                    break;

                case DisplayInfo.isd4000Cal:
                    // The certificate modes read the device's stored lists directly and leave
                    // calData and CurrentPoint unchanged.
                    for (int i = 0; i < isd4000.pressureCalCert.calPoints.Length; i++)
                    {
                        Points.Add(new DisplayPoint(isd4000.pressureCalCert.calPoints[i].measured, isd4000.pressureCalCert.calPoints[i].applied));
                    }
                    break;

                case DisplayInfo.isd4000Verify:
                    for (int i = 0; i < isd4000.pressureCalCert.verifyPoints.Length; i++)
                    {
                        Points.Add(new DisplayPoint(isd4000.pressureCalCert.verifyPoints[i].measured, isd4000.pressureCalCert.verifyPoints[i].applied));
                    }
                    break;
            }

            // Each displayed point is green inside plus or minus PassThreshold and red outside it;
            // a value exactly on the boundary passes because both tests are strict.
            ErrorGraph.Clear();
            for (int i = 0; i < Points.Count; i++)
            {
                if (Points[i].E > PassThreshold | Points[i].E < -PassThreshold)
                {
                    Points[i].TextColour = Brushes.Red;
                }
                else
                {
                    Points[i].TextColour = Brushes.Green;
                }
                ErrorGraph.Add(new Point(i + 1, Points[i].E));
            }
        }
        
        /// <summary>
        /// Returns false at the first displayed point whose error lies outside plus or minus
        /// PassThreshold; an empty Points list counts as in spec.
        /// </summary>
        private bool PointsInSpec()
        {
            for (int i = 0; i < Points.Count; i++)
            {
                if (Points[i].E > PassThreshold | Points[i].E < -PassThreshold)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// user buttons to adjust the calibration inputs, send them to the device and update the visuals
        /// </summary>
        /// <param name="btn"></param>
        private void RunCal(int btn)
        {
            // The first switch moves CalProgress on according to the button and the current stage,
            // and the second maps the resulting stage to CalScreen. A button that a stage does not
            // handle leaves that stage unchanged.
            switch (CalProgress)
            {
                case CalStage.start: //start calibration
                    Msg = "";
                    // Button 3 skips entering calibration points and goes straight to collecting
                    // verification points against the device's present calibration.
                    if(btn == 3) // use existing cal
                    {
                        currentDisplayInfo = DisplayInfo.calValues;
                        calData.Clear();
                        UpdateDisplay();
                        CurrentPoint = 1;
                        CalProgress = CalStage.verify; //jump to verify point entry
                    }
                    else
                    {
                        // Any other button starts a new calibration: the certificate text fields
                        // are blanked and the entered points are shown with their raw readings.
                        currentDisplayInfo = DisplayInfo.unCalValues;
                        calData.Clear();
                        UpdateDisplay();
                        CurrentPoint = 1;                        

                        CalCertNum = "";
                        CalOrganisation = "";
                        CalPerson = "";
                        CalEquipment = "";
                        CalEquipmentSn = "";
                        CalOther = "";
                        CalProgress = CalStage.collectPoints;
                    }
                    break;

                case CalStage.collectPoints: //collecting calibration points
                    if (btn == 1) //next
                    {
                        CalProgress = CalStage.save;
                        currentDisplayInfo = DisplayInfo.unCalValues;
                        // The calibration date is taken, in UTC, when point collection ends.
                        CalDate = DateTime.UtcNow;
                    }
                    else if (btn == -1) //cancel
                    {
                        // Cancelling re-requests the certificate and makes no UpdateDisplay call
                        // here, so Points changes only once the certificate reaches
                        // NewInfoReceived.
                        isd4000.GetPressureCalCert();
                        CalProgress = CalStage.start;
                        currentDisplayInfo = DisplayInfo.isd4000Cal;
                    }
                    break;
                
                case CalStage.save: //calibration completed -> save
                    if (btn == 1) //save
                    {
                        // The calibration is sent as raw readings paired with applied pressure,
                        // whereas verification sends calibrated readings.
                        ISD4000Device.CalPoint[] cal = new ISD4000Device.CalPoint[calData.Count];
                        for (int i = 0; i < calData.Count; i++)
                        {
                            cal[i] = new ISD4000Device.CalPoint((float)calData[i].measuredUnCal, (float)calData[i].applied);
                        }

                        // After writing, the certificate is requested back and calData is emptied,
                        // so verification points start from an empty list at point 1.
                        isd4000.CalPressure(DateTime.UtcNow, CalCertNum, CalOrganisation, CalPerson, CalEquipment, CalEquipmentSn, CalOther, cal);
                        isd4000.GetPressureCalCert();
                        CalProgress = CalStage.verify;
                        currentDisplayInfo = DisplayInfo.calValues;
                        calData.Clear();
                        UpdateDisplay();
                        CurrentPoint = 1;
                    }
                    else if (btn == -1) //cancel
                    {
                        // Cancelling the save step returns to point collection with calData kept,
                        // so the points can still be edited.
                        currentDisplayInfo = DisplayInfo.calValues;
                        CalProgress = CalStage.collectPoints;
                    }
                    break;

                case CalStage.verify: //collecting verification points
                    if (btn == 1) //save
                    {
                        // Verification pairs the calibrated readings with applied pressure; after
                        // writing them the flow returns to start, and the refreshed certificate
                        // rebuilds the verdict message.
                        ISD4000Device.CalPoint[] verify = new ISD4000Device.CalPoint[calData.Count];
                        for (int i = 0; i < calData.Count; i++)
                        {
                            verify[i] = new ISD4000Device.CalPoint((float)calData[i].measured, (float)calData[i].applied);
                        }

                        isd4000.SetPressureCalVerifyPoints(DateTime.UtcNow, verify);
                        isd4000.GetPressureCalCert();
                        CalProgress = CalStage.start;
                    }
                    else if (btn == -1) //cancel
                    {
                        isd4000.GetPressureCalCert();
                        CalProgress = CalStage.start;
                    }
                    break;

                default:
                    break;
            }

            // CalScreen follows the stage after the transition above, so it is updated even when
            // the button changed nothing.
            switch (CalProgress)
            {
                case CalStage.start:
                    CalScreen = 0;
                    break;

                case CalStage.collectPoints:
                    CalScreen = 1;
                    break;

                case CalStage.save:
                    CalScreen = 2;
                    break;

                case CalStage.verify:
                    CalScreen = 3;
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Suggests a file name built from the device address; the device writes the file only when
        /// ShowDialog returns true, not when it returns false or null.
        /// </summary>
        private void SaveCalToFile()
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.DefaultExt = ".xml";
            dlg.Filter = "xml File (*.xml)|*.xml";

            dlg.FileName = "ISD4000 pressure cal " + isd4000.AddressToString();

            // Show save file dialog box
            Nullable<bool> result = dlg.ShowDialog();
            if (result == true)
            {
                isd4000.SavePressureCalToFile(dlg.FileName);
            }
        }

        /// <summary>
        /// After a confirmed load the certificate is requested, so the lists and the verdict
        /// reflect the loaded calibration.
        /// </summary>
        private void LoadCalFromFile()
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.DefaultExt = ".xml";
            dlg.Filter = "xml File (*.xml)|*.xml";
            
            Nullable<bool> result = dlg.ShowDialog();
            if (result == true)
            {
                isd4000.LoadPressureCalFromFile(dlg.FileName);
                isd4000.GetPressureCalCert();
            }
        }

        /// <summary>
        /// Detaches from the device event so later status and certificate events no longer update
        /// this instance, then clears the view.
        /// </summary>
        private void Close() 
        {            
            isd4000.NewInfoReceived -= NewInfoReceived;
            SetView(null);
        }




        /// <summary>
        /// One entered point: the raw and calibrated readings captured together, the applied
        /// pressure, and a selected flag that UpdateDisplay uses only briefly to track CurrentPoint
        /// through sorting.
        /// </summary>
        public class CalData
        {
            public double measuredUnCal;
            public double measured;
            public double applied;
            public bool selected;

            /// <summary>
            /// The parameters are in the order raw reading, calibrated reading, applied pressure.
            /// </summary>
            public CalData(double raw, double m, double a)
            { 
                measuredUnCal = raw;
                measured = m;
                applied = a;
                selected = false;
            }
        }

        /// <summary>
        /// One row of a displayed list: X is the measured reading, Y the applied pressure and E = Y
        /// - X, so a negative E means the reading is above the applied pressure. E is computed only
        /// in the constructor, so later changes to X or Y leave it as it was.
        /// </summary>
        public class DisplayPoint: MVVM.ObservableProperty
        {
            private double _x;
            private double _y;
            private double _e;
            private Brush _textColour;

            public double X
            {
                get
                {
                    return _x;
                }
                set
                {
                    if (_x == value) return;
                    
                    _x = value;
                    NotifyPropertyChanged("X");
                }
            }
            public double Y
            {
                get
                {
                    return _y;
                }
                set
                {
                    if (_y == value) return;

                    _y = value;
                    NotifyPropertyChanged("Y");
                }
            }
            public double E
            {
                get
                {
                    return _e;
                }
                set
                {
                    if (_e == value) return;

                    _e = value;
                    NotifyPropertyChanged("E");
                }
            }
            public Brush TextColour
            {
                get
                {
                    return _textColour;
                }
                set
                {
                    if (_textColour == value) return;

                    _textColour = value;
                    NotifyPropertyChanged("TextColour");
                }
            }

            public DisplayPoint(double x, double y)
            {
                X = x;
                Y = y;
                // White is only the starting colour; every list that shows points overwrites it.
                TextColour = Brushes.White;
                // Example: measured 9.998 and applied 10.000 give E = 0.002.
                E = y - x;
            }
        }
        /// <summary>
        /// ensures display points match with device cal points
        /// </summary>
        enum DisplayInfo
        {
            /// <summary>
            /// unCalValues and calValues show calData, while isd4000Cal and isd4000Verify show the
            /// device certificate's lists.
            /// </summary>
            unCalValues, calValues, isd4000Cal, isd4000Verify
        }
        /// <summary>
        /// where we are up to in the calibration
        /// </summary>
        enum CalStage
        {
            /// <summary>
            /// RunCal moves through these stages, and CalScreen maps them to 0 to 3 in this order.
            /// </summary>
            start, collectPoints, save, verify
        }
    }
}
