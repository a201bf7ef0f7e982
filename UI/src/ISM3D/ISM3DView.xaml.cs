/*
 * Code-behind for the ISM3D main view: the view-model constructor makes the given view model the
 * binding source, and a text box wired to TextBox_TextChanged scrolls to its end whenever its text
 * changes.
 */
using System.Windows;
using System.Windows.Controls;

namespace UI.ISM3D
{
    /// <summary>
    /// Interaction logic for ISM3DView.xaml
    /// </summary>
    public partial class ISM3DView : UserControl
    {
        ISM3DViewModel vm;
        public ISM3DView()
        {
            InitializeComponent();
        }
        public ISM3DView(ISM3DViewModel viewModel)
        {
            InitializeComponent();
            vm = viewModel;
            DataContext = viewModel;
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ((TextBox)sender).ScrollToEnd();
        }
    }
}
