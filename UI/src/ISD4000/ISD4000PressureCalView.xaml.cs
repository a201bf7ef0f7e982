/*
 * Shows the pressure calibration screen, bound to the view model passed in, and prints a pressure
 * certificate from that view model. The button handler builds a PressureCert that is never
 * displayed and gives it the same view model as its data context. It then forces the certificate's
 * binding and layout and sends it to the printer the user picks.
 */
using HelixToolkit.Wpf;
using GARVOTOR.Devices;
using System.Windows;
using System.Windows.Controls;

namespace UI.ISD4000
{
    /// <summary>
    /// Interaction logic for ISD4000PressureCalView.xaml
    /// </summary>
    public partial class ISD4000PressureCalView : UserControl
    {
        private MVVM.BaseViewModel PressureCalViewModel;
        public ISD4000PressureCalView(MVVM.BaseViewModel vm)
        {
            InitializeComponent();
            this.PressureCalViewModel = vm;
            this.DataContext = vm;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            PrintDialog printDialog = new PrintDialog();
            // ShowDialog returns a nullable bool, so comparing it with true skips printing both
            // when the user cancels and when the result is null.
            if (printDialog.ShowDialog() == true)
            {
                PressureCert cert = new PressureCert();
                cert.DataContext = this.PressureCalViewModel;
                // The certificate is never shown: let its pending bindings run, then lay it out.
                cert.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
                cert.Measure(new Size(cert.Width, cert.Height));
                cert.Arrange(new Rect(0, 0, cert.Width, cert.Height));
                cert.UpdateLayout();
                printDialog.PrintVisual(cert, "Pressure Calibration");
            }
        }
    }
}
