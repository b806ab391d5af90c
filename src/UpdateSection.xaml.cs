/*
 * Window whose back overlay returns the user to the main window, reusing a MainWindow that is
 * already open rather than creating a second one, and then closes itself.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json.Linq;

namespace RenneRia
{
    /// <summary>
    /// Interaction logic for UpdateSection.xaml
    /// </summary>
    public partial class UpdateSection : Window
    {
        public UpdateSection()
        {
            InitializeComponent();

        }

        private void BackButtonOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Reopen existing MainWindow or create one if none exists
            var existing = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
            if (existing != null)
            {
                existing.Show();
                existing.Activate();
            }
            else
            {
                var main = new MainWindow();
                main.Show();
            }

            // Closing comes last so that a window is already visible when this one goes away.
            this.Close();
        }

        private void Back_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

    }
}
