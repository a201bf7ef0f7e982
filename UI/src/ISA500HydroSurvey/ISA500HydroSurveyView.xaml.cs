using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HelixToolkit.Wpf;

namespace UI.ISA500HydroSurvey
{
	/// <summary>
	/// Interaction logic for ISA500HydroSurveyView.xaml
	/// </summary>
	public partial class ISA500HydroSurveyView : UserControl
	{
		private ISA500HydroSurveyViewModel vm;

		public ISA500HydroSurveyView()
		{
			this.InitializeComponent();
		}

		public ISA500HydroSurveyView(ISA500HydroSurveyViewModel viewModel)
		{
			this.InitializeComponent();
			vm = viewModel;
            this.DataContext = viewModel;
		}

		private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			TextBox tb = sender as TextBox;
			// Keeps the newest text in view as lines are appended to the box.
			tb.ScrollToEnd();
		}

		/// <summary>
		/// Zoom extent depending on which chart view is displayed
		/// </summary>
		public void ZoomExtents()
		{
			// vm is only set by the view-model constructor, so this needs that constructor.
			// DisplayMode true zooms the 3D chart, and false zooms the 2D plot.
			if (vm.DisplayMode)
			{
				this.Chart.ZoomExtents(0);
			}
			else
			{
				this.plot.ZoomExtent();
			}
		}

		/// <summary>
		/// Handle zoom extent button event
		/// </summary>
		/// <param name="sender">Sender</param>
		/// <param name="e">Event arguments</param>
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			this.ZoomExtents();
		}

		/// <summary>
		/// Handled only numeric characters in data entry box
		/// </summary>
		/// <param name="sender">Sender</param>
		/// <param name="e">Event arguments</param>
		private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Only allow digits, period, delete, backspace and arrow keys; with Shift the top-row
			// digits type symbols, so they are refused
			e.Handled = (((e.Key < Key.D0) || (e.Key > Key.D9)) &&
				((e.Key < Key.NumPad0) || (e.Key > Key.NumPad9)) &&
				((e.Key != Key.Delete) && (e.Key != Key.Back) && (e.Key != Key.Left) && (e.Key != Key.Right)) &&
				(e.Key != Key.OemPeriod)) ||
				(((Keyboard.Modifiers & ModifierKeys.Shift) != 0) && (e.Key >= Key.D0) && (e.Key <= Key.D9));

			// Enter is not among the allowed keys, so it is swallowed. Moving focus to the plot
			// takes focus away from the entry box.
			if (e.Key == Key.Enter)
			{
				this.plot.Focus();
			}
		}
	}
}
