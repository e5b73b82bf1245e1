/*
 * Runs the setup window. On load it checks the environment and lists what is missing. On a button
 * click it asks for database credentials, saves the credentials-mode choice and tries a MySQL
 * connection, then shows the result. Settings are loaded once in the constructor from a folder
 * under the user's local application data, and the click handler reads and updates them.
 */
using System;
using System.IO;
using System.Windows;
using MySqlConnector;
using NotarisSetup.Backup;

namespace NotarisSetup
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The click handler updates and saves this object, so each new dialog starts from the last
        /// stored choice.
        /// </summary>
        private readonly AppSetting settings;

        public MainWindow()
        {
            InitializeComponent();
            settings = AppSetting.LoadOrCreate(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NotarisSetup"));
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The callback writes progress messages to the status label while the check runs; the
            // final message below overwrites the last of them.
            var report = await new EnvironmentRequirementsChecker().CheckAsync(message => StatusText.Text = message);

            foreach (var requirement in report.MissingRequirements)
            {
                // Adds the download link only when the requirement provides one.
                MissingRequirementsList.Items.Add(requirement.DownloadUrl is null
                    ? $"{requirement.Name}: {requirement.Message}"
                    : $"{requirement.Name}: {requirement.Message} Pobierz: {requirement.DownloadUrl}");
            }

            // Only missing critical requirements mark the environment as not ready; missing
            // non-critical ones are still listed above.
            StatusText.Text = report.HasMissingCriticalRequirements
                ? "Brakuje wymaganych składników środowiska."
                : "Środowisko jest gotowe.";
        }

        private async void DbConnectionButton_Click(object sender, RoutedEventArgs e)
        {
            var prompt = new DbConnectionPromptWindow(new ServerCredentials
            {
                ServerIP = "localhost",
                Port = 3306,
                UserID = AppSetting.DefaultDbUserId,
                UseDefaultCredentials = settings.UseDefaultCredentials
            })
            {
                Owner = this
            };

            // ShowDialog returns bool?, so both false and null (cancel or close) leave the
            // settings untouched.
            if (prompt.ShowDialog() != true)
            {
                return;
            }

            var credentials = prompt.Credentials;
            // The choice is saved before the connection attempt, so it persists even if connecting
            // fails.
            settings.UseDefaultCredentials = credentials.UseDefaultCredentials;
            settings.Save();

            // The builder takes an unsigned port, which is why the int is cast.
            var connectionString = new MySqlConnectionStringBuilder
            {
                Server = credentials.ServerIP,
                Port = (uint)credentials.Port,
                Database = credentials.DbName,
                UserID = credentials.UserID,
                Password = credentials.Password
            }.ConnectionString;

            try
            {
                // The connection is disposed when the try block ends, after the server version has
                // been read.
                await using var connection = new MySqlConnection(connectionString);
                await connection.OpenAsync();
                DbStatusText.Text = $"Połączono z bazą danych. Wersja serwera: {connection.ServerVersion}.";
            }
            catch (MySqlException ex)
            {
                // Only MySqlException is caught here and shown in the label.
                DbStatusText.Text = $"Nie udało się połączyć z bazą danych: {ex.Message}";
            }
        }
    }
}
