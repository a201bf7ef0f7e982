using System.Windows;
using System.Windows.Controls.Primitives;

namespace CustomControl
{
    /// <summary>
    /// An on/off switch with a sliding knob; IsChecked binds two ways by default.
    /// </summary>
    public class HorizontalToggleSwitch : ToggleButton
    {
        static HorizontalToggleSwitch()
        {
            // The look comes from a default style keyed on the switch type (Themes/Generic.xaml).
            DefaultStyleKeyProperty.OverrideMetadata(typeof(HorizontalToggleSwitch),
                new FrameworkPropertyMetadata(typeof(HorizontalToggleSwitch)));
        }
    }
}
