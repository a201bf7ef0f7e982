using System.Windows;
using System.Windows.Controls;
using MVVM;

namespace UI.ISD4000
{
    /// <summary>
    /// Interaction logic for PressureCert.xaml
    /// </summary>
    public partial class PressureCert : UserControl
    {
        /// <summary>
        /// Certificate view with no code-behind logic.
        /// </summary>
        public PressureCert()
        {
            InitializeComponent();
        }
    }
}
