/*
 * Code-behind for the TemperatureCert view; its constructor only loads the XAML and sets no data
 * context.
 */
using System.Windows;
using System.Windows.Controls;
using MVVM;

namespace UI.ISD4000
{
    /// <summary>
    /// Interaction logic for TemperatureCert.xaml
    /// </summary>
    public partial class TemperatureCert : UserControl
    {
        public TemperatureCert()
        {
            InitializeComponent();
        }
    }
}
