/*
 * Shows a draggable panel of six gauges: airspeed, attitude, altimeter, turn-and-slip coordinator,
 * directional gyro and variometer. Each gauge is an object built over named XAML transforms and
 * elements when the window is created. Each one's Unsubscribe is called when the window closes,
 * and dragging with the left mouse button moves the window.
 */
using Microsoft.FlightSimulator.SimConnect;
using System;
using WASimCommander.CLI.Enums;
using WASimCommander.CLI.Structs;
using System.IO.Pipes;
using System.Windows;
using System.Windows.Controls;
using XPlaneConnector;
using XPlaneConnector.DataRefs;

namespace RenneRia
{
    /// <summary>
    /// Interaction logic for SPI_G1T.xaml
    /// </summary>
    public partial class SPI_G1T : Window
    {


        private Airspeed airspeed;

        private AttitudeIndicator_SPI attitudeIndicator;
        private Altimeter_SPI altimeter;
        private TurnAndSlipCoordinator turnAndSlipCoordinator;
        private DirectionalGyro directionalGyro;
        private Variometer variometer;

        public SPI_G1T()
        {
            InitializeComponent();

            // The Skyview data-ref manager singleton is fetched before any instrument is created.
            DataRefSubscriptionManagerSkyview instance = DataRefSubscriptionManagerSkyview.Instance;
            InitializeInstruments();

        }


        private void InitializeInstruments()

        {
            airspeed = new Airspeed(ASNRotation, ASCRotation, null);  // Airspeed instrument
            attitudeIndicator = new AttitudeIndicator_SPI(AIRotation, HorizonPosition, HoopPosition, AIOff);  // Attitude Indicator
            altimeter = new Altimeter_SPI(AltNeedle100, AltNeedle1000, AltDisc, BarometerCard, null);  // Altimeter
            turnAndSlipCoordinator = new TurnAndSlipCoordinator(Gyro, Slip, TSCBatteryOff);
            directionalGyro = new DirectionalGyro(DGCompass, DGHeadingBug, DGOff);
            variometer = new Variometer(VMNeedle);
        }

        /// <summary>
        /// The null-conditional calls allow for any instrument field that was never assigned.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            airspeed?.Unsubscribe();
            attitudeIndicator?.Unsubscribe();
            altimeter?.Unsubscribe(null);
            turnAndSlipCoordinator?.Unsubscribe();
            directionalGyro?.Unsubscribe();
            variometer?.Unsubscribe();
        }

        /// <summary>
        /// Only a left-button press starts DragMove.
        /// </summary>
        private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left && e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
                this.DragMove();
        }
    }
}
