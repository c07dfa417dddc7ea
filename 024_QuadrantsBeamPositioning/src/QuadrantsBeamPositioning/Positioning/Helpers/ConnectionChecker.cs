/*
 * Tracks whether a named service is reachable by combining a throttled explicit check with the
 * counts of failed and successful calls that its user reports. Every change to IsConnected stamps
 * LastConnectionCheck, so reported results also postpone the next explicit check.
 */
using Serilog;
using System;

namespace QuadrantsBeamPositioning.Positioning.Helpers
{
    public class ConnectionChecker
    {
        // Prevent spamming services
        public TimeSpan RefreshTime { get; set; } = TimeSpan.FromSeconds(10);
        /// <summary>
        /// MinValue makes the first CheckConnection always run the delegate.
        /// </summary>
        public DateTime LastConnectionCheck { get; private set; } = DateTime.MinValue;

        // Prevent single communication errors
        public int ConnectionFailures { get; private set; }
        public readonly int MaxConnectionFailures = 5;

        public string Name { get; set; } = "";

        public ConnectionChecker(string name)
        {
            Name = name;
        }

        bool _IsConnected { get; set; }
        public bool IsConnected
        {
            get => _IsConnected;
            private set { _IsConnected = value; LastConnectionCheck = DateTime.Now; }
        }

        /// <summary>
        /// Within RefreshTime of the last stamp it returns the cached state without calling the
        /// delegate; a null delegate returns false and leaves both state and stamp unchanged.
        /// </summary>
        public bool CheckConnection(Func<bool> checkConnection)
        {
            if (DateTime.Now - LastConnectionCheck < RefreshTime)
                return IsConnected;

            if (checkConnection == null)
                return false;

            var isConnected = checkConnection();
            IsConnected = isConnected;
            return isConnected;
        }

        /// <summary>
        /// Only the sixth failure in a row while connected marks the service as lost and logs it
        /// once; failures while already disconnected only keep counting.
        /// </summary>
        public void ReportConnectionFailure()
        {
            ConnectionFailures++;

            // IsConnected might be true, but it might not, we might lag behind,
            // because "CheckConnection" is refreshed only every XXX seconds
            if (IsConnected && ConnectionFailures > MaxConnectionFailures)
            {
                IsConnected = false;
                Log.Error("Connection to " + Name + " was lost.");
            }
        }

        /// <summary>
        /// A single success clears the failure count and stamps the time.
        /// </summary>
        public void ReportConnectionSuccess()
        {
            ConnectionFailures = 0;
            IsConnected = true;
        }
    }
}
