/*
 * Acts as a hub window that opens the pre-flight, in-flight and factory calibration flows. It
 * refreshes the lock shades, badges and button styles when it loads and on every activation. While
 * _manualUnlockOverride is true, everything shows as unlocked and every gate passes. Otherwise the
 * locks come from CalibrationProfileStateStore for the active profile. Only the factory window is
 * tracked: the hub hides while it is open and shows itself again once tracked windows have closed.
 */
using System;
using System.Linq;
using System.Windows;

namespace RenneRia
{
    public partial class CalibrationSection : Window
    {
        private static bool _preFlightCompleted = false;
        /// <summary>
        /// This counts tracked calibration windows that are still open; the hub comes back when it
        /// drops to zero.
        /// </summary>
        private int _openedCalibrationWindows = 0;
        /// <summary>
        /// While the hub is being shown again this flag is true, so a closed handler that runs in
        /// that span does not repeat the return.
        /// </summary>
        private bool _returningToMenu = false;

        // Manual "overall" unlock: when true, allow access to In-Flight/Factory without Pre-Flight gating
        private bool _manualUnlockOverride = true;

        public CalibrationSection()
        {
            InitializeComponent();
            // Locks are refreshed once the visual tree is loaded, and OnActivated refreshes them
            // again on later returns to this window.
            Loaded += (_, _) => UpdateCalibrationLocks();
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            UpdateCalibrationLocks();
        }

        /// <summary>
        /// Call this when pre-flight calibration is actually completed (success).
        /// </summary>
        public static void MarkPreFlightCompleted()
        {
            _preFlightCompleted = true;
        }

        /// <summary>
        /// Tracks the opened calibration window and returns user back to main menu
        /// when the last opened calibration window is closed.
        /// </summary>
        private void TrackCalibrationWindow(Window window, bool markPreFlightCompleteOnClose = false)
        {
            // The count goes up here and down in the Closed handler, so each tracked window is
            // counted once.
            _openedCalibrationWindows++;

            window.Closed += (_, _) =>
            {
                _openedCalibrationWindows--;

                // When this option is set, closing the window counts as pre-flight completion
                // however it was closed, and it sets the static flag shared by every hub instance.
                if (markPreFlightCompleteOnClose)
                    _preFlightCompleted = true;

                // Using <= rather than == also covers a count that has dropped below zero.
                if (_openedCalibrationWindows <= 0 && !_returningToMenu)
                {
                    _returningToMenu = true;
                    UpdateCalibrationLocks();
                    Show();
                    Activate();
                    _returningToMenu = false;
                }
            };
        }

        private void UpdateCalibrationLocks()
        {
            // In manual override mode, do not lock based on current profile flags
            if (_manualUnlockOverride)
            {
                // The null checks let this run before the named elements exist.
                if (InFlightLockedShade != null) InFlightLockedShade.Visibility = Visibility.Hidden;
                if (InFlightLockedBadge != null) InFlightLockedBadge.Visibility = Visibility.Hidden;
                if (Btn_InFlightCalibration != null)
                {
                    Btn_InFlightCalibration.Opacity = 1.0;
                    Btn_InFlightCalibration.Cursor = System.Windows.Input.Cursors.Hand;
                }

                if (FactoryLockedShade != null) FactoryLockedShade.Visibility = Visibility.Hidden;
                if (FactoryLockedBadge != null) FactoryLockedBadge.Visibility = Visibility.Hidden;
                if (Btn_FactoryCalibration != null)
                {
                    Btn_FactoryCalibration.Opacity = 1.0;
                    Btn_FactoryCalibration.Cursor = System.Windows.Input.Cursors.Hand;
                }
                return;
            }

            // Each of these calls reparses the stored settings string separately.
            bool preFlightReady = CalibrationProfileStateStore.IsPreFlightDoneForCurrent();
            bool factoryReady = CalibrationProfileStateStore.IsFactoryUnlockedForCurrent();

            // In-Flight is locked until Pre-Flight is completed for current profile
            if (InFlightLockedShade != null)
                InFlightLockedShade.Visibility = preFlightReady ? Visibility.Hidden : Visibility.Visible;
            if (InFlightLockedBadge != null)
                InFlightLockedBadge.Visibility = preFlightReady ? Visibility.Hidden : Visibility.Visible;
            if (Btn_InFlightCalibration != null)
            {
                // Locked buttons are dimmed to 0.55 and show the No cursor. These are only
                // visuals, because each click handler decides on its own whether to open.
                Btn_InFlightCalibration.Opacity = preFlightReady ? 1.0 : 0.55;
                Btn_InFlightCalibration.Cursor = preFlightReady ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.No;
            }

            // Factory is locked until BOTH Pre-Flight + In-Flight are completed for current profile
            if (FactoryLockedShade != null)
                FactoryLockedShade.Visibility = factoryReady ? Visibility.Hidden : Visibility.Visible;
            if (FactoryLockedBadge != null)
                FactoryLockedBadge.Visibility = factoryReady ? Visibility.Hidden : Visibility.Visible;
            if (Btn_FactoryCalibration != null)
            {
                Btn_FactoryCalibration.Opacity = factoryReady ? 1.0 : 0.55;
                Btn_FactoryCalibration.Cursor = factoryReady ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.No;
            }
        }

        private bool EnsurePreFlightComplete()
        {
            // The override passes before the store is consulted, so no message is shown.
            if (_manualUnlockOverride)
                return true;

            if (CalibrationProfileStateStore.IsPreFlightDoneForCurrent())
                return true;

            MessageBox.Show(
                "Please complete Pre-Flight Calibration first before opening In-Flight Calibration.",
                "Calibration Locked",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return false;
        }

        private void BackButton_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            NavigateToMain();
        }

        private void NavigateToMain()
        {
            // An existing MainWindow is reused so that a second one is not created.
            var existingMain = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();

            if (existingMain != null)
            {
                existingMain.Show();
                existingMain.Activate();
            }
            else
            {
                var mainWin = new MainWindow();
                mainWin.Show();
            }

            this.Close();
        }

        // ── Pre-Flight Calibration ────────────────────────────
        private void PreFlightCalibration_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // This opens without tracking and without hiding the hub. A constructor failure is
                // reported in a message box.
                var w = new SwitchPanelCalibrationOverlay();
                w.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Failed to open Pre-Flight Calibration sequence.\n\n{ex.Message}",
                    "Calibration Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        // ── In-Flight Calibration ─────────────────────────────
        private void InFlightCalibration_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // This opens without a gate check and without tracking. The checklists run in
            // calibration mode, with the flight calibration overlays between them.
            Properties.Settings.Default.FlightChecklistIsOpen = 0;
            var w = new RenneRia.ClassSettings.C172CockpitPreflightOverlay();
            w.Show();
        }

        // ── Factory Calibration ───────────────────────────────
        private void FactoryCalibration_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The factory gate is skipped while the override is true; otherwise both profile flags
            // must be set.
            if (!_manualUnlockOverride && !CalibrationProfileStateStore.IsFactoryUnlockedForCurrent())
            {
                MessageBox.Show(
                    "Factory Calibration unlocks only after Pre-Flight and In-Flight are completed for the active profile.",
                    "Calibration Locked",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            try
            {
                var w = new FactoryCalibration();
                // Tracking comes before Hide, so the handler that shows the hub again is attached
                // before the hub disappears.
                TrackCalibrationWindow(w);
                this.Hide();
                w.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Failed to open Factory Calibration window.\n\n{ex.Message}",
                    "Factory Calibration Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
