/*
 * Wraps an Ahrs object for a gyro calibration view bound to itself. One command calls AutoGyroBias
 * and then closes; the other only closes. Closing clears View and calls SetView with null.
 */
using System.Windows;
using System.Windows.Input;
using MVVM;
using GARVOTOR.Devices;

namespace UI.AHRS
{
    public class GyroCalViewModel : BaseViewModel
    {
        private Ahrs ahrs;

        public ICommand SetGyroCalCmd { get; set; }
        public ICommand CloseGyroViewCmd { get; set; }

        public GyroCalViewModel(Ahrs a)
        {
            ahrs = a;

            View = new GyroCalView(this);
            SetGyroCalCmd = new RelayCommand(p => { ZeroGyro(); });
            CloseGyroViewCmd = new RelayCommand(p => { Close(); });
        }
        private void ZeroGyro()
        {
            ahrs.AutoGyroBias();
            Close();
        }
        private void Close()
        {
            View = null;
            SetView(null);
        }
    }
}
