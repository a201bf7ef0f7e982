using System.Windows.Controls;

namespace UI
{
    /// <summary>
    /// Interaction logic for SensorModel.xaml
    /// </summary>
    public partial class SensorModel : UserControl
    {
        public SensorModel()
        {
            InitializeComponent();
        }
    }
}
