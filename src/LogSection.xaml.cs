/*
 * A WPF window that lists numbered log messages. On construction it subscribes to
 * CommandBridge.LogEntry, then replays at most the last 30 entries from Data/ErrorLogs.Json under
 * the application's base directory. After that it appends "Error", "ComNames" and "Skyview" events
 * as they arrive. AddtoLogs is the one path that builds each styled line, advances the shared
 * counter and scrolls to the bottom. The back handlers reopen a MainWindow and close this one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RenneRia
{
    /// <summary>
    /// Interaction logic for LogSection.xaml
    /// </summary>
    public partial class LogSection : Window
    {
        /// <summary>
        /// Shared by replayed and live entries, so numbering continues across both: after 30
        /// replayed lines the first live one shows as "31: ...".
        /// </summary>
        int messageCount = 0;
        public LogSection()
        {
            InitializeComponent();
            CommandBridge.LogEntry += ReceiveCommand;
           
            LoadLogsFromFile();
        }
        private void LoadLogsFromFile()
        {
            try
            {
                string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "ErrorLogs.Json");

                if (File.Exists(filePath))
                {
                    // Read the entire JSON file
                    string jsonContent = File.ReadAllText(filePath);

                    // Deserialize into a List of strings
                    if (!string.IsNullOrWhiteSpace(jsonContent))
                    {
                        List<string> logEntries = System.Text.Json.JsonSerializer.Deserialize<List<string>>(jsonContent);
                        // Keeps only the newest 30. With 45 entries, Skip(15) leaves the last 30.
                        // With 10, Max(0, -20) is 0 and all are kept.
                        List<string> recentEntries = logEntries.Skip(Math.Max(0, logEntries.Count - 30)).ToList();
                        // Loop through and add to the list

                        foreach (string entry in recentEntries)
                        {
                            AddtoLogs(entry);
                            
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Any read or parse failure goes only to debug output. Lines added before the
                // failure stay on screen.
                Debug.WriteLine($"Error loading logs from file: {ex.Message}");
            }
        }
        private void BackButtonOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Reuses the first open MainWindow rather than opening a second one.
            var existingSettings = Application.Current.Windows
            .OfType<MainWindow>()
            .FirstOrDefault();

            if (existingSettings != null)
            {
                // If it exists, just bring it to the front
                existingSettings.Show();
                existingSettings.Activate();
            }
            else
            {
                // If it's closed, create it and show it
                existingSettings = new MainWindow();
                existingSettings.Show();
            }
           
            this.Close();
        }

        /// <summary>
        /// Other names only reach the debug line. Each UI update goes through the Dispatcher
        /// because the TextBlocks and panel belong to this window's thread.
        /// </summary>
        public async void ReceiveCommand(string name, string data)
        {
            Debug.WriteLine("Error Logs Section: " + name + " " + data);
            if (name == "Error")
            {
                this.Dispatcher.Invoke(() =>
                {
                    AddtoLogs(data);
                });
            }
            else if (name =="ComNames")
            {
                // At this await the method returns to whoever raised the event. The entry appears
                // about five seconds later without blocking the caller.
                await Task.Delay(5000);
                this.Dispatcher.Invoke(() =>
                {
                    AddtoLogs(data);
                });
            }
            else if (name == "Skyview")
            {
                this.Dispatcher.Invoke(() =>
                {
                    AddtoLogs(data);
                });
            }

        }


        /// <summary>
        /// Must run on the window's thread, which the callers in this class arrange.
        /// </summary>
        public void AddtoLogs(string command)
        {
            messageCount++;
            TextBlock newMessageTextBlock = new TextBlock
            {
                Text = $"{messageCount}: {command}", // Set the text of the TextBlock
                FontSize = 14, // Font size of the message
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EDEADE")), // Message color
                TextWrapping = TextWrapping.Wrap, // Allow text to wrap if it's too long
                MaxWidth = 900, // Limit the maximum width of the message
                Margin = new Thickness(0, 5, 0, 5), // Add spacing between messages
                FontFamily = new FontFamily("Arial"), // Font family
                FontStyle = FontStyles.Italic,
                FontWeight = FontWeights.Bold,
                FontStretch = FontStretches.Expanded
            };

            // Add the newly created message to MessageList
            MessageList.Children.Add(newMessageTextBlock);
            // Keeps the newest message in view after each append.
            MessageScrollViewer.ScrollToEnd();
        }

      

        /// <summary>
        /// Unlike the overlay handler, this always creates a new MainWindow, even if one is already
        /// open.
        /// </summary>
        private void Back_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            MainWindow mainWindow = new MainWindow();
            mainWindow.Show();
            this.Close();
        }
    }
}
