using XPlaneConnector;

namespace RenneRia
{
    /// <summary>
    /// Single owner of the XPlaneConnector link to the simulator on the local machine, UDP port
    /// 49000.
    /// </summary>
    public class XPC
    {
        private static XPC _instance;
        public XPlaneConnector.XPlaneConnector Connector { get; private set; }

        /// <summary>
        /// The connector is created here but not started. Start happens only in Connect.
        /// </summary>
        private XPC()
        {
            // Initialize Connector only once
            Connector = new XPlaneConnector.XPlaneConnector("127.0.0.1", 49000);
        }
        public static XPC Instance
        {
            get
            {
                // Locked creation gives one XPC per process, so every subscriber shares one
                // connector.
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new XPC();
                    }
                    return _instance;
                }
            }
        }

        /// <summary>
        /// Rebuilds the connector only when it is null. Always returns true, whatever Start did.
        /// </summary>
        public bool Connect()
        {
            if (Connector == null)
            {
                Connector = new XPlaneConnector.XPlaneConnector("127.0.0.1", 49000);
            }

            Connector?.Start();


            return true;
        }

        /// <summary>
        /// Stop is given 5000 as its wait argument before Dispose. The Connector property is then
        /// cleared, so the null check in Connect rebuilds it.
        /// </summary>
        public void CloseConnection()
        {
            if (Connector != null)
            {
                Connector.Stop(5000);
                Connector.Dispose();
                Connector = null;
            }
        }

        private static readonly object _lock = new();

    }
}
