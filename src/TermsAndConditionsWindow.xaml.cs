/*
 * Gates entry to the application: accepting opens a new MainWindow and closes this one, while
 * declining shows a notice and shuts the whole application down.
 */
using System.Windows;

namespace RenneRia
{
    /// <summary>
    /// Interaction logic for TermsAndConditionsWindow.xaml
    /// </summary>
    public partial class TermsAndConditionsWindow : Window
    {
        public TermsAndConditionsWindow()
        {
            InitializeComponent();
        }

        private void BtnAccept_Click(object sender, RoutedEventArgs e)
        {
            // User agreed — proceed to main window
            MainWindow mainWindow = new MainWindow();
            // The main window is shown before this one closes, so a window stays open throughout,
            // which matters under WPF's default shutdown on last window close.
            mainWindow.Show();
            this.Close();
        }

        private void BtnDecline_Click(object sender, RoutedEventArgs e)
        {
            // User declined — exit the application
            MessageBoxResult result = MessageBox.Show(
                "You must agree to the Terms and Conditions to use Daldatro XPLN.\n\nThe application will now close.",
                "Daldatro XPLN — Exit",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // MessageBox.Show blocks, so shutdown starts only after the user dismisses the notice
            // with its single OK button.
            Application.Current.Shutdown();
        }
    }
}
