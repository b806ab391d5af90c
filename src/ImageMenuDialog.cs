/*
 * Builds a borderless modal menu entirely in code on each call and returns which of four actions
 * the user picked. Show assembles a header with a title and a red close box, plus a body of rows
 * made by MakeItem. Each row's click handler writes a local result captured by Show and closes the
 * window. ShowDialog blocks until the window closes, so Show returns that value; the close box
 * gives None. The colours are parsed from hex strings into a shared static palette.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace RenneRia
{
    /// <summary>
    /// Modal menu offering logs, updates, terms and the flight procedure guide.
    /// </summary>
    public static class ImageMenuDialog
    {
        /// <summary>
        /// The palette is parsed once when the class is first used and is shared by every dialog
        /// built.
        /// </summary>
        private static readonly Color BgDeep =
            (Color)ColorConverter.ConvertFromString("#12121E");
        private static readonly Color BgCard =
            (Color)ColorConverter.ConvertFromString("#1E1E30");
        private static readonly Color BgItem =
            (Color)ColorConverter.ConvertFromString("#16162A");
        private static readonly Color BgItemHov =
            (Color)ColorConverter.ConvertFromString("#242440");
        private static readonly Color BorderCol =
            (Color)ColorConverter.ConvertFromString("#2E2E48");
        private static readonly Color Accent =
            (Color)ColorConverter.ConvertFromString("#E8650A");
        private static readonly Color TextPri =
            (Color)ColorConverter.ConvertFromString("#E8E8F0");
        private static readonly Color TextMuted =
            (Color)ColorConverter.ConvertFromString("#7878A0");

        /// <summary>
        /// None means the dialog closed without a menu row being chosen.
        /// </summary>
        public enum Choice { Logs, Updates, TOC, FlightProcedure, None }

        public static Choice Show(Window owner = null)
        {
            // Captured by every click lambda below; it starts as None so any close that does not
            // pass through a row returns None.
            var result = Choice.None;
            // WPF only allows AllowsTransparency together with WindowStyle.None. The width is
            // fixed at 360 and the height follows the content.
            var dialog = new Window
            {
                Width = 360,
                SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = new SolidColorBrush(BgCard),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = owner,
                ResizeMode = ResizeMode.NoResize
            };

            // Rounded clip
            dialog.Clip = new RectangleGeometry(new Rect(0, 0, 360, 340), 8, 8);

            // A row or close-box click closes the dialog in its own handler and the same mouse
            // event then bubbles up to the window. The IsVisible check keeps DragMove from running
            // on a window that is already closed.
            dialog.MouseLeftButtonDown += (s, e) =>
            {
                if (dialog.IsVisible)
                    dialog.DragMove();
            };

            // Two auto-height rows: header in row 0, menu body in row 1.
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // ── Header ────────────────────────────────────────────────────
            var header = new Border
            {
                Background     = new SolidColorBrush(
                                     (Color)ColorConverter.ConvertFromString("#16162A")),
                BorderBrush    = new SolidColorBrush(BorderCol),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding        = new Thickness(12, 8, 12, 8)
            };
            Grid.SetRow(header, 0);

            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition());
            // The title takes the remaining width; the close box sits in an auto-sized column at
            // the right edge.
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var hLabel = new StackPanel
            {
                Orientation       = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            // A hollow accent-coloured circle used as a marker before the title.
            var dot = new Border
            {
                Width = 12, Height = 12, CornerRadius = new CornerRadius(6),
                BorderBrush     = new SolidColorBrush(Accent),
                BorderThickness = new Thickness(1.5),
                Margin          = new Thickness(0, 0, 8, 0)
            };
            var hTitle = new TextBlock
            {
                Text               = "DALDATRO",
                Foreground         = new SolidColorBrush(TextMuted),
                FontSize           = 11,
                FontWeight         = FontWeights.Medium,
                VerticalAlignment  = VerticalAlignment.Center
            };
            hLabel.Children.Add(dot);
            hLabel.Children.Add(hTitle);
            Grid.SetColumn(hLabel, 0);

            var closeX = new Border
            {
                Width = 18, Height = 18, CornerRadius = new CornerRadius(3),
                Background         = new SolidColorBrush(
                                         (Color)ColorConverter.ConvertFromString("#C0392B")),
                Cursor             = Cursors.Hand,
                VerticalAlignment  = VerticalAlignment.Center
            };
            var xText = new TextBlock
            {
                Text                  = "✕",
                Foreground            = Brushes.White,
                FontSize              = 10,
                HorizontalAlignment   = HorizontalAlignment.Center,
                VerticalAlignment     = VerticalAlignment.Center
            };
            closeX.Child      = xText;
            // Sets None explicitly, the same value as the default.
            closeX.MouseLeftButtonDown += (s, e) =>
            {
                result = Choice.None;
                dialog.Close();
            };
            Grid.SetColumn(closeX, 1);

            headerGrid.Children.Add(hLabel);
            headerGrid.Children.Add(closeX);
            header.Child = headerGrid;
            root.Children.Add(header);

            // ── Menu body ─────────────────────────────────────────────────
            var body = new StackPanel { Margin = new Thickness(16, 16, 16, 16) };
            Grid.SetRow(body, 1);

            var sectionLabel = new TextBlock
            {
                Text         = "What would you like to do?",
                Foreground   = new SolidColorBrush(Accent),
                FontSize     = 13,
                FontWeight   = FontWeights.Medium,
                Margin       = new Thickness(0, 0, 0, 12)
            };
            body.Children.Add(sectionLabel);

            // Each row's lambda records its choice and then closes, which ends ShowDialog so Show
            // can return that choice.
            body.Children.Add(MakeItem("📋",  "Logs",
                "Open the error log viewer",
                () => { result = Choice.Logs; dialog.Close(); }));
            body.Children.Add(MakeItem("ℹ",  "Updates",
                "5.0.0 Official Release",
                () => { result = Choice.Updates; dialog.Close(); }));
            body.Children.Add(MakeItem("📄",  "Terms & Conditions",
                "Re-show TOC and reset agreement",
                () => { result = Choice.TOC; dialog.Close(); }));
            body.Children.Add(MakeItem("✈",  "Flight Procedure",
                "Show the startup connection guide again",
                () => { result = Choice.FlightProcedure; dialog.Close(); }));

            root.Children.Add(body);
            dialog.Content = root;
            // Blocks here until one of the handlers closes the window.
            dialog.ShowDialog();
            return result;
        }

        /// <summary>
        /// Builds one clickable row: a fixed 32 by 32 icon box in an auto column and a title over a
        /// wrapping subtitle in the star column. Hover swaps the background and border brushes, and
        /// pressing the left button runs onClick.
        /// </summary>
        private static Border MakeItem(string icon, string title,
                                       string subtitle, Action onClick)
        {
            // The normal, hover and border brushes are built once per row and reused by both hover
            // handlers so leaving restores the exact original look.
            var normal   = new SolidColorBrush(BgItem);
            var hover    = new SolidColorBrush(BgItemHov);
            var border   = new SolidColorBrush(BorderCol);

            var row = new Border
            {
                Background      = normal,
                BorderBrush     = border,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(6),
                Padding         = new Thickness(10, 9, 10, 9),
                Margin          = new Thickness(0, 0, 0, 8),
                Cursor          = Cursors.Hand
            };

            var g = new Grid();
            g.ColumnDefinitions.Add(
                new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition());

            // Icon box
            var iconBox = new Border
            {
                Width         = 32,
                Height        = 32,
                CornerRadius  = new CornerRadius(6),
                Background    = new SolidColorBrush(
                                    (Color)ColorConverter.ConvertFromString(
                                        "#1E1E38")),
                BorderBrush   = new SolidColorBrush(BorderCol),
                BorderThickness = new Thickness(1),
                Margin        = new Thickness(0, 0, 10, 0),
                Child         = new TextBlock
                {
                    Text              = icon,
                    FontSize          = 15,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment   = VerticalAlignment.Center
                }
            };
            Grid.SetColumn(iconBox, 0);

            var stack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            stack.Children.Add(new TextBlock
            {
                Text       = title,
                Foreground = new SolidColorBrush(TextPri),
                FontSize   = 13,
                FontWeight = FontWeights.Medium
            });
            stack.Children.Add(new TextBlock
            {
                Text       = subtitle,
                Foreground = new SolidColorBrush(TextMuted),
                FontSize   = 11,
                TextWrapping = TextWrapping.Wrap
            });
            Grid.SetColumn(stack, 1);

            g.Children.Add(iconBox);
            g.Children.Add(stack);
            row.Child = g;

            row.MouseEnter += (s, e) =>
            {
                row.Background    = hover;
                // The accent border is a new brush on each entry, while leaving restores the
                // shared border brush.
                row.BorderBrush   = new SolidColorBrush(Accent);
            };
            row.MouseLeave += (s, e) =>
            {
                row.Background    = normal;
                row.BorderBrush   = border;
            };
            // The action runs on button press, not on release.
            row.MouseLeftButtonDown += (s, e) => onClick();

            return row;
        }
    }
}
