/*
 * Holds a single, lazily created, never-shown WPF window whose native handle receives SimConnect
 * messages under WM_USER_SIMCONNECT. Connect opens at most one session bound to that handle, and
 * CloseConnection disposes it so a later Connect can start a new one.
 */
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Interop;

namespace BrileLio.DataHandler
{
    internal class MSFSC : Window
    {

        public SimConnect simconnect = null;
        // User-defined win32 event
        const int WM_USER_SIMCONNECT = 0x0402;

        private IntPtr windowHandle;

        public static MSFSC _instance;
        private MSFSC()
        {
            simconnect = null;
            // EnsureHandle creates the Win32 handle without showing the window, which gives
            // SimConnect a target for its messages.
            windowHandle = new WindowInteropHelper(this).EnsureHandle();
        }

        public static MSFSC Instance
        {
            get
            {
                lock (_lock)
                {
                    // Only create new instance if none exists
                    if (_instance == null)
                    {
                        _instance = new MSFSC();
                    }
                    return _instance;
                }

            }
        }

        public bool Connect()
        {
            // Connect to new Sim
            if (simconnect == null)
                simconnect = new SimConnect("MSFS2020 SimConnect WinForms", windowHandle, WM_USER_SIMCONNECT, null, 0);

            // Every path that reaches here returns true, so a failed connection surfaces only as
            // an exception from the constructor.
            return true;
        }

        public void CloseConnection()
        {

            if (simconnect != null)
            {
                // Clearing the field after disposing lets a later Connect call create a new
                // session.
                simconnect.Dispose();
                simconnect = null;
            }
        }
        private static readonly object _lock = new object();
    }
}
