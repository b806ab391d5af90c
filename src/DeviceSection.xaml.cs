/*
 * Shows a window of device cards whose overlay rectangles turn green when the device with the
 * mapped PID has a COM port, and opens each device's calibration or settings window on click. It
 * borrows the DeviceManager from the open MainWindow and colours every overlay once the window has
 * loaded. It then follows CommandBridge.DeviceConnectionChanged to recolour single overlays as
 * devices come and go. The circuit-breaker card is shared with the ignition panel:
 * BreakerPanelMode picks its image, its label and its PID in _overlayToPID. Closing waits until
 * the close storyboard finishes, and the connection subscription is dropped on the first close
 * attempt.
 */
using RenneRia.ClassSettings;
using RenneRia.DeviceHandler;
using RenneRia.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace RenneRia
{
    public partial class DeviceSection : Window
    {
        private DeviceManager _deviceManager;

        // Green fill applied dynamically to overlays when connected
        private static readonly Brush ConnectedBrush =
            new SolidColorBrush(Color.FromArgb(140, 0, 220, 100));

        // Maps overlay rectangle name → device PID
        private readonly Dictionary<string, string> _overlayToPID = new Dictionary<string, string>
        {
            { "RudderOverlay",           "DECC" },
            { "CompassOverlay",          "DED8" },
            { "AudioPanelOverlay",       "DED6" },
            { "YokeOverlay",             "DECB" },
            { "FlapsPanelOverlay",       "DED0" },
            { "ParkingBrake",            "DEC3" },
            { "TrimWheelOverlay",        "DECF" },
            { "MIPOverlay",              "DED7" },
            { "SwitchPanelOverlay",      "DECD" },
            { "G1000Overlay",            "DED5" },
            { "HobbsOverlay",            "DED4" },
            { "ELTOverlay",              "DED3" },
            { "ThrottleOverlay",         "DEC7" },
            { "FuelTankOverlay",         "DEC4" },
            { "CircuitBreakerOverlay",   "DECE" },
        };

        public DeviceSection()
        {
            InitializeComponent();

            // Looks up the first open MainWindow to share its DeviceManager; when none is open,
            // _deviceManager stays null and RefreshAllConnectionColors returns at once on every
            // call.
            var mainWindow = Application.Current.Windows
                .OfType<MainWindow>()
                .FirstOrDefault();

            _deviceManager = mainWindow?._deviceManager;

            // Subscribe AFTER construction is complete, and unsubscribe on close
            CommandBridge.DeviceConnectionChanged += OnDeviceConnectionChanged;

            // Run after window is fully loaded so FindName works
            this.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Loaded,
                new Action(RefreshAllConnectionColors));

            // Runs synchronously, so _overlayToPID already holds the mode's circuit-breaker PID
            // when the refresh queued above runs at Loaded priority.
            RefreshCBPCardImage();

        }

        private void RefreshCBPCardImage()
        {
            // Mode 0 selects the breaker panel; any other value, not just 1, selects the ignition
            // panel's image, smaller size and PID.
            if (Settings.Default.BreakerPanelMode == 0)
            {
                // Circuit Breaker Panel selected
                CBPCardImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("pack://application:,,,/Assets/Images/cbpImage.png"));
                CBPCardImage.Width = 250;
                CBPCardImage.Height = 100;
                CBPCardLabel.Text = "Circuit Breaker Panel";
                // Rewriting the PID retargets the shared CircuitBreakerOverlay rectangle, so both
                // RefreshAllConnectionColors and OnDeviceConnectionChanged follow whichever panel
                // is selected.
                _overlayToPID["CircuitBreakerOverlay"] = "DECE";
            }
            else
            {
                // Ignition Panel selected
                CBPCardImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("pack://application:,,,/Assets/Images/IGPImage.png"));
                CBPCardImage.Width = 200;
                CBPCardImage.Height = 80;
                CBPCardLabel.Text = "Ignition Panel";
                _overlayToPID["CircuitBreakerOverlay"] = "DEC0";
            }
        }

        /// <summary>
        /// Sets Fill=Green when connected, clears Fill (restores XAML yellow) when disconnected.
        /// </summary>
        private static void ApplyColor(Rectangle rect, bool connected)
        {
            if (connected)
            {
                rect.Fill = ConnectedBrush;
                // Z-index 99 lifts a connected overlay above its siblings in the same panel; the
                // else branch sets 0, which returns it to normal stacking.
                Panel.SetZIndex(rect, 99);
            }
            else
            {
                // ClearValue removes only the local Fill, so the value from XAML or a style
                // applies again instead of a colour fixed in code.
                rect.ClearValue(Rectangle.FillProperty);
                Panel.SetZIndex(rect, 0);
            }
        }

        private void RefreshAllConnectionColors()
        {
            if (_deviceManager == null) return;

            foreach (var (overlayName, pid) in _overlayToPID)
            {
                // A name that does not resolve to a Rectangle in this window's namescope is
                // skipped, so a renamed XAML element quietly stays uncoloured.
                if (!(FindName(overlayName) is Rectangle rect)) continue;

                var device = _deviceManager.GetDeviceByPID(pid);
                // Connected means the manager knows the PID and the device has a non-empty COM
                // port; an unknown PID gives a null device, which counts as disconnected.
                ApplyColor(rect, !string.IsNullOrEmpty(device?.COMPort));
            }
        }

        private void OnDeviceConnectionChanged(string pid, bool connected)
        {
            // Reverse lookup from PID to overlay name, so only the first matching entry is
            // updated. With no match, FirstOrDefault returns the default pair whose Key is null,
            // and the event is ignored.
            var pair = _overlayToPID.FirstOrDefault(kv => kv.Value == pid);
            if (pair.Key == null) return;

            // Invoke runs the update on this window's dispatcher thread and blocks the raising
            // thread until it is done, since FindName and Fill changes belong to the UI thread.
            Dispatcher.Invoke(() =>
            {
                if (FindName(pair.Key) is Rectangle rect)
                    ApplyColor(rect, connected);
            });
        }

        // ─── Window Animations ───────────────────────────────────────────────────
        private bool _isClosing = false;

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var openStoryboard = (Storyboard)Resources["OpenAnimation"];
            // Passing the window as the containing object lets the storyboard's targets resolve
            // against it.
            openStoryboard.Begin(this);

            // Colours the overlays again at load, in addition to the refresh the constructor
            // queued.
            RefreshAllConnectionColors();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Second pass, after the storyboard's Completed handler has set the flag: the close
            // goes ahead.
            if (_isClosing) return;

            // Unsubscribe here — window is open when the subscription was made
            CommandBridge.DeviceConnectionChanged -= OnDeviceConnectionChanged;

            // Cancels this first close so the animation can play; Close is called again once it
            // ends.
            e.Cancel = true;

            var closeStoryboard = (Storyboard)Resources["CloseAnimation"];
            closeStoryboard.Completed += (s, _) =>
            {
                // Must be set before Close so the re-entered Window_Closing returns early instead
                // of cancelling again.
                _isClosing = true;
                Close();
            };
            closeStoryboard.Begin(this);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Nothing needed here anymore
        }

        // ─── Back ────────────────────────────────────────────────────────────────
        private void BackButtonOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Shows and activates an existing MainWindow, or creates one if none is open, and then
            // closes this window through the animated close path.
            var main = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
            if (main != null)
            {
                main.Show();
                main.Activate();   // ← brings it to front ahead of other windows
            }
            else
            {
                main = new MainWindow();
                main.Show();
            }
            this.Close();
        }

        private void Back_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        // ─── Compass ─────────────────────────────────────────────────────────────
        private void Compass_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        => new CompassOverlay().Show();

        // ─── Flaps ───────────────────────────────────────────────────────────────
        private void Flaps_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        => new FlapsOverlay().Show();

        // ─── Throttle ────────────────────────────────────────────────────────────
        private void Throttle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            new ThrottleInFlightCalibrationOverlay().Show();
        }

        // ─── Trim Wheel ──────────────────────────────────────────────────────────
        private void Trim_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            new TrimWheelCalibration().Show();
            // This window is hidden, not closed, so its connection subscription stays active and
            // it can be shown again.
            this.Hide();
        }

        // ─── Yoke ────────────────────────────────────────────────────────────────
        private void Yoke_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // This is the string that YOK_STD's Calibration handler, subscribed to
            // CommandBridge.YokeCalibration, checks before it starts streaming raw roll and pitch
            // values.
            CommandBridge.YokeCalibrationSend("YokeCalibrationHasStarted");
            new YokeCalibration().Show();
            this.Hide();
            // Both the calibration window and the in-flight overlay open while this window is
            // hidden.
            new ClassSettings.YokeInFlightCalibrationOverlay().Show();
        }

        // ─── G1000 ───────────────────────────────────────────────────────────────
        private void G1000_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        => new G1000CalibrationOverlay().Show();

        // ─── Rudder ──────────────────────────────────────────────────────────────
        private void Rudder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Announces rudder calibration through CommandBridge before the calibration window and
            // the in-flight overlay open; this window is then hidden.
            CommandBridge.RudderCalibrationSend("RudderCalibrationHasStarted");
            new RudderCalibration().Show();
            this.Hide();
            new RudderInFlightCalibrationOverlay().Show();
        }

        // ─── Hobbs Meter ─────────────────────────────────────────────────────────
        private void Hobbs_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        => new HobbsMeterCalibrationOverlay().Show();

        // ─── Switch Panel ────────────────────────────────────────────────────────
        private void SWP_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        => new SwitchPanelCalibrationOverlay().Show();

        // ─── Circuit Breaker ─────────────────────────────────────────────────────
        private void CBK_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // In ignition-panel mode the card stands for the ignition panel.
            Window dlg = Settings.Default.BreakerPanelMode == 0 ? new BreakerPanelCalibrationOverlay() : new IgnitionPanelOverlay();
            // Once the dialog closes, BreakerPanelMode is read again, so the card image, the label
            // and the shared overlay PID follow any change, and all overlays are recoloured.
            dlg.Closed += (s, args) => { RefreshCBPCardImage(); RefreshAllConnectionColors(); };
            dlg.Show();
        }

        // ─── Fuel Tank ───────────────────────────────────────────────────────────
        private void FTS_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        => new FuelTankSelectOverlay().Show();

        // ─── Audio Panel ─────────────────────────────────────────────────────────
        private void ADP_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        => new AudioPanelCalibrationOverlay().Show();

        // ─── Parking Brake ───────────────────────────────────────────────────────
        private void PBK_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        => new ParkingBrakeOverlay().Show();

        // ─── ELT ─────────────────────────────────────────────────────────────────
        private void ELT_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        => new ELTOverlay().Show();

        // ─── MIP ─────────────────────────────────────────────────────────────────
        private void MIP_MouseLeftButtonDown_1(object sender, MouseButtonEventArgs e)
        => new MIPOverlay().Show();
    }
}
