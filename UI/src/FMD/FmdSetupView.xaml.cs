using System.Windows.Controls;

namespace UI.FMD
{
    /// <summary>
    /// Interaction logic for FmdSetupView.xaml
    /// </summary>
    public partial class FmdSetupView : UserControl
    {
        public FmdSetupView(FmdViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
