/*
 * Tracks which simulator is connected using two flags and exposes the result as a derived
 * CurrentSimulator value for data binding. Each flag setter raises change notices for itself and
 * for CurrentSimulator, and the Connect methods set one flag while clearing the other. Connecting
 * to X-Plane also resets subscriptions on the shared DataRefSubscriptionManagerSkyview instance.
 */
using System.ComponentModel;

namespace RenneRia
{
    public class SimulatorViewModel : INotifyPropertyChanged
    {
        private bool _msfsConnected;
        private bool _xplnConnected;

        public bool MSFSConnected
        {
            get => _msfsConnected;
            set
            {
                // Writing the value the flag already holds does nothing, so no change notice is
                // raised.
                if (_msfsConnected != value)
                {
                    _msfsConnected = value;
                    OnPropertyChanged(nameof(MSFSConnected));
                    // CurrentSimulator has no backing field and is worked out from the flags, so
                    // each flag change has to announce it too, or bound views keep showing the old
                    // simulator.
                    OnPropertyChanged(nameof(CurrentSimulator));
                }
            }
        }

        public bool XPLNConnected
        {
            get => _xplnConnected;
            set
            {
                if (_xplnConnected != value)
                {
                    _xplnConnected = value;
                    OnPropertyChanged(nameof(XPLNConnected));
                    OnPropertyChanged(nameof(CurrentSimulator));
                }
            }
        }

        public SimulatorType CurrentSimulator
        {
            get
            {
                // MSFS is checked first, so if both flags were ever true, MSFS would be reported.
                if (MSFSConnected) return SimulatorType.MSFS;
                if (XPLNConnected) return SimulatorType.XPlane;
                return SimulatorType.None;
            }
        }

        public void ConnectToMSFS()
        {
            MSFSConnected = true;
            XPLNConnected = false;
        }

        public void ConnectToXPlane()
        {
            XPLNConnected = true;
            MSFSConnected = false;
            // Only the X-Plane path clears the shared subscriptions. Connecting to MSFS or
            // disconnecting leaves them as they are.
            DataRefSubscriptionManagerSkyview.Instance.ResetSubscriptions();
        }

        public void DisconnectAll()
        {
            MSFSConnected = false;
            XPLNConnected = false;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
