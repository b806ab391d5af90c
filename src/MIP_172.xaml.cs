/*
 * Shows an airspeed indicator, attitude indicator and altimeter driven by MSFS instrument objects,
 * and lets outside commands move, rotate, hide and dim them, saving the layout in application
 * settings. The constructor starts a named-pipe listener, builds the instruments, subscribes to
 * CommandBridge events, then restores the saved rotation and grid position. Pipe messages arrive
 * on a background loop, and UI changes are marshalled through the Dispatcher. Brightness events
 * become the opacity of three dark overlays. OnClosed undoes the subscriptions, saves the position
 * and ends the listener by clearing _keepListening and disposing _pipeServer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RenneRia.Properties;
using SimConnect = Microsoft.FlightSimulator.SimConnect;
using XPlaneConnector.DataRefs;

namespace RenneRia
{
    public partial class MIP_172 : Window
    {

        private Airspeed airspeed;

        private AttitudeIndicator attitudeIndicator;
        private Altimeter altimeter;

        /// <summary>
        /// Built in InitializeInstruments over the XAML transforms and elements, each also given
        /// this window.
        /// </summary>
        private Airspeed_MSFS airspeedMSFS;

        private AttitudeIndicator_MSFS attitudeIndicatorMSFS;
        private Altimeter_MSFS altimeterMSFS;
        private SimulatorType _simulatorType;
        /// <summary>
        /// Shared by the listener loop, which replaces it on every pass, and OnClosed, which
        /// disposes it to end a pending wait.
        /// </summary>
        private NamedPipeServerStream _pipeServer;
        /// <summary>
        /// Checked only at the top of the listener loop, so the loop stops after its current pass
        /// ends.
        /// </summary>
        private bool _keepListening = true;
        /// <summary>
        /// Starts true, so the first "Toggle" message collapses the grids and the second shows them
        /// again.
        /// </summary>
        private bool _isVisible = true;

        /// <summary>
        /// Each MoveGrid command shifts the grid by this many device-independent units.
        /// </summary>
        private const double MoveStep = 1.0;
        private int currentRotation = 0;

        /// <summary>
        /// The listener runs synchronously only up to its first await, so construction continues
        /// without waiting for a pipe client.
        /// </summary>
        public MIP_172(SimulatorType simulatorType)
        {
            InitializeComponent();
            this._simulatorType = simulatorType;

            StartListeningForMessagesAsync();
            InitializeInstruments();

            // These are static events, so OnClosed must remove these handlers or the closed window
            // stays reachable through CommandBridge.
            CommandBridge.MoveGrid += MoveGrid;
            CommandBridge.SaveGridPosition += SaveMIPPosition;
            CommandBridge.RotateGrid += RotateInstruments;
            LoadSavedRotation();


            // All four settings at zero is read as "never saved", so the current layout becomes
            // the stored baseline; otherwise the saved layout is applied.
            if (Properties.Settings.Default.GridWidth == 0 && Properties.Settings.Default.GridHeight == 0 && Properties.Settings.Default.GridTop == 0 && Properties.Settings.Default.GridLeft == 0)
            {
                SaveGridPosition();
            }
            else
            {
                LoadGridPosition();
            }

        }

        /// <summary>
        /// Only the exact payload "Save" stores the position; any other string is ignored.
        /// </summary>
        private void SaveMIPPosition(string data)
        {
            if (data == "Save")
            {
                SaveGridPosition();
            }
        }

        private void InitializeInstruments()
        {
            airspeedMSFS = new Airspeed_MSFS(ASNRotation, ASCRotation, this);
            attitudeIndicatorMSFS = new AttitudeIndicator_MSFS(AIRotation, HorizonPosition, HoopPosition, AIOff, this);
            altimeterMSFS = new Altimeter_MSFS(AltNeedle100, AltNeedle1000, AltDisc, BarometerCard, this);

            // A title match for 2024 uses OnInstrumentBrightnessChanged; "2020" and "No MSFS
            // running" both take the other branch and subscribe to
            // OnInstrumentBrightnessChanged20.
            if (GetRunningMSFSVersion() == "2024")
            {
                WASimSkyview.Instance.OnInstrumentBrightnessChanged += MSFSBrightness;
            }
            else
            {
                WASimSkyview.Instance.OnInstrumentBrightnessChanged20 += MSFSBrightness;

            }

            // Called after subscribing so that any events it raises reach MSFSBrightness.
            WASimSkyview.Instance.RetriggerEvents();

        }

        /// <summary>
        /// A non-integer payload is ignored. For example, "90" sets all four transforms to 90
        /// degrees so the circles and hoop turn together, and the value is saved at once.
        /// </summary>
        private void RotateInstruments(string rotationAngle)
        {
            if (int.TryParse(rotationAngle, out int newRotation))
            {
                Circle1Rotation.Angle = newRotation;
                Circle2Rotation.Angle = newRotation;
                Circle2HoopRotation.Angle = newRotation;
                Circle3Rotation.Angle = newRotation;
                currentRotation = newRotation;

                RenneRia.Properties.Settings.Default.MIPRotation = newRotation;
                RenneRia.Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Zero is the default setting, so it is skipped and the angles from the XAML stay in
        /// place.
        /// </summary>
        private void LoadSavedRotation()
        {
            int savedRotation = RenneRia.Properties.Settings.Default.MIPRotation;
            if (savedRotation != 0)
            {
                Circle1Rotation.Angle = savedRotation;
                Circle2Rotation.Angle = savedRotation;
                Circle2HoopRotation.Angle = savedRotation;
                Circle3Rotation.Angle = savedRotation;
                currentRotation = savedRotation;
            }
        }

        /// <summary>
        /// The position is saved while MovableGrid still holds its final values. The pipe is
        /// disposed after _keepListening is cleared, so the loop's pending wait fails, its catch
        /// logs the error, and the while condition then exits.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {


            CommandBridge.RotateGrid -= RotateInstruments;
            CommandBridge.MoveGrid -= MoveGrid;
            CommandBridge.SaveGridPosition -= SaveMIPPosition;
            SaveGridPosition();
            base.OnClosed(e);
            airspeed?.Unsubscribe();
            attitudeIndicator?.Unsubscribe();
            altimeter?.Unsubscribe(null);

            airspeedMSFS?.Unsubscribe();
            attitudeIndicatorMSFS?.Unsubscribe();
            altimeterMSFS?.Unsubscribe(null);

            airspeed = null;
            attitudeIndicator = null;
            altimeter = null;

            airspeedMSFS = null;
            attitudeIndicatorMSFS = null;
            altimeterMSFS = null;



            DataRefSubscriptionManagerSkyview.Instance.Brightness -= BrightnessHandler;
            WASimSkyview.Instance.OnInstrumentBrightnessChanged -= MSFSBrightness;






            _keepListening = false;



            // Disposal errors are only logged, and the finally block clears the field whether or
            // not disposal worked.
            if (_pipeServer != null)
            {
                try
                {
                    if (_pipeServer.IsConnected)
                    {
                        _pipeServer.Disconnect();
                    }
                    _pipeServer.Dispose();
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("Error disposing of named pipe server: " + ex.Message);
                }
                finally
                {
                    _pipeServer = null;
                }
            }

        }

        /// <summary>
        /// Scans every process's main window title and returns on the first match. A title
        /// containing "Microsoft Flight Simulator 2024" gives "2024", and a title exactly
        /// "Microsoft Flight Simulator" gives "2020". A process whose title cannot be read is
        /// skipped by the empty catch.
        /// </summary>
        public static string GetRunningMSFSVersion()
        {

            foreach (Process proc in Process.GetProcesses())
            {

                try
                {
                    string title = proc.MainWindowTitle;
                    if (string.IsNullOrWhiteSpace(title))
                    {
                        continue;
                    }
                    if (title.Contains("Microsoft Flight Simulator 2024"))
                        return "2024";
                    else if (title.Equals("Microsoft Flight Simulator"))
                        return "2020";
                }
                catch
                { }
            }
            return "No MSFS running";
        }


        /// <summary>
        /// Each pass replaces the server with a new inbound, single-instance, message-mode pipe
        /// named "SkyViewPipe" and waits for one client. It then reads lines until that client
        /// disconnects. An IOException or any other exception is logged, and the loop starts again
        /// with a new server.
        /// </summary>
        private async Task StartListeningForMessagesAsync()
        {
            while (_keepListening)
            {
                try
                {
                    _pipeServer?.Dispose();
                    _pipeServer = new NamedPipeServerStream("SkyViewPipe", PipeDirection.In, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous);
                    await _pipeServer.WaitForConnectionAsync();

                    // By default the StreamReader disposes the pipe stream when this block ends.
                    // The next pass's Dispose call then acts on a stream that is already disposed,
                    // which Dispose allows.
                    using (var reader = new StreamReader(_pipeServer))
                    {
                        while (_pipeServer.IsConnected)
                        {
                            string message = await reader.ReadLineAsync();
                            // ReadLineAsync returns null at end of stream; that case and blank
                            // lines are skipped.
                            if (!string.IsNullOrEmpty(message))
                            {
                                await Dispatcher.InvokeAsync(() =>
                                {
                                    Debug.WriteLine("Received message: " + message);
                                });
                                // Runs on the listener's context; HandleMessage marshals its own
                                // UI work.
                                HandleMessage(message);
                            }
                        }
                    }
                }
                catch (IOException ex)
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        Debug.WriteLine("Pipe error: " + ex.Message);
                    });
                }
                catch (Exception ex)
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        Debug.WriteLine("Unexpected error: " + ex.Message);
                    });
                }
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive. Dispatcher.Invoke blocks the listener until the
        /// toggle has run on the UI thread.
        /// </summary>
        private void HandleMessage(string message)
        {
            if (message == "Toggle")
            {
                Dispatcher.Invoke(() =>
                {
                    ToggleGridVisibility();
                });
            }
        }

        /// <summary>
        /// One flag drives all four elements, so they always share the same visibility.
        /// </summary>
        private void ToggleGridVisibility()
        {
            _isVisible = !_isVisible;
            AirspeedGrid.Visibility = _isVisible ? Visibility.Visible : Visibility.Collapsed;
            AttitudeIndicator.Visibility = _isVisible ? Visibility.Visible : Visibility.Collapsed;
            AttitudeHoopGrid.Visibility = _isVisible ? Visibility.Visible : Visibility.Collapsed;
            AltimeterGrid.Visibility = _isVisible ? Visibility.Visible : Visibility.Collapsed;

            Debug.WriteLine("Grids are now " + (_isVisible ? "Visible" : "Collapsed"));
        }

        /// <summary>
        /// Brightness is inverted into overlay opacity. For example, bright 0.25 gives opacity 0.75
        /// on each dark overlay, so brighter means less darkening.
        /// </summary>
        private void BrightnessHandler(float bright)
        {
            var brightness = bright;
            float mappedBrightness = 1.0f - brightness;

            Dispatcher.Invoke(() =>
            {
                ASDark.Opacity = mappedBrightness;
                ATTDark.Opacity = mappedBrightness;
                ALTDark.Opacity = mappedBrightness;

            });
        }
        /// <summary>
        /// The position is saved before the move, so the stored value trails one step until the
        /// next save or close. Direction is matched case-insensitively: "UP" with top 100 sets top
        /// to 99. Unknown directions move nothing.
        /// </summary>
        public void MoveGrid(string direction)
        {
            SaveGridPosition();

            Debug.WriteLine("Moving grid in direction: " + direction);

            double currentTop = Canvas.GetTop(MovableGrid);
            double currentLeft = Canvas.GetLeft(MovableGrid);

            switch (direction.ToLower())
            {
                case "up":
                    Canvas.SetTop(MovableGrid, currentTop - MoveStep);
                    break;
                case "down":
                    Canvas.SetTop(MovableGrid, currentTop + MoveStep);
                    break;
                case "left":
                    Canvas.SetLeft(MovableGrid, currentLeft - MoveStep);
                    break;
                case "right":
                    Canvas.SetLeft(MovableGrid, currentLeft + MoveStep);
                    break;
            }

        }

        /// <summary>
        /// Saves the rendered size (ActualWidth/ActualHeight) along with the canvas offsets.
        /// </summary>
        private void SaveGridPosition()
        {
            double currentTop = Canvas.GetTop(MovableGrid);
            double currentLeft = Canvas.GetLeft(MovableGrid);
            double width = MovableGrid.ActualWidth;
            double height = MovableGrid.ActualHeight;

            Properties.Settings.Default.GridTop = currentTop;
            Properties.Settings.Default.GridLeft = currentLeft;
            Properties.Settings.Default.GridWidth = width;
            Properties.Settings.Default.GridHeight = height;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Sets Width and Height explicitly from the saved rendered size, which fixes the grid at
        /// that size.
        /// </summary>
        private void LoadGridPosition()
        {
            Canvas.SetTop(MovableGrid, RenneRia.Properties.Settings.Default.GridTop);
            Canvas.SetLeft(MovableGrid, RenneRia.Properties.Settings.Default.GridLeft);
            MovableGrid.Width = RenneRia.Properties.Settings.Default.GridWidth;
            MovableGrid.Height = RenneRia.Properties.Settings.Default.GridHeight;
        }

        /// <summary>
        /// Takes a percentage. For example, 80 becomes 0.8 and gives overlay opacity 0.2.
        /// </summary>
        private void MSFSBrightness(int bright)
        {
            float realBrightness = bright / 100f;
            var brightness = realBrightness;
            float mappedBrightness = 1.0f - brightness;

            Dispatcher.Invoke(() =>
            {
                ASDark.Opacity = mappedBrightness;
                ATTDark.Opacity = mappedBrightness;
                ALTDark.Opacity = mappedBrightness;

            });
        }
    }
}
