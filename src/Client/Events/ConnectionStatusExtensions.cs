/*
 * Classifies a ConnectionStatus into three groups: connected (including expiring and expired
 * sessions), logged in (connected or still connecting) and disconnected (disconnected or
 * disconnecting).
 */
using Shared.Client.Events;

namespace Shared.Client.Events
{
    public static class ConnectionStatusExtensions
    {
        public static bool IsConnected(this ConnectionStatus connectionStatus)
        {
            var isConnected = false;
            switch (connectionStatus)
            {
                case ConnectionStatus.Connected:
                case ConnectionStatus.SessionExpiring:
                case ConnectionStatus.SessionExpired:
                    isConnected = true;
                    break;
            }
            return isConnected;
        }

        public static bool IsLoggedIn(this ConnectionStatus connectionStatus)
        {
            // Connecting counts as logged in but not connected. Any status outside these four
            // values and the two disconnect values gives false from all three checks.
            return connectionStatus.IsConnected() || connectionStatus == ConnectionStatus.Connecting;
        }

        public static bool IsDisconnected(this ConnectionStatus connectionStatus)
        {
            var hasDisconnected = false;
            switch (connectionStatus)
            {
                case ConnectionStatus.Disconnected:
                case ConnectionStatus.Disconnecting:
                    hasDisconnected = true;
                    break;
            }

            return hasDisconnected;
        }
    }
}
