using System.Windows;

namespace seaView
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The view model is built once the window exists: it hooks the first window's Closing,
        /// and the saved settings size the main window.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            Content = new UI.MainViewModel().View;
        }
    }
}
