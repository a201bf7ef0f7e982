/*
 * Binds the given view model as DataContext and sets the 3D chart camera to a fixed pose, on
 * construction and on each button click.
 */
using MVVM;

namespace UI.AHRS
{
    /// <summary>
    /// Interaction logic for MagCalView.xaml
    /// </summary>
    public partial class MagCalView
    {
        public MagCalView(BaseViewModel vm)
        {
            InitializeComponent();

            DataContext = vm;
            
            ResetCam();
        }      

        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ResetCam();
        }

        void ResetCam()
        {
            Chart.Camera.UpDirection = new System.Windows.Media.Media3D.Vector3D(0, 0, 1);
            Chart.Camera.LookDirection = new System.Windows.Media.Media3D.Vector3D(210, 280, -110);
            // Position is the negated LookDirection, so the camera always looks at the origin.
            Chart.Camera.Position = new System.Windows.Media.Media3D.Point3D(-210, -280, 110);
        }
    }
}
