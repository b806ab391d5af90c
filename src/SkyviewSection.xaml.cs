using System.Windows;
using System.Windows.Input;

namespace RenneRia
{
    /// <summary>
    /// Chooses the simulator that feeds the Skyview instruments: MIP_172 reads MSFS through
    /// WASimSkyview, SPI_G1T reads X-Plane through XPC and the dataref subscriptions.
    /// </summary>
    public partial class SkyviewSection : Window
    {
        private readonly SimulatorViewModel _simulator = new SimulatorViewModel();

        public SkyviewSection()
        {
            InitializeComponent();
        }

        private void MSFS_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            WASimSkyview.Instance.InitializeWASim();
            new MIP_172(SimulatorType.MSFS).Show();
        }

        private void XPlane_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            XPC.Instance.Connect();
            _simulator.ConnectToXPlane();
            new SPI_G1T().Show();
        }

        private void Back_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => Close();
    }
}
