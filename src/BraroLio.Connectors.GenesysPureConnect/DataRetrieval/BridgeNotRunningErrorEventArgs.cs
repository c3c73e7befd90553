using System;

namespace BraroLio.Connectors.GenesysPureConnect.DataRetrieval
{
    /// <summary>
    /// Event args carrying the exception raised when the bridge is not running.
    /// </summary>
    public class BridgeNotRunningErrorEventArgs
    {
        /// <summary>
        /// Wraps the exception raised when the bridge is not running, so event handlers can read
        /// it.
        /// </summary>
        public BridgeNotRunningErrorEventArgs(Exception ex)
        {
            this.Exception = ex;
        }

        public Exception Exception { get; private set; }
    }
}
