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
        /// <summary>
        /// Certificate view. It is printed without being shown, so it lays itself out once its
        /// data is set.
        /// </summary>
        public TemperatureCert()
        {
            InitializeComponent();
            DataContextChanged += (s, e) =>
            {
                Measure(new Size(Width, Height));
                Arrange(new Rect(0, 0, Width, Height));
                UpdateLayout();
            };
        }
    }
}
