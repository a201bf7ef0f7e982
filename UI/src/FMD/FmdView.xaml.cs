/*
 * User control bound to a view model; releasing a key in its text box refreshes the pipe graphic,
 * and its button opens a report window on the same view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace UI.FMD
{
    /// <summary>
    /// Interaction logic for FmdView.xaml
    /// </summary>
    public partial class FmdView : UserControl
    {
        /// <summary>
        /// Null when the parameterless constructor is used, so a report opened then gets a null
        /// DataContext.
        /// </summary>
        MVVM.BaseViewModel FmdVm;

        public FmdView()
        {
            InitializeComponent();
        }

        public FmdView(MVVM.BaseViewModel vm)
        {
            InitializeComponent();
            this.FmdVm = vm;
            this.DataContext = vm;
        }

        private void TextBox_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            pipeGraphic.Refresh();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
           
            
            var report = new FmdReport(FmdVm);

            report.Show();

        }
    }
}
