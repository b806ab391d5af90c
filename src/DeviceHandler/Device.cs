using System;
using System.Collections.Generic;
using System.Diagnostics;                           // #for Debug.WriteLine()
using System.IO;
using System.IO.Ports;                              // #for SerialPort
using System.Text.Json;

namespace RenneRia.DeviceHandler
{
    /// <summary>
    /// Device Structure to handle Name, Pid, and DevicePort
    /// </summary>
    public class Device
    {
        /// <summary>
        /// Holds the last connect or disconnect line, which is both logged and sent to the UI.
        /// </summary>
        private string ComNames;
        /// <summary>
        /// Relays a name and data pair to any PortsReceived subscribers; nothing else happens in
        /// the type.
        /// </summary>
        public class CommandHandler
        {
            public event Action<string, string> PortsReceived;

            public void ReceivePorts(string name, string data)
            {
                PortsReceived?.Invoke(name, data);
            }
        }
        public string Name { get; set; }              // #Device name
        public string PID { get; set; }               // #Device unique code
        public string COMPort { get; private set; }  // #Device port name

        public event Action<string> DeviceConnected;
        public event Action DeviceDisconnected;

        /// <summary>
        /// <br>Constructor to initialize the Device structure </br>
        /// </summary>
        /// <param name="name">The assigned device's name</param>
        /// <param name="pid">The device's unique code</param>
        public Device(string name, string pid)
        {
            Name = name;
            PID = pid;
            // An empty string means the device was never seen; HandleDisconnect sets the port to
            // null instead, and GetXFDDevices treats only null as absent.
            COMPort = "";

        }

        /// <summary>
        /// <br>It will update if device is connect on what specific COMPort </br>
        /// <br>Please note: This function will help to use later on such as sending command</br>
        /// </summary>
        /// <param name="comPort">Specific port where device is assigned</param>
        public void UpdateCOMPort(string comPort)
        {
            ComNames = Name + " : " + PID + "'s CONNECTED " + comPort;
            WriteToLogFile(ComNames);
            CommandBridge.LogEntrySend("ComNames", ComNames);
            // The log line and UI message are sent before COMPort is set, but DeviceConnected
            // fires after it, so subscribers read the new port.
            COMPort = comPort;

            DeviceConnected?.Invoke(COMPort);
            CommandBridge.DeviceConnectionChangedSend(this.PID, true);
        }

        /// <summary>
        /// <br>Function to handle device disconnection from PC/Laptop</br>
        /// </summary>
        public void HandleDisconnect()
        {
            ComNames = Name + " : " + PID + "'s DISCONNECT " + COMPort;
            WriteToLogFile(ComNames);
            CommandBridge.LogEntrySend("ComNames", ComNames);
            // Set to null here; the disconnect line above was built from the old port.
            COMPort = null;

            DeviceDisconnected?.Invoke();
            CommandBridge.DeviceConnectionChangedSend(this.PID, false);
        }

        private void WriteToLogFile(string message)
        {
            try
            {
                // The file is written as a JSON array of strings. If its content is not such an
                // array, deserializing throws, and the catch drops this entry without changing the
                // file.
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "ErrorLogs.Json");
                string dir = Path.GetDirectoryName(logPath);

                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // First, read the existing file content if it exists
                List<string> logs = new List<string>();
                if (File.Exists(logPath))
                {
                    string existingJson = File.ReadAllText(logPath);
                    if (!string.IsNullOrWhiteSpace(existingJson))
                        logs = JsonSerializer.Deserialize<List<string>>(existingJson);
                }

                // Add the new message
                logs.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - {message}");

                // Serialize the whole list back to JSON
                string updatedJson = JsonSerializer.Serialize(logs, new JsonSerializerOptions { WriteIndented = true });
                // The whole list is rewritten on every call, so the cost grows with the size of
                // the log.
                File.WriteAllText(logPath, updatedJson);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Error writing to log file: " + ex.Message);
            }
        }
    }
}
