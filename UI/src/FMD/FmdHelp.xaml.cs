/*
 * Help window whose close request is turned into hiding it.
 */
#region Using Directives

using System.Windows;
using System.ComponentModel;

#endregion

namespace UI.FMD
{
    /// <summary>
    /// Interaction logic for FmdHelp.xaml
    /// </summary>
    public partial class FmdHelp : Window
    {

        #region Constructors

        public FmdHelp()
            : base()
        {
            InitializeComponent();
        }// ctor()

        #endregion

        #region Event Handling

        protected override void OnClosing(CancelEventArgs e)
        {
            Visibility = System.Windows.Visibility.Hidden;
            // Without cancelling, WPF would close the window, and a closed window cannot be shown
            // again, so any holder of this instance could not reopen it.
            e.Cancel = true;
        }

        #endregion





    }// class
}// ns
