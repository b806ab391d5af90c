/*
 * Shows a modal, borderless, glass-style instruction dialog built entirely in code, and persists a
 * "don't show again" choice as the presence of a flag file. Show builds the window, lays out a
 * header, three numbered steps, an icon callout, a custom checkbox and an OK button, then blocks
 * in ShowDialog until the dialog closes. The checkbox writes into a local captured by the OK
 * handler, which passes it to SetSuppressed before closing. Native blur and square corners are
 * requested once the window handle exists. Show does not consult IsSuppressed itself, so callers
 * check it before calling Show.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace RenneRia
{
    public static class FlightProcedureDialog
    {
        /// <summary>
        /// Sequential layout keeps the fields in declared order when the struct is copied to
        /// unmanaged memory for SetWindowCompositionAttribute.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct AccentPolicy
        {
            public int AccentState;
            public int AccentFlags;
            /// <summary>
            /// Packed in ABGR byte order, as built in TryEnableAcrylicBlur; AccentFlags and
            /// AnimationId stay 0 there.
            /// </summary>
            public int GradientColor;
            public int AnimationId;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WindowCompositionAttributeData
        {
            public int Attribute;
            /// <summary>
            /// Points at an unmanaged copy of an AccentPolicy whose byte length goes in SizeOfData.
            /// </summary>
            public IntPtr Data;
            public int SizeOfData;
        }

        private const int ACCENT_ENABLE_ACRYLICBLURBEHIND = 4;
        private const int WCA_ACCENT_POLICY = 19;

        /// <summary>
        /// Return value is ignored by the only caller, so a failed call leaves the window without
        /// blur but otherwise working.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int SetWindowCompositionAttribute(
            IntPtr hwnd, ref WindowCompositionAttributeData data);

        const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        const int DWMWCP_DONOTROUND = 1;
        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(
            nint hwnd, int attribute, ref int value, int valueSize);

        /// <summary>
        /// Only the file's existence is meaningful; its content is never read back.
        /// </summary>
        private static string FlagFilePath =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", ".flight_proc_seen");

        /// <summary>
        /// Cheap existence check with no caching, so a SetSuppressed call is seen by the next call
        /// here.
        /// </summary>
        public static bool IsSuppressed() => File.Exists(FlagFilePath);

        /// <summary>
        /// true creates or overwrites the flag file and false deletes it if present; any I/O error
        /// is swallowed, leaving the flag as it was.
        /// </summary>
        public static void SetSuppressed(bool suppress)
        {
            try
            {
                var dir = Path.GetDirectoryName(FlagFilePath);
                // Creates the Data folder on first use, since WriteAllText does not create missing
                // directories.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir!);
                if (suppress) File.WriteAllText(FlagFilePath, "1");
                else if (File.Exists(FlagFilePath)) File.Delete(FlagFilePath);
            }
            catch { }
        }

        /// <summary>
        /// Blocks until the dialog closes; with an owner it centres on that window, otherwise on
        /// the screen.
        /// </summary>
        public static void Show(Window? owner = null)
        {
            // Captured by both the checkbox callback and the OK handler; starts false to match the
            // checkbox's unticked start.
            bool dontShowAgain = false;

            // Fixed 420 width with height sized to content; transparency and no window style let
            // the rounded card below define the visible shape.
            var dialog = new Window
            {
                Width = 420,
                SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                WindowStartupLocation = owner != null
                    ? WindowStartupLocation.CenterOwner
                    : WindowStartupLocation.CenterScreen,
                Owner = owner,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
            };
            // Zero caption height and zero resize border remove the system drag strip and resize
            // edges, so dragging relies only on the handler below.
            System.Windows.Shell.WindowChrome.SetWindowChrome(dialog, new System.Windows.Shell.WindowChrome
            {
                CaptionHeight = 0,
                ResizeBorderThickness = new System.Windows.Thickness(0),
                GlassFrameThickness = new System.Windows.Thickness(0),
                CornerRadius = new System.Windows.CornerRadius(0),
                UseAeroCaptionButtons = false
            });
            // Clicking anywhere on the window background starts a drag; the OK button and checkbox
            // mark their clicks handled so they do not also start one.
            dialog.MouseLeftButtonDown += (s, e) => dialog.DragMove();
            // The native handle only exists from SourceInitialized onward; before this
            // WindowInteropHelper.Handle would still be zero.
            dialog.SourceInitialized += (s, e) =>
            {
                TryEnableAcrylicBlur(dialog);
                TryDisableNativeCornerRounding(dialog);
            };

            // The 18 radius here matches the rounding that TryDisableNativeCornerRounding stops
            // the system from applying on top.
            var card = new System.Windows.Controls.Border
            {
                CornerRadius = new CornerRadius(18),
                // Glass fill — semi-transparent dark navy
                Background = new LinearGradientBrush(
                    GlassBgTop, GlassBg,
                    new System.Windows.Point(0, 0), new System.Windows.Point(0, 1)),
                BorderBrush = new SolidColorBrush(GlassEdge),
                BorderThickness = new System.Windows.Thickness(1.2),
                Effect = new DropShadowEffect
                {
                    Color = System.Windows.Media.Colors.Black,
                    BlurRadius = 28, ShadowDepth = 6, Opacity = 0.45
                },
            };

            var stack = new StackPanel();

            // ── Header ────────────────────────────────────────────────────────
            var hdr = new StackPanel { Margin = new System.Windows.Thickness(24, 22, 24, 4) };

            // A 36 by 36 border with radius 18 (half the side) renders as a circle around the
            // glyph.
            var iconBorder = new System.Windows.Controls.Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(18),
                Background = new SolidColorBrush(AccentDim),
                BorderBrush = new SolidColorBrush(Accent),
                BorderThickness = new System.Windows.Thickness(1.4),
                Margin = new System.Windows.Thickness(0, 0, 0, 10),
                Child = new TextBlock
                {
                    Text = "✈", FontSize = 16,
                    Foreground = new SolidColorBrush(Accent),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                }
            };
            hdr.Children.Add(iconBorder);

            hdr.Children.Add(new TextBlock
            {
                Text = "FLIGHT SIMULATION PROCEDURE",
                Foreground = new SolidColorBrush(Accent),
                FontSize = 13, FontWeight = System.Windows.FontWeights.SemiBold,
                Margin = new System.Windows.Thickness(0, 0, 0, 2)
            });
            hdr.Children.Add(new TextBlock
            {
                Text = "Follow these steps before reconnecting DaldaTro.",
                Foreground = new SolidColorBrush(TextMuted),
                FontSize = 12, TextWrapping = TextWrapping.Wrap
            });
            stack.Children.Add(hdr);

            // ── Steps ─────────────────────────────────────────────────────────
            var steps = new StackPanel { Margin = new System.Windows.Thickness(24, 10, 24, 8) };
            // Each step is a badge plus wrapping text row built by MakeStep; the number is passed
            // as text, not computed.
            steps.Children.Add(MakeStep("1", "Open Microsoft Flight Simulator 2024."));
            steps.Children.Add(MakeStep("2", "Create a Flight."));
            steps.Children.Add(MakeStep("3", "Once the cockpit appears, click OK below, "
                + "then click the Restart button."));
            stack.Children.Add(steps);

            // ── Restart button callout ────────────────────────────────────────
            var callout = new System.Windows.Controls.Border
            {
                Background = new SolidColorBrush(color:System.Windows.Media.Color.FromArgb(18, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(GlassEdge),
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new CornerRadius(10),
                Margin = new System.Windows.Thickness(24, 0, 24, 14),
                Padding = new System.Windows.Thickness(10, 8, 12, 8),
            };
            // Auto first column sizes to the 30 px icon; the star second column takes the
            // remaining width so the text can wrap.
            var calloutGrid = new Grid();
            calloutGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            calloutGrid.ColumnDefinitions.Add(new ColumnDefinition());

            // Recreate the sim's round button — white circle, dark ⟲ arrow
            var restartIcon = MakeRestartButtonIcon();
            // The 10 px right margin separates the icon from the text column.
            restartIcon.Margin = new System.Windows.Thickness(0, 0, 10, 0);
            Grid.SetColumn(restartIcon, 0);

            var calloutText = new TextBlock
            {
                Text = "This is the Restart button — click it after closing this prompt.",
                Foreground = new SolidColorBrush(TextMuted),
                FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            Grid.SetColumn(calloutText, 1);
            // Column placement comes from Grid.SetColumn, so the add order here does not affect
            // layout.
            calloutGrid.Children.Add(restartIcon);
            calloutGrid.Children.Add(calloutText);
            callout.Child = calloutGrid;
            stack.Children.Add(callout);

            // ── Divider ───────────────────────────────────────────────────────
            stack.Children.Add(new System.Windows.Controls.Border
            {
                Height = 1,
                Background = new SolidColorBrush(CardBorder),
                Margin = new System.Windows.Thickness(24, 6, 24, 14)
            });

            // ── Footer ────────────────────────────────────────────────────────
            var footer = new Grid { Margin = new System.Windows.Thickness(24, 0, 24, 20) };
            // Star first column lets the checkbox take the spare width while the Auto column keeps
            // OK at its natural size on the right.
            footer.ColumnDefinitions.Add(new ColumnDefinition());
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The callback only records the latest state; nothing is persisted until OK is
            // clicked.
            var checkboxArea = MakeCheckbox("Don't show this message again",
                isChecked => { dontShowAgain = isChecked; });
            Grid.SetColumn(checkboxArea, 0);

            // A styled Border rather than a Button, so clicks are handled through
            // MouseLeftButtonDown below.
            var okBtn = new System.Windows.Controls.Border
            {
                Background = new SolidColorBrush(Accent),
                CornerRadius = new CornerRadius(8),
                Padding = new System.Windows.Thickness(22, 8, 22, 8),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = new TextBlock
                {
                    Text = "OK",
                    Foreground = Brushes.White,
                    FontSize = 13,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                }
            };
            okBtn.MouseLeftButtonDown += (s, e) =>
            {
                // Marking the event handled keeps the window's DragMove handler from running for
                // this click.
                e.Handled = true;
                // An unticked box passes false, which deletes any existing flag, so OK always
                // rewrites the stored choice.
                SetSuppressed(dontShowAgain);
                dialog.Close();
            };
            Grid.SetColumn(okBtn, 1);

            footer.Children.Add(checkboxArea);
            footer.Children.Add(okBtn);
            stack.Children.Add(footer);

            card.Child = stack;
            dialog.Content = card;
            // Only the OK handler calls SetSuppressed; closing the dialog any other way leaves the
            // flag file untouched.
            dialog.ShowDialog();
        }

        /// <summary>
        /// Builds a 30 by 30 white circle with a dark arrow glyph laid over it.
        /// </summary>
        private static Grid MakeRestartButtonIcon()
        {
            // Both children fill this fixed-size grid cell, so they share the same centre.
            var root = new Grid { Width = 30, Height = 30 };

            // White circular button with subtle shadow (recreates Restart button)
            var circle = new System.Windows.Shapes.Ellipse
            {
                Width = 30, Height = 30,
                Fill = System.Windows.Media.Brushes.White,
                Stroke = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#DDDDDD")),
                StrokeThickness = 1,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = System.Windows.Media.Colors.Black,
                    Direction = 270, ShadowDepth = 1, BlurRadius = 3, Opacity = 0.2
                }
            };

            // ⟲ refresh/reset arrow path centered in the circle
            var arrow = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse(
                    "M 23.5 21 C 23.5 15.2 18.8 10.5 13 10.5 C 10.5 10.5 8.3 11.5 6.7 13.1 " +
                    "L 9 15.5 L 2.5 15.5 L 2.5 9 L 5.1 11.6 C 7.2 9.5 10 8.2 13 8.2 " +
                    "C 20 8.2 25.7 13.9 25.7 21 Z " +
                    "M 2.5 21 C 2.5 26.8 7.2 31.5 13 31.5 C 15.5 31.5 17.7 30.5 19.3 28.9 " +
                    "L 17 26.5 L 23.5 26.5 L 23.5 33 L 20.9 30.4 C 18.8 32.5 16 33.8 13 33.8 " +
                    "C 6 33.8 0.3 28.1 0.3 21 Z"),
                Fill = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#444444")),
                Stretch = System.Windows.Media.Stretch.Uniform,
                Margin = new System.Windows.Thickness(7),
            };

            // Circle is added first so the arrow draws on top of it.
            root.Children.Add(circle);
            root.Children.Add(arrow);
            return root;
        }

        /// <summary>
        /// Returns one row: a 24 px circular badge with the number, then wrapping text in the
        /// remaining width.
        /// </summary>
        private static System.Windows.UIElement MakeStep(string number, string text)
        {
            // The 12 px bottom margin spaces consecutive steps in the parent StackPanel.
            var row = new Grid { Margin = new System.Windows.Thickness(0, 0, 0, 12) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());

            // Radius 12 on a 24 by 24 border gives a circle, matching the header icon style.
            var numBorder = new System.Windows.Controls.Border
            {
                Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(AccentDim),
                BorderBrush = new SolidColorBrush(Accent),
                BorderThickness = new System.Windows.Thickness(1),
                Margin = new System.Windows.Thickness(0, 0, 12, 0),
                Child = new TextBlock
                {
                    Text = number,
                    FontSize = 11, FontWeight = System.Windows.FontWeights.Bold,
                    Foreground = new SolidColorBrush(Accent),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                }
            };
            Grid.SetColumn(numBorder, 0);

            var tb = new TextBlock
            {
                Text = text, Foreground = new SolidColorBrush(TextPri),
                FontSize = 13, TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            Grid.SetColumn(tb, 1);

            row.Children.Add(numBorder);
            row.Children.Add(tb);
            return row;
        }

        // ── Colors ────────────────────────────────────────────────────────────
        static readonly System.Windows.Media.Color GlassBgTop =
            (System.Windows.Media.Color)ColorConverter.ConvertFromString("#CC1A2440");
        static readonly System.Windows.Media.Color GlassBg =
            (System.Windows.Media.Color)ColorConverter.ConvertFromString("#E612121E");
        static readonly System.Windows.Media.Color GlassEdge =
            (System.Windows.Media.Color)ColorConverter.ConvertFromString("#33FFFFFF");
        static readonly System.Windows.Media.Color Accent =
            (System.Windows.Media.Color)ColorConverter.ConvertFromString("#E8650A");
        /// <summary>
        /// Derived from Accent's RGB at alpha 40 out of 255, about 16 percent opacity; static
        /// initializers run in text order, so this must stay below Accent or it would read a
        /// default colour.
        /// </summary>
        static readonly System.Windows.Media.Color AccentDim =
            System.Windows.Media.Color.FromArgb(40, Accent.R, Accent.G, Accent.B);
        static readonly System.Windows.Media.Color TextPri =
            (System.Windows.Media.Color)ColorConverter.ConvertFromString("#E8E8F0");
        static readonly System.Windows.Media.Color TextMuted =
            (System.Windows.Media.Color)ColorConverter.ConvertFromString("#9090B0");
        static readonly System.Windows.Media.Color CardBorder =
            (System.Windows.Media.Color)ColorConverter.ConvertFromString("#2E2E48");
        // ── Custom checkbox ───────────────────────────────────────────────────
        private static System.Windows.UIElement MakeCheckbox(string label, Action<bool> onChanged)
        {
            // Lives in the click closure, so each call to MakeCheckbox gets its own independent
            // state starting unticked.
            bool isChecked = false;
            // One brush reused for the unticked background; the ticked brushes are created fresh
            // on each toggle.
            var transparent = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0, 0, 0, 0));
            var box = new System.Windows.Controls.Border
            {
                Width = 16,
                Height = 16,
                CornerRadius = new CornerRadius(4),
                Background = transparent,
                BorderBrush = new SolidColorBrush(TextMuted),
                BorderThickness = new System.Windows.Thickness(1.3),
                Margin = new System.Windows.Thickness(0, 0, 8, 0),
            };

            var check = new System.Windows.Controls.TextBlock
            {
                Text = "✓",
                FontSize = 10,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Visibility = System.Windows.Visibility.Collapsed,
            };
            // The tick glyph stays inside the box and is only toggled between Collapsed and
            // Visible.
            box.Child = check;

            var label_ = new System.Windows.Controls.TextBlock
            {
                Text = label,
                FontSize = 12,
                Foreground = new SolidColorBrush(TextMuted),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };

            // The whole panel, box and label, is the click target, so clicking the label also
            // toggles.
            var panel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            panel.Children.Add(box);
            panel.Children.Add(label_);

            panel.MouseLeftButtonDown += (s, e) =>
            {
                // Handled so the click toggles the box without starting a window drag.
                e.Handled = true;
                isChecked = !isChecked;
                check.Visibility = isChecked ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                box.Background = isChecked ? new SolidColorBrush(Accent) : transparent;
                box.BorderBrush = isChecked ? new SolidColorBrush(Accent) : new SolidColorBrush(TextMuted);
                // Called after the visuals update, with the new state; toggling twice returns to
                // false.
                onChanged(isChecked);
            };

            return panel;
        }

        // ── Native glass blur helper ──────────────────────────────────────────
        private static void TryEnableAcrylicBlur(Window window)
        {
            try
            {
                // Valid only after SourceInitialized, which is why Show calls this from that
                // event.
                var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;

                // 180 of 255 is roughly 71 percent opacity for the blur tint.
                byte alpha = 180;
                // With GlassBg #E612121E (A E6, R 12, G 12, B 1E) this gives 0xB41E1212; the alpha
                // shift sets the sign bit, so the int is negative but the bits are what the API
                // reads.
                int abgr = (alpha << 24) | (GlassBg.B << 16) | (GlassBg.G << 8) | GlassBg.R;

                var accent = new AccentPolicy
                {
                    AccentState = ACCENT_ENABLE_ACRYLICBLURBEHIND,
                    GradientColor = abgr,
                };

                // The API takes a pointer plus a byte count, so the struct is copied into
                // unmanaged memory of its marshalled size.
                int size = Marshal.SizeOf(accent);
                // Must be freed after the call; the memory is not tracked by the garbage
                // collector.
                IntPtr ptr = Marshal.AllocHGlobal(size);
                Marshal.StructureToPtr(accent, ptr, false);

                var data = new WindowCompositionAttributeData
                {
                    Attribute = WCA_ACCENT_POLICY,
                    SizeOfData = size,
                    Data = ptr,
                };

                SetWindowCompositionAttribute(hwnd, ref data);
                // Freed right after the call, which only reads the buffer while it runs.
                Marshal.FreeHGlobal(ptr);
            }
            catch { }
        }

        /// <summary>
        /// Asks DWM not to round the window corners so only the card's own rounded border shows;
        /// the return value is ignored and exceptions are swallowed.
        /// </summary>
        private static void TryDisableNativeCornerRounding(Window window)
        {
            try
            {
                var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
                // Passed by reference because the API reads the value through a pointer, with
                // sizeof(int), 4 bytes, as its size.
                int preference = DWMWCP_DONOTROUND;
                DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref preference, sizeof(int));
            }
            catch { }
        }
    }
}
