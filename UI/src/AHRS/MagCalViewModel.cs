/*
 * Runs a magnetometer calibration inside the parent screen: turning AquireMagData on clears the
 * plot, enables the device poller and starts a capture, and each raw-reading frame then adds one
 * Point3D while capturing. In calibration mode (MagAquireModeCal) points are red and the device
 * range is loosened first; SetMagCal computes the correction, replots the corrected samples in
 * green and saves it. Close undoes device-side state and reports back through SetView.
 */
using System.Collections.ObjectModel;
using System.Windows.Media.Media3D;
using System.Windows.Media;
using GARVOTOR.Devices;
using System.Collections.Generic;

namespace UI.AHRS
{
    public class MagCalViewModel : MVVM.BaseViewModel
    {
        GARVOTOR.Devices.Ahrs ahrs;

        ObservableCollection<Point3D> _data3D;
        public ObservableCollection<Point3D> Data3D
        {
            get { return _data3D; }
            set
            {
                _data3D = value;
                NotifyPropertyChanged("Data3D");
            }
        }

        Color _graphPointColour;
        public Color GraphPointColour
        {
            get { return _graphPointColour; }
            set
            {
                _graphPointColour = value;
                NotifyPropertyChanged("GraphPointColour");
            }
        }
        bool _aquireMagData;
        public bool AquireMagData
        {
            get { return _aquireMagData; }
            set
            {
                _aquireMagData = value;
                // Setting false always disables the poller, even if capture was already off;
                // SetMagCal and Close both rely on this.
                if (_aquireMagData)
                    StartCal();
                else
                    ahrs.imuPoller.enabled = false;
                NotifyPropertyChanged("AquireMagData");
            }
        }

        bool _magAquireModeCal;
        public bool MagAquireModeCal
        {
            get { return _magAquireModeCal; }
            set
            {
                _magAquireModeCal = value;
                // Red marks points captured in calibration mode, green all others; StartCal
                // reapplies the same choice.
                if (_magAquireModeCal)
                    GraphPointColour = Colors.Red;
                else
                    GraphPointColour = Colors.Green;                
                NotifyPropertyChanged("MagAquireModeCal");
            }
        }
        bool _setCalEnable;
        public bool SetCalEnable
        {
            get { return _setCalEnable; }
            set
            {
                _setCalEnable = value;
                NotifyPropertyChanged("SetCalEnable");
            }
        }

        public System.Windows.Input.ICommand SetMagCalCmd { get; set; }
        public System.Windows.Input.ICommand CloseMagViewCmd { get; set; }

        public MagCalViewModel(Ahrs a)
        {
            ahrs = a;
            View = new MagCalView(this);
            
            Data3D = new ObservableCollection<Point3D>();
            ahrs.NewImuDataReceived += NewImuDataReceived;
            SetCalEnable = false;

            SetMagCalCmd = new MVVM.RelayCommand(p =>{ SetMagCal();});
            CloseMagViewCmd = new MVVM.RelayCommand(p => { Close(); });

            ahrs.imuPoller.interval = 100;
        }

        void NewImuDataReceived(Ahrs.DataType dataType)
        {
            if (dataType != Ahrs.DataType.imuData)
                return;

            double mx = ahrs.imuData.magX;
            double my = ahrs.imuData.magY;
            double mz = ahrs.imuData.magZ;

            if (AquireMagData)
            {
                Data3D.Add(new Point3D(mx, my, mz));
                // The threshold counts ahrs.magData, the device's own sample list, not Data3D;
                // once it holds 100 or more samples in calibration mode, SetCalEnable turns true.
                if (MagAquireModeCal && ahrs.magData.Count >= 100)
                    SetCalEnable = true;
            }
        }
        void Close()
        {
            View = null;
            ahrs.imuPoller.enabled = false;
            AquireMagData = false;
            ahrs.NewImuDataReceived -= NewImuDataReceived;
            // Poller and capture stop and the handler is detached before the device bias is
            // restored and its samples cleared; SetView(null) then lets the parent re-enable
            // polling.
            ahrs.RestoreMagBias();
            ahrs.ClearMagCalData();
            SetView?.Invoke(null);
        }

        void StartCal()
        {
            Data3D.Clear();
            GraphPointColour = _magAquireModeCal ? Colors.Red : Colors.Green;
            
            ahrs.imuPoller.enabled = true;

            if(_magAquireModeCal)
                ahrs.SetMagBias(-1, -1, -1, 1, 1, 1, Ahrs.ImuSetOption.set);
            else
                ahrs.RestoreMagBias();

            SetCalEnable = false;
            ahrs.StartMagCal();
            
        }

        void SetMagCal()
        {
            ahrs.imuPoller.enabled = false;
            // Clearing AquireMagData disables the poller again through its setter, and clearing
            // MagAquireModeCal turns the colour green.
            AquireMagData = false;
            MagAquireModeCal = false;
            SetCalEnable = false;

            Ahrs.MagCalValues corr = ahrs.CalculateMagCorrection();
            // The correction is applied to the same ahrs.magData list it was computed from, so the
            // replot shows the captured points after correction.
            List<Ahrs.XYZData> calData = ApplyCalToData(ahrs.magData, corr);
            Data3D.Clear();
            GraphPointColour = Colors.Green;
            for (int n = 0; n < calData.Count; n++)
                Data3D.Add(new Point3D(calData[n].x, calData[n].y, calData[n].z));

            ahrs.SetMagBias(corr.minX, corr.minY, corr.minZ, corr.maxX, corr.maxY, corr.maxZ, Ahrs.ImuSetOption.setAndSave);
            // Reads the values back so the parent's bias fields update when the imuCal frame
            // arrives.
            ahrs.GetImuCal();
            
        }

        List<Ahrs.XYZData> ApplyCalToData(List<Ahrs.XYZData> magData, Ahrs.MagCalValues cal)
        {
            List<Ahrs.XYZData> corrected = new List<Ahrs.XYZData>();
            for(int n = 0; n< magData.Count; n++)
            {
                // Each axis is shifted by its offset, then scaled: x = 30, offsetX = 10,
                // multiplierX = 0.05 gives (30 − 10) × 0.05 = 1.
                double x = (magData[n].x - cal.offsetX) * cal.multiplierX;
                double y = (magData[n].y - cal.offsetY) * cal.multiplierY;
                double z = (magData[n].z - cal.offsetZ) * cal.multiplierZ;
                corrected.Add(new Ahrs.XYZData(x, y, z));
            }
            return corrected;
        }
    }
}
