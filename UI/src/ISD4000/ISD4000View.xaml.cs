/*
 * Shows the ISD4000 screen and makes the view model passed to its constructor the source for its
 * bindings.
 */
using System.Windows.Controls;

namespace UI.ISD4000
{
    /// <summary>
    /// Interaction logic for ISD4000View.xaml
    /// </summary>
    public partial class ISD4000View : UserControl
    {
        public ISD4000View(ISD4000ViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
