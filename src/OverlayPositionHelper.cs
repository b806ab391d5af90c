using System.Windows;
using Screen = System.Windows.Forms.Screen;

namespace RenneRia
{
    /// <summary>
    /// Places an overlay the way the overlays that position themselves do it.
    /// </summary>
    public static class OverlayPositionHelper
    {
        /// <summary>
        /// Prefers the first non-primary screen, falling back to the primary one. The window sits
        /// margin px inside the bottom-right corner of its working area.
        /// </summary>
        public static void PositionBottomRight(Window window, int margin)
        {
            var screen = Screen.PrimaryScreen;
            foreach (var s in Screen.AllScreens) { if (!s.Primary) { screen = s; break; } }
            var area = screen!.WorkingArea;
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(window);
            window.Left = area.Right / dpi.DpiScaleX - window.Width - margin;
            window.Top = area.Bottom / dpi.DpiScaleY - window.Height - margin;
        }
    }
}
