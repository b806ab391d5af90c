/*
 * Wraps one serial port for a device handler: bytes arriving on the port are buffered, split into
 * newline-terminated messages and passed to the subclass's ProcessMessage, while SendToPort and
 * SendCommandToPort write JSON or raw text back. Button presses from the device become simulator
 * commands through CommandSelector. In "1.0" mode the command is sent at once; in "2.0" mode (set
 * via CommandBridge.XFDVersionSelection) it is sent only when the button is released within one
 * second. The constructor creates the port, but OpenPort or ReinitializePort must open it before
 * data flows. Port failures are caught, shown through CommandBridge.LogEntrySend and appended to a
 * numbered log file instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;   // #for Debug.WriteLine()
using System.IO;
using System.IO.Ports;      // #for SerialPort, using Serial Communication
using System.Text;          // #For String handling, If Arrived
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

// #To access MSFS from Daldatro
using WASimCommander.CLI.Enums;
using WASimCommander.CLI.Structs;
using XPlaneConnector;

namespace RenneRia.DeviceHandler
{
    /// <summary>
    /// Base class responsible for serial port communication and data transfer.
    /// </summary>
    public abstract class BaseSerialHandler
    {
        /// <summary>
        /// Holds received text that does not yet end in a newline, so a partial message survives
        /// between DataReceived events until the rest arrives.
        /// </summary>
        private StringBuilder _serialDataBuffer = new StringBuilder();
        /// <summary>
        /// Null when the handler was built with a null or empty port name; the methods below check
        /// for null before using it.
        /// </summary>
        protected SerialPort SerialPort;
        /// <summary>
        /// One cancellation source per button name. It exists from OnButtonDown until OnButtonUp
        /// removes it, and cancelling it ends that button's one-second wait.
        /// </summary>
        public readonly Dictionary<string, CancellationTokenSource> buttonCts = new();
        private Device _device;
        /// <summary>
        /// Either "1.0" or "2.0", starting at "2.0". XFDVersion changes it and OnButtonDown reads
        /// it to choose immediate or delayed command dispatch.
        /// </summary>
        private string XFDVersionG1000 = "2.0";

        /// <summary>
        /// These are scratch fields reused across calls rather than locals, so each holds only the
        /// value from the latest call of whichever method wrote it.
        /// </summary>
        private string jsonString;
        private string buttonName, buttonState;
        private string projectRootPath;
        private string baseFolderPath;
        private string filePath;
        private string csvContent;
        private string inData;
        private string message;
        float EngineOn;
        private int currentMessageCount = 0;
        private string newMessage;

        protected string ButtonName => buttonName;
        protected string ButtonState => buttonState;

        /// <summary>
        /// Receives each complete line from DataReceivedHandler with its newline and surrounding
        /// whitespace removed. It runs on the thread that raised DataReceived, and any exception it
        /// throws is caught and logged by DataReceivedHandler.
        /// </summary>
        protected abstract void ProcessMessage(string message);

        /// <summary>
        /// Initializes a new BaseSerialHandler and opens the specified COM port.
        /// </summary>
        /// <param name="comPort">The name of the COM port.</param>
        protected BaseSerialHandler(string comPort)
        {
            // The port is only constructed here, not opened; OpenPort must be called next.
            if (!string.IsNullOrEmpty(comPort))
            {
                SerialPort = new SerialPort(comPort);
                SerialPort.DataReceived += DataReceivedHandler;
            }

            // Stays subscribed for the handler's lifetime, so every later version selection
            // updates this instance.
            CommandBridge.XFDVersionSelection += XFDVersion;
        }
        /// <summary>
        /// Only the exact strings "1.0" and "2.0" change the mode; any other value leaves the
        /// current mode unchanged but is still logged.
        /// </summary>
        public void XFDVersion(string version)
        {
            if(version == "1.0")
            {
                XFDVersionG1000 = "1.0";
            }
            else if (version == "2.0")
            {
                XFDVersionG1000 = "2.0";
            }
            Debug.WriteLine("XFD Version Selected: " + XFDVersionG1000);
        }
        /// <summary>
        /// Safely opens the serial port.
        /// </summary>
        public void OpenPort()
        {
            try
            {
                // Opening an already-open port throws, so this check makes repeated calls
                // harmless; a null port is skipped without any log entry.
                if (SerialPort != null && !SerialPort.IsOpen)
                {
                    SerialPort.Open();
                }
            }
            catch (System.Net.Sockets.SocketException sockEx)
            {
                // Each failure type is logged with its message and stack trace and then swallowed.
                // Callers get no exception and must check SerialPort.IsOpen to know whether
                // opening worked.
                ErrorLogs($"SocketException: {sockEx.Message}");
                ErrorLogs($"Error Code: {sockEx.ErrorCode}");
                ErrorLogs($"Stack Trace: {sockEx.StackTrace}");
            }
            catch (UnauthorizedAccessException uaEx)
            {
                ErrorLogs($"CLOSE OTHER APPS USING PORT: {uaEx.Message}");
                ErrorLogs($"Stack Trace: {uaEx.StackTrace}");
            }
            catch (System.IO.IOException ioEx)
            {
                ErrorLogs($"IO Exception: {ioEx.Message}");
                ErrorLogs($"Stack Trace: {ioEx.StackTrace}");
            }
            catch (ObjectDisposedException objDispEx)
            {
                ErrorLogs($"Object Disposed Exception: {objDispEx.Message}");
                ErrorLogs($"Stack Trace: {objDispEx.StackTrace}");
            }
            catch (InvalidOperationException invOpEx)
            {
                ErrorLogs($"Invalid Operation Exception: {invOpEx.Message}");
                ErrorLogs($"Stack Trace: {invOpEx.StackTrace}");
            }
            catch (ArgumentException argEx)
            {
                ErrorLogs($"Argument Exception: {argEx.Message}");
                ErrorLogs($"Stack Trace: {argEx.StackTrace}");
            }
            catch (NullReferenceException nullRefEx)
            {
                ErrorLogs($"Null Reference Exception: {nullRefEx.Message}");
                ErrorLogs($"Stack Trace: {nullRefEx.StackTrace}");
            }
            catch (Exception ex)
            {
                ErrorLogs($"General Exception: {ex.Message}");
                ErrorLogs($"Stack Trace: {ex.StackTrace}");
            }

        }

        /// <summary>
        /// Safely closes the serial port.
        /// </summary>
        public void ClosePort()
        {
            try
            {
                if (SerialPort != null && SerialPort.IsOpen)
                {
                    SerialPort.Close();
                }
                // Dispose runs even when the port was already closed, so this SerialPort instance
                // cannot be reopened afterwards; ReinitializePort builds a new one.
                SerialPort?.Dispose();  // #help to dispose the serial port
            }
            catch (System.Net.Sockets.SocketException sockEx)
            {
                ErrorLogs($"SocketException: {sockEx.Message}");
                ErrorLogs($"Error Code: {sockEx.ErrorCode}");
                ErrorLogs($"Stack Trace: {sockEx.StackTrace}");
            }
            catch (UnauthorizedAccessException uaEx)
            {
                ErrorLogs($"CLOSE OTHER APPS USING PORT: {uaEx.Message}");
                ErrorLogs($"Stack Trace: {uaEx.StackTrace}");
            }
            catch (System.IO.IOException ioEx)
            {
                ErrorLogs($"IO Exception: {ioEx.Message}");
                ErrorLogs($"Stack Trace: {ioEx.StackTrace}");
            }
            catch (ObjectDisposedException objDispEx)
            {
                ErrorLogs($"Object Disposed Exception: {objDispEx.Message}");
                ErrorLogs($"Stack Trace: {objDispEx.StackTrace}");
            }
            catch (InvalidOperationException invOpEx)
            {
                ErrorLogs($"Invalid Operation Exception: {invOpEx.Message}");
                ErrorLogs($"Stack Trace: {invOpEx.StackTrace}");
            }
            catch (ArgumentException argEx)
            {
                ErrorLogs($"Argument Exception: {argEx.Message}");
                ErrorLogs($"Stack Trace: {argEx.StackTrace}");
            }
            catch (NullReferenceException nullRefEx)
            {
                ErrorLogs($"Null Reference Exception: {nullRefEx.Message}");
                ErrorLogs($"Stack Trace: {nullRefEx.StackTrace}");
            }
            catch (Exception ex)
            {
                ErrorLogs($"General Exception: {ex.Message}");
                ErrorLogs($"Stack Trace: {ex.StackTrace}");
            }

        }

        /// <summary>
        /// Reinitializes the serial port connection.
        /// </summary>
        /// <param name="comPort">The new COM port name.</param>
        public void ReinitializePort(string comPort)
        {
            // Close the current serial port if it's open
            if (SerialPort != null && SerialPort.IsOpen)
            {
                // ClosePort also disposes the old instance, which is replaced below.
                ClosePort();
            }

            // Create a new SerialPort instance with the new COM port
            if (!string.IsNullOrEmpty(comPort))
            {
                SerialPort = new SerialPort(comPort);
                // The new instance needs its own DataReceived subscription, because the earlier
                // subscription belongs to the previous instance.
                SerialPort.DataReceived += DataReceivedHandler;

                // OpenPort logs and swallows failures, so reinitializing with an unavailable port
                // leaves the new port closed without raising an exception.
                OpenPort();
            }
            else
            {
                Debug.WriteLine("Reinitialize: COM port is null or empty.");
            }
        }

        /// <summary>
        /// Static, so one lock is shared by every handler instance of every subclass, and
        /// SendCommandToPort calls on different ports still wait for each other.
        /// </summary>
        private static readonly object _serialPortLock = new object();

        /// <summary>
        /// Sends a string command to the serial port safely.
        /// </summary>
        /// <param name="messageObject">The object to serialize and send.</param>
        public void SendToPort(object messageObject)
        {
            // When the port is null or closed, the message is dropped without a log entry.
            // SendCommandToPort differs here: it tries to open the port first.
            if (SerialPort != null && SerialPort.IsOpen)
            {
                try
                {
                    // Serialized with Newtonsoft.Json and ended with a newline, the same line
                    // framing that DataReceivedHandler expects on input.
                    jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(messageObject);
                    SerialPort.Write(jsonString + "\n");
                }
                catch (System.Net.Sockets.SocketException sockEx)
                {
                    ErrorLogs($"SocketException: {sockEx.Message}");
                    ErrorLogs($"Error Code: {sockEx.ErrorCode}");
                    ErrorLogs($"Stack Trace: {sockEx.StackTrace}");
                }
                catch (UnauthorizedAccessException uaEx)
                {
                    ErrorLogs($"CLOSE OTHER APPS USING PORT: {uaEx.Message}");
                    ErrorLogs($"Stack Trace: {uaEx.StackTrace}");
                }
                catch (System.IO.IOException ioEx)
                {
                    ErrorLogs($"IO Exception: {ioEx.Message}");
                    ErrorLogs($"Stack Trace: {ioEx.StackTrace}");
                }
                catch (ObjectDisposedException objDispEx)
                {
                    ErrorLogs($"Object Disposed Exception: {objDispEx.Message}");
                    ErrorLogs($"Stack Trace: {objDispEx.StackTrace}");
                }
                catch (InvalidOperationException invOpEx)
                {
                    ErrorLogs($"Invalid Operation Exception: {invOpEx.Message}");
                    ErrorLogs($"Stack Trace: {invOpEx.StackTrace}");
                }
                catch (ArgumentException argEx)
                {
                    ErrorLogs($"Argument Exception: {argEx.Message}");
                    ErrorLogs($"Stack Trace: {argEx.StackTrace}");
                }
                catch (NullReferenceException nullRefEx)
                {
                    ErrorLogs($"Null Reference Exception: {nullRefEx.Message}");
                    ErrorLogs($"Stack Trace: {nullRefEx.StackTrace}");
                }
                catch (Exception ex)
                {
                    ErrorLogs($"General Exception: {ex.Message}");
                    ErrorLogs($"Stack Trace: {ex.StackTrace}");
                }
            }
            else
            {

            }
        }
        public void SendCommandToPort(string command)
        {
            // The open check, the open and the write happen together under the lock, so concurrent
            // callers cannot interleave their text.
            lock (_serialPortLock)
            {
                if (SerialPort != null && !SerialPort.IsOpen)
                {
                    OpenPort(); // Ensure port is open
                }

                if (SerialPort != null && SerialPort.IsOpen)
                {
                    try
                    {
                        // The command is written exactly as given with no newline added, so the
                        // caller must include any terminator the device needs.
                        SerialPort.Write(command);
                    }
                    catch (System.Net.Sockets.SocketException sockEx)
                    {
                        ErrorLogs($"SocketException: {sockEx.Message}");
                        ErrorLogs($"Error Code: {sockEx.ErrorCode}");
                        ErrorLogs($"Stack Trace: {sockEx.StackTrace}");
                    }
                    catch (UnauthorizedAccessException uaEx)
                    {
                        ErrorLogs($"CLOSE OTHER APPS USING PORT: {uaEx.Message}");
                        ErrorLogs($"Stack Trace: {uaEx.StackTrace}");
                    }
                    catch (System.IO.IOException ioEx)
                    {
                        ErrorLogs($"IO Exception: {ioEx.Message}");
                        ErrorLogs($"Stack Trace: {ioEx.StackTrace}");
                    }
                    catch (ObjectDisposedException objDispEx)
                    {
                        ErrorLogs($"Object Disposed Exception: {objDispEx.Message}");
                        ErrorLogs($"Stack Trace: {objDispEx.StackTrace}");
                    }
                    catch (InvalidOperationException invOpEx)
                    {
                        ErrorLogs($"Invalid Operation Exception: {invOpEx.Message}");
                        ErrorLogs($"Stack Trace: {invOpEx.StackTrace}");
                    }
                    catch (ArgumentException argEx)
                    {
                        ErrorLogs($"Argument Exception: {argEx.Message}");
                        ErrorLogs($"Stack Trace: {argEx.StackTrace}");
                    }
                    catch (NullReferenceException nullRefEx)
                    {
                        ErrorLogs($"Null Reference Exception: {nullRefEx.Message}");
                        ErrorLogs($"Stack Trace: {nullRefEx.StackTrace}");
                    }
                    catch (Exception ex)
                    {
                        ErrorLogs($"General Exception: {ex.Message}");
                        ErrorLogs($"Stack Trace: {ex.StackTrace}");
                    }
                }
                else
                {
                    Debug.WriteLine("Serial port is not open or unavailable.");
                }
            }
        }
        // #Recieve data from Arduino
        protected virtual void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // The port is taken from the event sender, so this works for whichever instance
                // raised DataReceived, including one created by ReinitializePort.
                SerialPort serialPort = (SerialPort)sender;

                if (!serialPort.IsOpen)
                    return;

                // ReadExisting returns whatever has arrived so far, which can be part of a message
                // or several messages at once.
                inData = serialPort.ReadExisting(); // #Read the accessible character along the serial port

                if (!string.IsNullOrEmpty(inData))
                {
                    _serialDataBuffer.Append(inData);

                    // #Get the current _serialDataBuffer to string and if it contains "\n" get complete the message
                    while (_serialDataBuffer.ToString().Contains("\n"))
                    {
                        // Each pass takes the text before the first newline, then removes that
                        // text and the newline from the buffer. Example: a buffer of "A\r\nB"
                        // produces "A" (Trim drops the \r) and leaves "B" waiting for its newline.
                        // A blank line produces an empty message.
                        message = _serialDataBuffer.ToString().Split('\n')[0].Trim();
                        _serialDataBuffer.Remove(0, _serialDataBuffer.ToString().IndexOf('\n') + 1);

                        // Called once per complete line, in arrival order, before any later bytes
                        // are read.
                        ProcessMessage(message);
                    }

                }

            }
            catch (System.Net.Sockets.SocketException sockEx)
            {
                ErrorLogs($"SocketException: {sockEx.Message}");
                ErrorLogs($"Error Code: {sockEx.ErrorCode}");
                ErrorLogs($"Stack Trace: {sockEx.StackTrace}");
            }
            catch (UnauthorizedAccessException uaEx)
            {
                ErrorLogs($"CLOSE OTHER APPS USING PORT: {uaEx.Message}");
                ErrorLogs($"Stack Trace: {uaEx.StackTrace}");
            }
            catch (System.IO.IOException ioEx)
            {
                ErrorLogs($"IO Exception: {ioEx.Message}");
                ErrorLogs($"Stack Trace: {ioEx.StackTrace}");
            }
            catch (ObjectDisposedException objDispEx)
            {
                ErrorLogs($"Object Disposed Exception: {objDispEx.Message}");
                ErrorLogs($"Stack Trace: {objDispEx.StackTrace}");
            }
            catch (InvalidOperationException invOpEx)
            {
                ErrorLogs($"Invalid Operation Exception: {invOpEx.Message}");
                ErrorLogs($"Stack Trace: {invOpEx.StackTrace}");
            }
            catch (ArgumentException argEx)
            {
                ErrorLogs($"Argument Exception: {argEx.Message}");
                ErrorLogs($"Stack Trace: {argEx.StackTrace}");
            }
            catch (NullReferenceException nullRefEx)
            {
                ErrorLogs($"Null Reference Exception: {nullRefEx.Message}");
                ErrorLogs($"Stack Trace: {nullRefEx.StackTrace}");
            }
            catch (Exception ex)
            {
                // Only this catch-all branch closes and disposes the port. After an unexpected
                // exception no more data arrives until ReinitializePort is called.
                ErrorLogs($"General Exception: {ex.Message}");
                ErrorLogs($"Stack Trace: {ex.StackTrace}");
                ErrorLogs($"IO Exception: {ex.Message}");
                ClosePort();
            }

        }
        /// <summary>
        /// Starts a press for the named button. Any earlier press still pending under the same name
        /// is cancelled first, and in "2.0" mode that cancellation makes the earlier wait send its
        /// command.
        /// </summary>
        public void OnButtonDown(string buttonName, string commandPath, string commandType)
        {
            // Cancel any existing timer for this button
            if (buttonCts.TryGetValue(buttonName, out var existingCts))
            {
                existingCts.Cancel();
                existingCts.Dispose();
            }

            var cts = new CancellationTokenSource();
            // Stored before dispatch so that OnButtonUp can find and cancel this press.
            buttonCts[buttonName] = cts;

            if (XFDVersionG1000 == "1.0")
            {
                // In "1.0" mode the command is sent at once on press and the token is never used.
                CommandSelector(commandType, commandPath);
            }
            else if (XFDVersionG1000 == "2.0")
            {
                // Not awaited: this returns as soon as the delay starts, and any command is sent
                // later from the continuation.
                HandleButtonPressAsync(buttonName, commandPath, cts.Token, commandType);
            }
        }


        /// <summary>
        /// Silent delay and conditional action.
        /// </summary>
        public async Task HandleButtonPressAsync(
            string buttonName,
            string commandPath,
            CancellationToken token, string commandType)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                // OnButtonUp, or a repeated OnButtonDown for the same button, ends this wait early
                // with a TaskCanceledException.
                await Task.Delay(1000, token); // #To delay the task for 1000ms or 1 second
                stopwatch.Stop();
            }
            catch (TaskCanceledException)
            {
                stopwatch.Stop();
            }
            long elapsedMs = stopwatch.ElapsedMilliseconds;
            // Only a short press sends a command. Releasing before one second cancels the delay,
            // the elapsed time is under 1000 ms, and CommandSelector runs. Holding past one second
            // lets the delay finish with 1000 ms or more, and nothing is sent even after a later
            // release.
            if (elapsedMs < 1000)
            {
                CommandSelector(commandType, commandPath);
            }
        }
        /// <summary>
        /// Silent: cancels the timer, no event invoked.
        /// </summary>
        public void OnButtonUp(string buttonName)
        {

            // Cancel the delaying task if exist
            if (buttonCts.TryGetValue(buttonName, out var cts))
            {
                // Cancelling wakes a pending HandleButtonPressAsync, which then sends its command;
                // in "1.0" mode it only clears the entry. After removal, a second release of the
                // same button does nothing.
                cts.Cancel();
                cts.Dispose();
                buttonCts.Remove(buttonName);
            }
        }

        /// <summary>
        /// command chooses the route and path is passed on unchanged. "wasim" runs path as
        /// calculator code through the WASim client, "simconnect" forwards it to
        /// CommandBridge.MSFSCommandSend with 0 as the second argument, and any other value sends
        /// nothing.
        /// </summary>
        private void CommandSelector(string command, string path)
        {
            switch (command)
            {
                case "wasim":
                    WASim.Instance.WASimClient.executeCalculatorCode(path);
                    break;
                case "simconnect":
                    CommandBridge.MSFSCommandSend(path, 0);
                    break;
            }
        }


        // #Matching the values into new value (n - old_base_min) * (NewMax - NewMin) / (old_base_max - old_base_min) + NewMin
        /// <summary>
        /// Maps a value from one range to another.
        /// </summary>
        /// <param name="value">The value to be mapped.</param>
        /// <param name="inMin">The minimum value of the input range.</param>
        /// <param name="inMax">The maximum value of the input range.</param>
        /// <param name="outMin">The minimum value of the output range.</param>
        /// <param name="outMax">The maximum value of the output range.</param>
        /// <returns>The mapped value in the output range.</returns>
        public float mapValue(float value, float inMin, float inMax, float outMin, float outMax)
        {
            // $MSFS_Value = (XF_Value - (-1024)) * (445 - 150) / (1023 - (-1024)) + 150;
            return (value - inMin) * (outMax - outMin) / (inMax - inMin) + outMin;
        }

        /// <summary>
        /// Each call shows the message to the user through CommandBridge.LogEntrySend, then appends
        /// it as one numbered line to Data/ErrorLogs.Json, three folders above the application base
        /// directory.
        /// </summary>
        private void ErrorLogs(string message)
        {
            // Send Error Message to User that has error
            CommandBridge.LogEntrySend("Error", message);
            // The path is rebuilt on every call from AppDomain.CurrentDomain.BaseDirectory.
            projectRootPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\..\..\"));
            baseFolderPath = Path.Combine(projectRootPath, "Data");
            filePath = Path.Combine(baseFolderPath, "ErrorLogs.Json");

            // Any file error is swallowed, so logging never throws back into the catch blocks that
            // call it; the CommandBridge entry above is sent either way.
            try
            {
                if (!Directory.Exists(baseFolderPath))
                {
                    Directory.CreateDirectory(baseFolderPath);
                }

                // The number is the file's current line count plus one, read fresh on every call:
                // with 3 lines already present, the new line reads "4. message". A message
                // containing line breaks takes several lines and raises later numbers to match.
                currentMessageCount = 0;
                if (File.Exists(filePath))
                {
                    string[] lines = File.ReadAllLines(filePath);
                    currentMessageCount = lines.Length;
                }

                // Create a new message with a message number
                newMessage = $"{currentMessageCount + 1}. {message}";

                // Append the new message to the file
                File.AppendAllText(filePath, newMessage + Environment.NewLine);
            }
            catch (Exception)
            {
            }

        }
    }
}
