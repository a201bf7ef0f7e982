using System.Windows.Controls;

namespace UI.ISA500
{
    /// <summary>
    /// Interaction logic for ISA500View.xaml
    /// </summary>
    public partial class ISA500View : UserControl
    {
        public ISA500View(ISA500ViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
