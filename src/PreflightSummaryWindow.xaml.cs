/*
 * Lets the user set the active profile name kept in the application settings, in a window centred
 * on the first non-primary monitor, or on the primary one when there is no other. On load the name
 * box is filled from settings and two XAML storyboards start. Saving trims the name, writes and
 * persists the setting, records the result in SavedProfileName and IsSaved, shows a coloured
 * status message, and closes the window with a fade 800 ms later. The close button uses the same
 * fade, and holding the left mouse button drags the window.
 */
using SharpDX.DirectInput;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Media;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Controls.Primitives;
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Windows.Interop;
using WindowInteropHelper = System.Windows.Interop.WindowInteropHelper;



namespace RenneRia
{
    public partial class PreflightSummaryWindow : Window
    {
        private const Visibility visible = Visibility.Visible;

        public object ProfilePill { get; private set; }
        /// <summary>
        /// SavedProfileName and IsSaved change only on a successful save, so a caller reading them
        /// after the window closes sees an empty string and false when nothing was saved.
        /// </summary>
        public string SavedProfileName { get; private set; } = string.Empty;
        public bool IsSaved { get; private set; } = false;

        public PreflightSummaryWindow()
        {
            InitializeComponent();

            // Runs after InitializeComponent, so any Width and Height set in markup are already in
            // place for the centring maths.
            PositionWindow();
        }
        private void PositionWindow()
        {
            // Prefer a secondary monitor if available
            var targetScreen = System.Windows.Forms.Screen.PrimaryScreen;
            // Screens are checked in AllScreens order, and the first non-primary one wins.
            foreach (var screen in System.Windows.Forms.Screen.AllScreens)
            {
                if (!screen.Primary)
                {
                    targetScreen = screen;
                    break;
                }
            }

            var workingArea = targetScreen.WorkingArea;
            // WorkingArea is in device pixels but Left and Top are in device-independent units, so
            // each value is divided by the DPI scale; at a scale of 1.5, a working area 1920 wide
            // starting at 0 becomes 1280 units, and a window 400 wide gets Left = 0 + (1280 - 400)
            // / 2 = 440.
            var dpi = VisualTreeHelper.GetDpi(this);

            // Center the window using its Width/Height
            Left = workingArea.Left / dpi.DpiScaleX + (workingArea.Width / dpi.DpiScaleX - this.Width) / 2;
            Top = workingArea.Top / dpi.DpiScaleY + (workingArea.Height / dpi.DpiScaleY - this.Height) / 2;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Read the current active profile name
                string currentProfile = Properties.Settings.Default.ActiveProfile;

                // Only set up if we have a real profile name
                if (!string.IsNullOrWhiteSpace(currentProfile))
                {
                    ProfileNameBox.Text = currentProfile;
                    UpdateHeroAndPill(currentProfile);
                }
                else
                {
                    // Or show nothing if there's no profile
                    HeroProfileName.Text = "";
                }
            }
            catch
            {
            }

            // PLAY THE ENTRANCE ANIMATION
            var fadeStory = (Storyboard)FindResource("FadeInSlide");
            // Passing the window as the containing object lets the storyboard find the targets it
            // names inside this window's scope.
            fadeStory.Begin(this);

            // START THE STAR PULSE
            var pulseStory = (Storyboard)FindResource("StarPulse");
            pulseStory.Begin(this);
        }

        private void UpdateHeroAndPill(string profileName)
        {
        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Selecting the whole text on focus lets typing replace the current name.
            ProfileNameBox.SelectAll();
        }



        private void SaveProfileButton_Click(object sender, RoutedEventArgs e)
        {
            // Trimming keeps outer spaces out of the stored name, and a name made only of
            // whitespace ends up empty and is rejected.
            string newName = ProfileNameBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(newName))
            {
                ShowStatus("Profile name cannot be empty", false);
                return;
            }

            try
            {
                // ────────────────────────────────────────────────
                // Update active profile name only
                // ────────────────────────────────────────────────

                RenneRia.Properties.Settings.Default.ActiveProfile = newName;
                // A throw here skips the rest of the block, so IsSaved stays false and the catch
                // shows the exception message.
                RenneRia.Properties.Settings.Default.Save();

                SavedProfileName = newName;
                IsSaved = true;

                UpdateHeroAndPill(newName);

                ShowStatus($"Profile '{newName}' saved successfully", true);

                // Auto-close after short confirmation delay
                var closeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
                // The timer stops itself in its own Tick, so the close runs once, 800 ms after the
                // success message appears.
                closeTimer.Tick += (_, __) =>
                {
                    closeTimer.Stop();
                    CloseWithAnimation();
                };
                closeTimer.Start();
            }
            catch (Exception ex)
            {
                ShowStatus($"Save failed: {ex.Message}", false);
            }
        }

        private void ShowStatus(string message, bool isSuccess)
        {
            SaveStatusText.Text = message;
            SaveStatusText.Foreground = isSuccess
                ? new SolidColorBrush(Color.FromRgb(129, 199, 132))
                : new SolidColorBrush(Color.FromRgb(255, 183, 77));
            SaveStatusText.Visibility = visible;

            // Hide the status again after 3 seconds
            var statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            statusTimer.Tick += (_, __) =>
            {
                statusTimer.Stop();
                if (SaveStatusText != null) // safety
                    SaveStatusText.Visibility = Visibility.Collapsed;
            };
            statusTimer.Start();
        }

        private void CloseWithAnimation()
        {
            var fadeOut = new Storyboard();
            var opacityAnim = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(280));
            Storyboard.SetTarget(opacityAnim, this);
            Storyboard.SetTargetProperty(opacityAnim, new PropertyPath(OpacityProperty));
            fadeOut.Children.Add(opacityAnim);

            // Close runs only when the 280 ms fade from opacity 1 to 0 has finished, so the fade
            // stays visible.
            fadeOut.Completed += (_, __) => Close();
            fadeOut.Begin();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseWithAnimation();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button to be down, which this handler's event guarantees.
            DragMove();
        }
    }
}
