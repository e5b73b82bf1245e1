/*
 * Shows a modal dialog for editing database connection settings, prefilled from the given
 * credentials, and exposes the validated result through Credentials after OK. The
 * default-credentials checkbox controls the user and password fields: checking it disables them,
 * shows the default user ID and clears the password, and on OK the fixed default user and password
 * are stored instead of typed values.
 */
using System.Windows;
using System.Windows.Controls;
using NotarisSetup.Backup;

namespace NotarisSetup
{
    public partial class DbConnectionPromptWindow : Window
    {
        public DbConnectionPromptWindow(ServerCredentials credentials)
        {
            InitializeComponent();
            ServerIpInput.Text = credentials.ServerIP;
            DbNameInput.Text = credentials.DbName;
            PortInput.Text = credentials.Port.ToString();
            UseDefaultCredentialsInput.IsChecked = credentials.UseDefaultCredentials;
            UserIdInput.Text = credentials.UseDefaultCredentials ? AppSetting.DefaultDbUserId : credentials.UserID;
            PasswordInput.Password = credentials.Password;

            // Runs after the fields are filled, so a checked box overrides the user ID and clears
            // the password loaded just above.
            ApplyDefaultCredentialsState();

            Loaded += (_, _) =>
            {
                ServerIpInput.Focus();
            };
        }

        public ServerCredentials Credentials { get; private set; } = new ServerCredentials();

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            bool useDefaultCredentials = UseDefaultCredentialsInput.IsChecked == true;

            // UserID is required only when default credentials are off; an empty password is
            // accepted.
            if (string.IsNullOrWhiteSpace(ServerIpInput.Text)
                || string.IsNullOrWhiteSpace(DbNameInput.Text)
                || (!useDefaultCredentials && string.IsNullOrWhiteSpace(UserIdInput.Text)))
            {
                MessageBox.Show(this,
                    "Uzupełnij ServerIP, DbName i UserID.",
                    "Połączenie DB",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The trimmed port must parse and fall within 1 to 65535, so "0" or "70000" is
            // rejected and " 5432 " gives 5432.
            if (!int.TryParse(PortInput.Text.Trim(), out int port) || port <= 0 || port > 65535)
            {
                MessageBox.Show(this,
                    "Port musi być liczbą od 1 do 65535.",
                    "Połączenie DB",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // A new instance is built only after both checks pass, so Credentials never holds
            // unvalidated input.
            Credentials = new ServerCredentials
            {
                ServerIP = ServerIpInput.Text.Trim(),
                DbName = DbNameInput.Text.Trim(),
                Port = port,
                UserID = useDefaultCredentials ? AppSetting.DefaultDbUserId : UserIdInput.Text.Trim(),
                Password = useDefaultCredentials ? "<default-password>" : PasswordInput.Password,
                UseDefaultCredentials = useDefaultCredentials
            };

            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        }

        private void UseDefaultCredentialsInput_Changed(object sender, RoutedEventArgs e)
        {
            ApplyDefaultCredentialsState();
        }

        private void ApplyDefaultCredentialsState()
        {
            bool useDefaultCredentials = UseDefaultCredentialsInput.IsChecked == true;
            UserIdInput.IsEnabled = !useDefaultCredentials;
            PasswordInput.IsEnabled = !useDefaultCredentials;

            // Unchecking re-enables the fields but keeps the default user ID and empty password
            // for editing.
            if (useDefaultCredentials)
            {
                UserIdInput.Text = AppSetting.DefaultDbUserId;
                PasswordInput.Password = string.Empty;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Closes the dialog without touching Credentials.
            DialogResult = false;
        }
    }
}
