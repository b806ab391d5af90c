using System.Windows;

namespace RenneRia
{
    /// <summary>
    /// Modal gate in front of the developer settings. Authenticated turns true only when OK is
    /// pressed with the password held in the DeveloperPassword setting.
    /// </summary>
    public partial class DevPasswordPrompt : Window
    {
        public bool Authenticated { get; private set; }

        public DevPasswordPrompt()
        {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (PasswordInput.Password == Properties.Settings.Default.DeveloperPassword)
            {
                Authenticated = true;
                Close();
                return;
            }

            ErrorText.Text = "Wrong password.";
            PasswordInput.Clear();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
