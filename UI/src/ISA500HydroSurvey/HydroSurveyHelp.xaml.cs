using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace UI.ISA500HydroSurvey
{
	/// <summary>
	/// Interaction logic for HydroSurveyHelp.xaml
	/// </summary>
	public partial class HydroSurveyHelp : Window
	{
		public HydroSurveyHelp()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Override closing - just set visibility to collapse so that we can re-display the window later
		/// </summary>
		/// <param name="e">Event arguments</param>
		protected override void OnClosing(CancelEventArgs e)
		{
			// Cancelling the close keeps this window instance alive, so it can be shown again
			// later. Only its visibility changes.
			this.Visibility = Visibility.Collapsed;
			e.Cancel = true;
		}
	}
}
