/*
 * Gyro calibration view whose constructor loads its markup and binds to the view model passed in.
 */
using System.Windows.Controls;

namespace UI.AHRS
{
    /// <summary>
    /// Interaction logic for GyroCalView.xaml
    /// </summary>
    public partial class GyroCalView : UserControl
    {
        public GyroCalView(MVVM.BaseViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
