/*
 * Shows the temperature calibration screen, bound to the view model passed in, and prints a
 * temperature certificate from that view model. Printing builds a TemperatureCert that is never
 * displayed and shares the same view model. It runs the certificate's bindings and layout, then
 * hands it to the print dialog.
 */
using HelixToolkit.Wpf;
using GARVOTOR.Devices;
using System.Windows;
using System.Windows.Controls;

namespace UI.ISD4000
{
    /// <summary>
    /// Interaction logic for ISD4000TemperatureCalView.xaml
    /// </summary>
    public partial class ISD4000TemperatureCalView : UserControl
    {
        private MVVM.BaseViewModel TemperatureCalViewModel;
        public ISD4000TemperatureCalView(MVVM.BaseViewModel vm)
        {
            InitializeComponent();
            this.TemperatureCalViewModel = vm;
            this.DataContext = vm;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            PrintDialog printDialog = new PrintDialog();
            if (printDialog.ShowDialog() == true)
            {
                TemperatureCert cert = new TemperatureCert();
                cert.DataContext = this.TemperatureCalViewModel;
                // The certificate is never shown: let its pending bindings run, then lay it out.
                cert.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
                // Measure and Arrange use the certificate's own Width and Height, so the printed
                // visual takes exactly that size and not the size of the printable area.
                cert.Measure(new Size(cert.Width, cert.Height));
                cert.Arrange(new Rect(0, 0, cert.Width, cert.Height));
                cert.UpdateLayout();
                printDialog.PrintVisual(cert, "Temperature Calibration");
            }
        }
    }
}
