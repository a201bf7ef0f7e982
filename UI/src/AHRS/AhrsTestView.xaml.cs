/*
 * User control that loads its markup in the constructor and binds to whichever view model it is
 * given, by making it the DataContext.
 */
using System.Windows.Controls;
using System.Windows;
using GARVOTOR.Devices;
using MVVM;

namespace UI.AHRS
{
    /// <summary>
    /// Interaction logic for AhrsTestView.xaml
    /// </summary>
    public partial class AhrsTestView : UserControl
    {
        public AhrsTestView(MVVM.BaseViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
