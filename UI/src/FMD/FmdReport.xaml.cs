/*
 * Report window bound to a view model and stamped with today's short date; its button refreshes
 * the pipe graphic, then prints the report content through a print dialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;


namespace UI.FMD
{
    /// <summary>
    /// Interaction logic for FmdReport.xaml
    /// </summary>
    public partial class FmdReport : Window
    {
        public FmdReport()
        {
            InitializeComponent();
        }

        public FmdReport(MVVM.BaseViewModel vm)
        {
            InitializeComponent();
            this.DataContext = vm;
            tbDate.Text = DateTime.Now.ToShortDateString();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            pipeGraphic.Refresh();

            var dialog = new System.Windows.Controls.PrintDialog();

            // ShowDialog returns bool?, so printing happens only on an explicit true.
            if (dialog.ShowDialog()== true)
            {
                dialog.PrintVisual(ReportContent, "FMD Report");
            }
        }
    }
}
